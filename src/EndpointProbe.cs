/*
 * Runs a staged connectivity check against the configured server and returns a ProgressRecord
 * describing the first stage that failed. ResolveEndpoint builds the target URI and GetSystemProxy
 * notes any system proxy; then a DNS lookup, a raw TCP connect and an HTTP GET follow in that
 * order, each returning early with a ConnectionStatus, detail and title when it fails. Every
 * failure is logged through LogResult, while a response with any status code counts as success.
 * Exceptions that escape the stages, such as one thrown while resolving the endpoint, end as
 * Unknown.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

public static class EndpointProbe
{
    private const int DefaultHttpsPort = 443;
    private const int ConnectTimeoutMilliseconds = 2500;

    public static ProgressRecord ProbeEndpoint()
    {
        // The record starts as not responded and Unknown, with a default title that failure paths
        // replace; the outer catch keeps it.
        ProgressRecord record = new ProgressRecord();
        record.SetResponded(false);
        record.SetState(ConnectionStatus.Unknown);
        record.SetTitle(StringTable.Get(-1881688016));

        try
        {
            Uri endpoint = ResolveEndpoint();
            record.SetHost(endpoint.Host);
            record.SetProxy(GetSystemProxy(endpoint));
            // Whether a proxy is configured decides how connection failures are labelled below:
            // with a proxy they are reported as ProxyEnabled instead of a firewall block or
            // timeout.
            bool proxyInUse = !string.IsNullOrWhiteSpace(record.GetProxy());

            Logger.LogInfo(
                StringTable.Get(-1881687667),
                new { Host = record.GetHost(), Proxy = DescribeProxy(record) },
                null);

            try
            {
                // An empty address list and a thrown lookup error both end as DnsFailure.
                IPAddress[] addresses = Dns.GetHostAddresses(endpoint.Host);

                if (addresses == null || addresses.Length == 0)
                {
                    record.SetState(ConnectionStatus.DnsFailure);
                    record.SetDetail(StringTable.Get(-1881687571));
                    record.SetTitle(StringTable.Get(-1881687614));
                    LogResult(record);
                    return record;
                }
            }
            catch (Exception exception)
            {
                record.SetState(ConnectionStatus.DnsFailure);
                record.SetDetail(exception.GetType().Name + StringTable.Get(-1881687391) + exception.Message);
                record.SetTitle(StringTable.Get(-1881687614));
                Logger.LogWarning(
                    StringTable.Get(-1881687400),
                    exception.Message,
                    new { Host = endpoint.Host },
                    exception);
                LogResult(record);
                return record;
            }

            // Uri.Port is -1 for a scheme without a known default port, so 443 is used then.
            int port = endpoint.Port > 0 ? endpoint.Port : DefaultHttpsPort;

            try
            {
                using (TcpClient tcpClient = new TcpClient())
                {
                    // The connect goes straight to the host, not through the proxy. Wait returns
                    // false after 2.5 seconds and throws AggregateException if the connect faults,
                    // which the catch below turns into the same status.
                    if (!tcpClient.ConnectAsync(endpoint.Host, port).Wait(ConnectTimeoutMilliseconds) || !tcpClient.Connected)
                    {
                        record.SetState(proxyInUse ? ConnectionStatus.ProxyEnabled : ConnectionStatus.FirewallOrAntivirusBlocked);
                        record.SetDetail(StringTable.Get(-1881687422));
                        record.SetTitle(proxyInUse ? StringTable.Get(-1881687125) : StringTable.Get(-1881687330));
                        LogResult(record);
                        return record;
                    }
                }
            }
            catch (Exception exception)
            {
                record.SetState(proxyInUse ? ConnectionStatus.ProxyEnabled : ConnectionStatus.FirewallOrAntivirusBlocked);
                record.SetDetail(exception.GetType().Name + StringTable.Get(-1881687391) + exception.Message);
                record.SetTitle(proxyInUse ? StringTable.Get(-1881687125) : StringTable.Get(-1881687330));
                Logger.LogWarning(
                    StringTable.Get(-1881687190),
                    exception.Message,
                    new { Host = endpoint.Host, Port = port, Proxy = record.GetProxy() },
                    exception);
                LogResult(record);
                return record;
            }

            // HttpClient.Timeout is infinite, so the five-second token is the only limit on the
            // request, and its expiry surfaces as TaskCanceledException.
            try
            {
                using CancellationTokenSource timeoutCancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                using HttpClientHandler httpClientHandler = new HttpClientHandler
                {
                    AllowAutoRedirect = true,
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                };
                using HttpClient httpClient = new HttpClient(httpClientHandler)
                {
                    Timeout = Timeout.InfiniteTimeSpan,
                };
                httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(StringTable.Get(-1881689655));

                // Only the scheme, host and port of the endpoint are kept, and a fixed table path
                // is appended.
                string requestUrl = endpoint.GetLeftPart(UriPartial.Authority) + StringTable.Get(-1881687212);

                using HttpResponseMessage response = httpClient
                    .GetAsync(requestUrl, HttpCompletionOption.ResponseHeadersRead, timeoutCancellationTokenSource.Token)
                    .GetAwaiter()
                    .GetResult();

                // With ResponseHeadersRead the headers are enough; any status, including 4xx or
                // 5xx, is recorded as responded with state None, and LogResult is not called on
                // this path.
                record.SetResponded(true);
                record.SetState(ConnectionStatus.None);
                record.SetDetail(StringTable.Get(-1881687220) + ((int)response.StatusCode).ToString());
                Logger.LogInfo(
                    StringTable.Get(-1881684816),
                    new { Host = endpoint.Host, StatusCode = (int)response.StatusCode, Proxy = DescribeProxy(record) },
                    null);
                return record;
            }
            catch (TaskCanceledException exception)
            {
                record.SetState(proxyInUse ? ConnectionStatus.ProxyEnabled : ConnectionStatus.Timeout);
                record.SetDetail(StringTable.Get(-1881684830) + exception.Message);
                record.SetTitle(proxyInUse ? StringTable.Get(-1881684566) : StringTable.Get(-1881684855));
                Logger.LogWarning(
                    StringTable.Get(-1881684635),
                    exception.Message,
                    new { Proxy = record.GetProxy() },
                    exception);
                LogResult(record);
                return record;
            }
            catch (HttpRequestException exception)
            {
                // The deepest inner exception decides the label: an authentication or
                // cryptographic error means an SSL or certificate problem, otherwise the
                // proxy-or-firewall rule applies.
                Exception innermostException = GetInnermostException(exception);

                if (innermostException is AuthenticationException || innermostException is CryptographicException)
                {
                    record.SetState(ConnectionStatus.SslOrCertificateProblem);
                    record.SetTitle(StringTable.Get(-1881684671));
                }
                else if (proxyInUse)
                {
                    record.SetState(ConnectionStatus.ProxyEnabled);
                    record.SetTitle(StringTable.Get(-1881687125));
                }
                else
                {
                    record.SetState(ConnectionStatus.FirewallOrAntivirusBlocked);
                    record.SetTitle(StringTable.Get(-1881687330));
                }

                record.SetDetail(innermostException.GetType().Name + StringTable.Get(-1881687391) + innermostException.Message);
                Logger.LogWarning(
                    StringTable.Get(-1881684372),
                    exception.Message,
                    new
                    {
                        Status = record.GetState().ToString(),
                        ExceptionType = innermostException.GetType().Name,
                        Proxy = record.GetProxy(),
                    },
                    exception);
                LogResult(record);
                return record;
            }
        }
        catch (Exception exception)
        {
            // The title stays at its initial default here; only state and detail change.
            record.SetState(ConnectionStatus.Unknown);
            record.SetDetail(exception.GetType().Name + StringTable.Get(-1881687391) + exception.Message);
            Logger.LogError(StringTable.Get(-1881684407), exception, null, null);
            LogResult(record);
            return record;
        }
    }

    private static Uri ResolveEndpoint()
    {
        // A null config value falls back to the default table address; whitespace and trailing
        // slashes are trimmed, and a blank result also falls back.
        string address = (AppConfig.primaryText ?? StringTable.Get(-1881696355)).Trim().TrimEnd('/');

        if (string.IsNullOrWhiteSpace(address))
        {
            address = StringTable.Get(-1881696355);
        }

        // A table prefix is prepended when the address does not start with another table string,
        // compared ignoring case.
        if (!address.StartsWith(StringTable.Get(-1881684041), StringComparison.OrdinalIgnoreCase))
        {
            address = StringTable.Get(-1881684064) + address;
        }

        // An unparsable address falls back to the default; if that also fails to parse, the
        // exception reaches ProbeEndpoint's outer catch.
        if (!Uri.TryCreate(address, UriKind.Absolute, out Uri? endpoint))
        {
            endpoint = new Uri(StringTable.Get(-1881696355));
        }

        return endpoint;
    }

    private static string? GetSystemProxy(Uri target)
    {
        // Returns null for no proxy, a bypassed target, a proxy equal to the target itself, or any
        // error, so callers treat null or blank as a direct connection.
        try
        {
            IWebProxy systemProxy = WebRequest.GetSystemWebProxy();

            if (systemProxy == null)
            {
                return null;
            }

            if (systemProxy.IsBypassed(target))
            {
                return null;
            }

            Uri? proxyUri = systemProxy.GetProxy(target);

            if (proxyUri == null)
            {
                return null;
            }

            // GetProxy returns the target unchanged when no proxy applies.
            if (proxyUri == target)
            {
                return null;
            }

            return proxyUri.ToString();
        }
        catch
        {
            return null;
        }
    }

    private static Exception GetInnermostException(Exception exception)
    {
        // Walks to the last InnerException; the argument itself is returned when it has none.
        while (exception.InnerException != null)
        {
            exception = exception.InnerException;
        }

        return exception;
    }

    private static string DescribeProxy(ProgressRecord record)
    {
        // Substitutes a table string when no proxy is recorded, so the logs show a value either
        // way.
        return string.IsNullOrWhiteSpace(record.GetProxy()) ? StringTable.Get(-1881687568) : record.GetProxy();
    }

    private static void LogResult(ProgressRecord record)
    {
        // Logged at warning level on every failure outcome, with the record's title as the message
        // argument.
        Logger.LogWarning(
            StringTable.Get(-1881684079),
            record.GetTitle(),
            new
            {
                Success = record.GetResponded(),
                Status = record.GetState().ToString(),
                Host = record.GetHost(),
                Proxy = DescribeProxy(record),
                Detail = record.GetDetail(),
            },
            null);
    }
}
