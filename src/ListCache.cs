using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;

/// <summary>
/// The trust decisions for server certificates, cached by thumbprint: a certificate is trusted when
/// its chain builds.
/// </summary>
public static class ListCache
{
    private static readonly ConcurrentDictionary<string, bool> Decisions = new ConcurrentDictionary<string, bool>();

    public static bool IsCertificateTrusted(X509Certificate2 certificate)
    {
        return Decisions.GetOrAdd(certificate.Thumbprint, _ =>
        {
            using (var chain = new X509Chain())
            {
                return chain.Build(certificate);
            }
        });
    }
}
