/*
 * Builds HttpClient instances that decompress GZip and Deflate, send a fixed User-Agent, time out
 * after 20 seconds unless another timeout is given, and accept a server certificate only when
 * ListCache reports it trusted.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

public static class HttpClientFactory
{
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(20);

    public static HttpClient CreateClient(TimeSpan? timeout)
    {
        HttpClientHandler httpClientHandler = new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
        };
        httpClientHandler.ServerCertificateCustomValidationCallback = Validate;

        HttpClient httpClient = new HttpClient(httpClientHandler);
        httpClient.Timeout = timeout ?? DefaultTimeout;
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(StringTable.Get(-1881689655));
        return httpClient;
    }

    private static bool Validate(
        HttpRequestMessage request,
        X509Certificate2? certificate,
        X509Chain? chain,
        SslPolicyErrors sslPolicyErrors)
    {
        try
        {
            if (certificate == null)
            {
                return false;
            }

            // The result rests on ListCache alone, given a new X509Certificate2 built from the
            // presented one; chain and sslPolicyErrors are not consulted, and any exception means
            // rejection.
            return ListCache.IsCertificateTrusted(new X509Certificate2(certificate));
        }
        catch
        {
            return false;
        }
    }
}
