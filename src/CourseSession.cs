using System.Security.Cryptography;

/// <summary>
/// One stored course licence: the fields of the licence server's reply, when it was activated,
/// and the course key as DPAPI-protected bytes (Base64) for the current user.
/// </summary>
public sealed class CourseSession
{
    public int LicenseId { get; set; }

    public int CourseId { get; set; }

    public string CourseSlug { get; set; }

    public string Token { get; set; }

    public string ProtectedKey { get; set; }

    public DateTime ActivatedUtc { get; set; }

    /// <summary>A licence opens its course while it names the course and holds its token.</summary>
    public bool IsSessionValid()
    {
        return CourseId > 0 && !string.IsNullOrWhiteSpace(CourseSlug) && !string.IsNullOrWhiteSpace(Token);
    }

    /// <summary>Drops the token and key from this copy in memory; the stored licence stays.</summary>
    public void ClearSession()
    {
        Token = null;
        ProtectedKey = null;
    }

    public bool HasCourseKey()
    {
        return !string.IsNullOrWhiteSpace(ProtectedKey);
    }

    /// <summary>The course key, unprotected for the current user; null when there is none.</summary>
    public byte[] GetCourseKey()
    {
        if (!HasCourseKey())
        {
            return null;
        }

        return ProtectedData.Unprotect(Convert.FromBase64String(ProtectedKey), null, DataProtectionScope.CurrentUser);
    }
}
