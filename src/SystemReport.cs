using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>This machine's key and report, from what .NET tells of it, sent with an activation.</summary>
internal static class SystemReport
{
    /// <summary>A stable hex key of this machine and user.</summary>
    public static string GetHostKey()
    {
        string identity = string.Join("|", Environment.MachineName, Environment.UserName, Environment.ProcessorCount, Environment.OSVersion.Platform);
        using SHA256 sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(identity))).ToLowerInvariant();
    }

    public static string BuildReportJson()
    {
        return JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["machine"] = Environment.MachineName,
            ["os"] = Environment.OSVersion.VersionString,
            ["is64Bit"] = Environment.Is64BitOperatingSystem,
            ["processors"] = Environment.ProcessorCount,
            ["clr"] = Environment.Version.ToString()
        });
    }
}

/// <summary>Signs a request's exact body with the licence key (HMAC-SHA256, hex, in X-Signature).</summary>
internal static class RequestSigner
{
    public static void SignRequest(HttpRequestMessage request, string key, byte[] body)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key));
        request.Headers.TryAddWithoutValidation("X-Signature", Convert.ToHexString(hmac.ComputeHash(body)).ToLowerInvariant());
    }
}

/// <summary>The reply to a course-key request: whether it holds a key, and the key as hex.</summary>
internal sealed class WrappedReply
{
    public bool hkr { get; set; }

    public string hku { get; set; }
}

/// <summary>Decides which server certificates HttpClientFactory's clients accept: those whose chain verifies.</summary>
internal static class ListCache
{
    public static bool IsCertificateTrusted(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
    {
        return certificate.Verify();
    }
}
