/// <summary>What an activation hands to the repository: the licence as the server gave it.</summary>
public sealed class OperationRecord
{
    private int courseId;
    private string courseSlug;
    private int licenseId;
    private string token;
    private DateTime timestamp;

    /// <summary>The course key, DPAPI-protected and Base64; null when none was obtained.</summary>
    public string ProtectedKey { get; set; }

    /// <summary>The course id.</summary>
    public int GetCourseId() => courseId;

    public void SetCourseId(int value) => courseId = value;

    /// <summary>The course slug.</summary>
    public string GetCourseSlug() => courseSlug;

    public void SetCourseSlug(string value) => courseSlug = value;

    /// <summary>The licence id.</summary>
    public int GetLicenseId() => licenseId;

    public void SetLicenseId(int value) => licenseId = value;

    /// <summary>The licence token bound to this device.</summary>
    public string GetToken() => token;

    public void SetToken(string value) => token = value;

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
