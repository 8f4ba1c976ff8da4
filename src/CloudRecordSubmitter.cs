/*
 * Activates a license against a remote service and saves the outcome as a record in a repository.
 * SubmitAsync posts the API key, client ID, a host key and a system report as signed JSON, and
 * posts once more to a second path if the first path answers 404. It then parses and validates the
 * reply and takes a key either from that reply or from a separate key request. Any key it obtains
 * is checked, encrypted with Windows DPAPI for the current user, and has its plaintext buffer
 * zeroed. After the argument checks, failures come back as message results instead of exceptions.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public sealed class CloudRecordSubmitter
{
    private readonly HttpClient _httpClient;
    private readonly IRepository _repository;
    private readonly ILogger _logger;

    /// <summary>
    /// Rejects a null client or repository at once. A null logger becomes a NullLogger, so later
    /// logging calls need no null checks.
    /// </summary>
    public CloudRecordSubmitter(HttpClient httpClient, IRepository repository, ILogger? logger)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(StringTable.czn(-1881686318));
        _repository = repository ?? throw new ArgumentNullException(StringTable.czn(-1881686321));
        _logger = logger ?? new NullLogger();
    }

    /// <summary>
    /// Builds its own client with a 20-second timeout, so a hung request ends as an exception that
    /// the send handler turns into a message.
    /// </summary>
    public CloudRecordSubmitter(IRepository repository, ILogger? logger)
    {
        _httpClient = HttpClientFactory.CreateClient(TimeSpan.FromSeconds(20));
        _repository = repository;
        _logger = logger ?? new NullLogger();
    }

    /// <summary>
    /// The entropy comes from the embedded engine. Only the key fetched by the second request is
    /// protected with it, so unprotecting that key later needs the same entropy. A key taken from
    /// the first reply is protected without entropy.
    /// </summary>
    private static byte[] GetDataProtectionEntropy()
    {
        return (byte[])EmbeddedAssets.GetEngine().gcu(EmbeddedAssets.OpenAsset(), "V3$n(Q'@X,", null);
    }

    public async Task<OperationResult> SubmitAsync(string endpoint, string apiKey, string clientId)
    {
        // Empty or whitespace-only values count as missing and throw before any network work
        // starts.
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            throw new ArgumentNullException(StringTable.czn(-1881687029));
        }

        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new ArgumentNullException(StringTable.czn(-1881687034));
        }

        if (string.IsNullOrWhiteSpace(clientId))
        {
            throw new ArgumentNullException(StringTable.czn(-1881686936));
        }

        // Strips every trailing slash, so appending the path suffixes never produces a doubled
        // separator.
        string normalizedBaseUrl = endpoint.TrimEnd('/');
        string primaryUrl = normalizedBaseUrl + StringTable.czn(-1881696261);
        string fallbackUrl = normalizedBaseUrl + StringTable.czn(-1881696293);
        string hostKey = SystemReport.GetHostKey();
        string systemReport = SystemReport.BuildReportJson();
        var requestPayload = new Dictionary<string, object?>
        {
            [StringTable.czn(-1881696449)] = apiKey,
            [StringTable.czn(-1881696467)] = clientId,
            [StringTable.czn(-1881696488)] = hostKey,
            [StringTable.czn(-1881696491)] = systemReport
        };
        // The body is serialized once and reused for both posts and both signatures, so the signed
        // bytes always match the bytes sent.
        string requestJson = JsonSerializer.Serialize(requestPayload);

        HttpResponseMessage response;
        string content;
        try
        {
            using var primaryRequest = new HttpRequestMessage(HttpMethod.Post, primaryUrl);
            primaryRequest.Content = new StringContent(requestJson, Encoding.UTF8, new MediaTypeHeaderValue(StringTable.czn(-1881696505)).MediaType);
            primaryRequest.Headers.TryAddWithoutValidation(StringTable.czn(-1881696404), StringTable.czn(-1881696505));
            primaryRequest.Headers.TryAddWithoutValidation(StringTable.czn(-1881696421), StringTable.czn(-1881696438));
            // The signer receives the finished request, the API key and the UTF-8 body bytes,
            // after the content and headers are in place.
            RequestSigner.SignRequest(
                primaryRequest,
                apiKey,
                Encoding.UTF8.GetBytes(requestJson));

            response = await _httpClient.SendAsync(primaryRequest).ConfigureAwait(false);
            content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            // Only a 404 leads to the second path, and its response replaces the first. Other
            // failure codes go straight to the status check below.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                using var fallbackRequest = new HttpRequestMessage(HttpMethod.Post, fallbackUrl);
                fallbackRequest.Content = new StringContent(requestJson, Encoding.UTF8, StringTable.czn(-1881696505));
                fallbackRequest.Headers.TryAddWithoutValidation(StringTable.czn(-1881696404), StringTable.czn(-1881696505));
                fallbackRequest.Headers.TryAddWithoutValidation(StringTable.czn(-1881696421), StringTable.czn(-1881696438));
                RequestSigner.SignRequest(
                    fallbackRequest,
                    apiKey,
                    Encoding.UTF8.GetBytes(requestJson));

                response = await _httpClient.SendAsync(fallbackRequest).ConfigureAwait(false);
                content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // A network error or timeout from either post ends here, is logged, and returns a
            // message without further attempts.
            _logger.LogWarning(StringTable.czn(-1881686951) + ex.Message);
            return OperationResult.FromMessage(StringTable.czn(-1881686599));
        }

        // For example, a 500 reply logs the code and returns a message with 500 appended.
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning(StringTable.czn(-1881686611) + (int)response.StatusCode);
            return OperationResult.FromMessage(StringTable.czn(-1881686640) + (int)response.StatusCode);
        }

        LicenseResponse? parsed;
        try
        {
            // Matching is case-insensitive. A body that is the JSON literal null deserializes to
            // null and is replaced by an empty reply, so validation makes the decision instead of
            // a null dereference.
            parsed = JsonSerializer.Deserialize<LicenseResponse>(
                content,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

            if (parsed == null)
            {
                parsed = new LicenseResponse();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(StringTable.czn(-1881686644) + ex.Message);
            return OperationResult.FromMessage(StringTable.czn(-1881686549));
        }

        // A non-null string means the reply was rejected, and that text becomes the result
        // message.
        string? validationError = KeyChecks.ValidateReply(parsed);
        if (validationError != null)
        {
            return OperationResult.FromMessage(validationError);
        }

        byte[]? protectedKey = null;
        // A key in the first reply takes precedence. Only when it is blank does the separate key
        // request run.
        if (!string.IsNullOrWhiteSpace(parsed.CourseKeyHex))
        {
            try
            {
                byte[] keyBytes = ConvertHexToBytes(parsed.CourseKeyHex);
                if (!KeyChecks.IsValidKey(keyBytes))
                {
                    return OperationResult.FromMessage(StringTable.czn(-1881686568));
                }

                try
                {
                    // The hex key is protected without entropy, and this happens only after the
                    // validity check passes.
                    protectedKey = ProtectedData.Protect(keyBytes, null, DataProtectionScope.CurrentUser);
                }
                finally
                {
                    // Runs in finally, so the plaintext is wiped even when Protect throws.
                    CryptographicOperations.ZeroMemory(keyBytes);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(StringTable.czn(-1881686570) + ex.Message);
                return OperationResult.FromMessage(StringTable.czn(-1881686733));
            }
        }
        else
        {
            // This request carries only the API key and client ID. Any exception here is logged at
            // info level and the method continues without a key.
            try
            {
                string keyRequestJson = JsonSerializer.Serialize(new Dictionary<string, object?>
                {
                    [StringTable.czn(-1881696449)] = apiKey,
                    [StringTable.czn(-1881696467)] = clientId
                });

                using var keyRequest = new HttpRequestMessage(HttpMethod.Post, normalizedBaseUrl + StringTable.czn(-1881698201));
                keyRequest.Content = new StringContent(keyRequestJson, Encoding.UTF8, StringTable.czn(-1881696505));
                keyRequest.Headers.TryAddWithoutValidation(StringTable.czn(-1881696404), StringTable.czn(-1881696505));
                keyRequest.Headers.TryAddWithoutValidation(StringTable.czn(-1881696421), StringTable.czn(-1881698238));
                RequestSigner.SignRequest(
                    keyRequest,
                    apiKey,
                    Encoding.UTF8.GetBytes(keyRequestJson));

                HttpResponseMessage keyResponse = await _httpClient.SendAsync(keyRequest).ConfigureAwait(false);
                if (keyResponse.IsSuccessStatusCode)
                {
                    string keyContent = await keyResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                    WrappedReply? wrapped = JsonSerializer.Deserialize<WrappedReply>(
                        keyContent,
                        new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        });

                    // The key is used only when hkr is true and hku is non-blank. Otherwise
                    // protectedKey stays null.
                    if (wrapped != null && wrapped.hkr && !string.IsNullOrWhiteSpace(wrapped.hku))
                    {
                        byte[] fetchedKey = ConvertHexToBytes(wrapped.hku);
                        if (!KeyChecks.IsValidKey(fetchedKey))
                        {
                            return OperationResult.FromMessage(StringTable.czn(-1881686568));
                        }

                        try
                        {
                            protectedKey = ProtectedData.Protect(fetchedKey, GetDataProtectionEntropy(), DataProtectionScope.CurrentUser);
                        }
                        finally
                        {
                            CryptographicOperations.ZeroMemory(fetchedKey);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogInfo(StringTable.czn(-1881686746) + ex.Message);
            }
        }

        // A missing key does not stop the method. The record is still saved with a null
        // Description.
        if (protectedKey == null || protectedKey.Length == 0)
        {
            _logger.LogInfo(StringTable.czn(-1881686659));
        }

        // The record is filled from the parsed reply, and the protected key is stored as base64
        // text.
        var record = new OperationRecord();
        record.SetStatusCode(parsed.CourseId);
        record.SetPrimaryLabel(parsed.CourseSlug);
        record.SetAttemptCount(parsed.LicenseId);
        record.SetSecondaryLabel(KeyChecks.BuildDeviceTag(parsed.Token, apiKey));
        record.Description = protectedKey != null ? Convert.ToBase64String(protectedKey) : null;
        record.SetTimestamp(DateTime.UtcNow);

        // A repository failure becomes a message result, so the caller never receives a record
        // that was not stored.
        try
        {
            _repository.Add(record);
        }
        catch (Exception ex)
        {
            _logger.LogError(StringTable.czn(-1881686369) + ex.Message);
            return OperationResult.FromMessage(StringTable.czn(-1881686274));
        }

        return OperationResult.FromPayload(record);
    }

    /// <summary>
    /// Removes every occurrence of one table string and trims the result, then reads it as pairs of
    /// base-16 digits. For example, "0aFF" gives 0x0A and 0xFF. An odd length such as "abc" throws
    /// an ArgumentException, and a non-hex pair throws from Convert.ToByte. Callers catch both.
    /// </summary>
    private static byte[] ConvertHexToBytes(string value)
    {
        string cleaned = value.Replace(StringTable.czn(-1881697459), string.Empty).Trim();
        if (cleaned.Length % 2 != 0)
        {
            throw new ArgumentException(StringTable.czn(-1881686488));
        }

        byte[] result = new byte[cleaned.Length / 2];
        for (int i = 0; i < result.Length; i++)
        {
            result[i] = Convert.ToByte(cleaned.Substring(i * 2, 2), 16);
        }

        return result;
    }

    /// <summary>
    /// Each check hands its arguments to the embedded engine and casts the returned object to the
    /// expected type. Every call opens the asset again.
    /// </summary>
    private static class KeyChecks
    {
        /// <summary>
        /// A null return means the reply passed. Any other string is the rejection message.
        /// </summary>
        internal static string ValidateReply(LicenseResponse reply)
        {
            object[] args = new object[1];
            args[0] = reply;
            return (string)EmbeddedAssets.GetEngine().gcu(EmbeddedAssets.OpenAsset(), "KTMC\\Q'@X7", args);
        }

        /// <summary>
        /// Combines the reply token with the API key to build the value stored as the record's
        /// secondary label.
        /// </summary>
        internal static string BuildDeviceTag(string token, string apiKey)
        {
            object[] args = new object[2];
            args[0] = token;
            args[1] = apiKey;
            return (string)EmbeddedAssets.GetEngine().gcu(EmbeddedAssets.OpenAsset(), "G`\\,PQ'@X7", args);
        }

        /// <summary>
        /// Gates both key paths. A false result stops the method before the key is protected.
        /// </summary>
        internal static bool IsValidKey(byte[] key)
        {
            object[] args = new object[1];
            args[0] = key;
            return (bool)EmbeddedAssets.GetEngine().gcu(EmbeddedAssets.OpenAsset(), "bE.pNQ'@Uc", args);
        }
    }
}
