/// <summary>The repository activations write to: each record becomes a licence in CourseTokenStore.</summary>
public sealed class CourseStoreRepository : IRepository
{
    public void Add(OperationRecord record)
    {
        CourseTokenStore.SaveLicense(ToSession(record), null);
    }

    public OperationRecord GetItem(int index)
    {
        CourseSession session = CourseTokenStore.EnumerateLicenses().OrderBy(s => s.ActivatedUtc).ElementAtOrDefault(index);
        return session == null ? null : ToRecord(session);
    }

    public OperationRecord FindByName(string name)
    {
        CourseSession session = CourseTokenStore.FindLicenseBySlug(name);
        return session == null ? null : ToRecord(session);
    }

    private static CourseSession ToSession(OperationRecord record)
    {
        return new CourseSession
        {
            CourseId = record.GetStatusCode(),
            CourseSlug = record.GetPrimaryLabel(),
            LicenseId = record.GetAttemptCount(),
            Token = record.GetSecondaryLabel(),
            ProtectedKey = record.Description,
            ActivatedUtc = record.GetTimestamp()
        };
    }

    private static OperationRecord ToRecord(CourseSession session)
    {
        var record = new OperationRecord();
        record.SetStatusCode(session.CourseId);
        record.SetPrimaryLabel(session.CourseSlug);
        record.SetAttemptCount(session.LicenseId);
        record.SetSecondaryLabel(session.Token);
        record.Description = session.ProtectedKey;
        record.SetTimestamp(session.ActivatedUtc);
        return record;
    }
}

/// <summary>An ILogger that writes through Logger.</summary>
public sealed class LoggerSink : ILogger
{
    private readonly string eventName;

    public LoggerSink(string eventName)
    {
        this.eventName = eventName;
    }

    public void LogInfo(string message) => Logger.LogInfo(eventName, null, message);

    public void LogWarning(string message) => Logger.LogWarning(eventName, message, null, null);

    public void LogError(string message) => Logger.LogError(eventName, null, message, null);
}

/// <summary>An ILogger that drops every message.</summary>
public sealed class NullLogger : ILogger
{
    public void LogInfo(string message)
    {
    }

    public void LogWarning(string message)
    {
    }

    public void LogError(string message)
    {
    }
}
