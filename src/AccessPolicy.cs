/// <summary>Decides whether the session and licence checks are skipped: they never are.</summary>
internal static class AccessPolicy
{
    public static bool baw()
    {
        return false;
    }
}
