/// <summary>What an activation hands to the repository: the licence as the server gave it.</summary>
public sealed class OperationRecord
{
    private int statusCode;
    private string primaryLabel;
    private int attemptCount;
    private string secondaryLabel;
    private DateTime timestamp;

    /// <summary>The course key, DPAPI-protected and Base64; null when none was obtained.</summary>
    public string Description { get; set; }

    /// <summary>The course id.</summary>
    public int GetStatusCode() => statusCode;

    public void SetStatusCode(int value) => statusCode = value;

    /// <summary>The course slug.</summary>
    public string GetPrimaryLabel() => primaryLabel;

    public void SetPrimaryLabel(string value) => primaryLabel = value;

    /// <summary>The licence id.</summary>
    public int GetAttemptCount() => attemptCount;

    public void SetAttemptCount(int value) => attemptCount = value;

    /// <summary>The licence token bound to this device.</summary>
    public string GetSecondaryLabel() => secondaryLabel;

    public void SetSecondaryLabel(string value) => secondaryLabel = value;

    public DateTime GetTimestamp() => timestamp;

    public void SetTimestamp(DateTime value) => timestamp = value;
}

/// <summary>The outcome of an activation: a failure message, or the stored record.</summary>
public sealed class OperationResult
{
    private OperationResult(string message, OperationRecord payload)
    {
        Message = message;
        Payload = payload;
    }

    public string Message { get; }

    public OperationRecord Payload { get; }

    public bool IsSuccess => Payload != null;

    public static OperationResult FromMessage(string message) => new OperationResult(message, null);

    public static OperationResult FromPayload(OperationRecord record) => new OperationResult(null, record);
}
