/*
 * Decides whether the running program's files match a signed hash manifest fetched over HTTP,
 * returning true only when every check passes. CheckForUpdateAsync builds the manifest URL from
 * configuration and the executable's file version, downloads and parses a JSON envelope, and
 * verifies the signature over its base64 payload through VerifySignature. It then maps manifest
 * keys to files next to the executable and compares each file's SHA-256 hex digest through
 * HashesMatch. Any failed check or thrown exception gives false. UpdateSource and CachedEntry are
 * plain data holders, and CachedEntry has value equality.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

static class UpdateChecker
{
    /// <summary>
    /// Loaded once, when the class is initialized, and read only by VerifyWithPublicKey.
    /// </summary>
    static readonly string publicKeyPem = LoadPublicKeyPem();

    /// <summary>
    /// The engine result is cast to string, so a non-string result throws InvalidCastException
    /// here.
    /// </summary>
    static string LoadPublicKeyPem() => (string)EmbeddedAssets.GetEngine()
        .gcu(EmbeddedAssets.OpenAsset(), "", null);

    /// <summary>
    /// Every failure path, including cancellation through the token, ends in false rather than an
    /// exception, because the catch below takes everything.
    /// </summary>
    public static async Task<bool> CheckForUpdateAsync(CancellationToken token)
    {
        try
        {
            // Trailing '/' characters are trimmed before the path pieces are appended, so a
            // configured base ending in a slash does not produce a doubled separator.
            var baseUrl = (AppConfig.primaryText ?? StringTable.czn(-1881696355)).TrimEnd('/');

            var fileVersion = FileVersionInfo
                .GetVersionInfo(Application.ExecutablePath).FileVersion;
            // FileVersion can be null when the executable has no version resource, so a fallback
            // is used. The value is trimmed because it is spliced into the URL.
            var version = (fileVersion ?? StringTable.czn(-1881672854)).Trim();

            var manifestUrl = baseUrl + StringTable.czn(-1881672872) + version + StringTable.czn(-1881672895);

            using HttpClient client = HttpClientFactory.CreateClient(TimeSpan.FromSeconds(8));
            using HttpRequestMessage request = new HttpRequestMessage(
                HttpMethod.Get, manifestUrl);

            request.Headers.Remove(StringTable.czn(-1881681671));
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
            request.Headers.Pragma.ParseAdd(StringTable.czn(-1881670470));

            // ResponseHeadersRead returns as soon as the headers arrive, so a failing status is
            // rejected without reading the body.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            var body = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);

            // A leading BOM or zero-width space is not JSON whitespace and would make Parse throw,
            // so those characters are stripped with ordinary whitespace.
            using var document = JsonDocument.Parse(body.TrimStart('\uFEFF', '\u200B', ' ', '\t', '\r', '\n'));
            var root = document.RootElement;

            // Each of the four envelope properties must exist with the expected JSON kind,
            // otherwise the method returns false.
            if (!root.TryGetProperty(StringTable.czn(-1881670485), out var formatElement) ||
                formatElement.ValueKind != JsonValueKind.Number)
            {
                return false;
            }

            // GetInt32 throws on a fractional or out-of-range number such as 1.5, and the outer
            // catch turns that into false.
            int format = formatElement.GetInt32();

            if (!root.TryGetProperty(StringTable.czn(-1881670493), out var algorithmElement) ||
                algorithmElement.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            var algorithm = algorithmElement.GetString();

            if (!root.TryGetProperty(StringTable.czn(-1881670499), out var payloadElement) ||
                payloadElement.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            var payloadText = payloadElement.GetString();

            if (!root.TryGetProperty(StringTable.czn(-1881670513), out var signatureElement) ||
                signatureElement.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            var signatureText = signatureElement.GetString();

            // Only format 1 is accepted, with the algorithm name matched exactly and
            // case-sensitively.
            if (format != 1 ||
                !string.Equals(algorithm, StringTable.czn(-1881670403), StringComparison.Ordinal))
            {
                return false;
            }

            // Malformed base64 in either field throws FormatException and ends in false.
            var payload = Convert.FromBase64String(payloadText);
            var signature = Convert.FromBase64String(signatureText);

            // Payload length must be 3 to 16384 bytes. Two bytes could hold at most "{}", which
            // would fail the empty-map check anyway.
            if (payload.Length <= 2 || payload.Length > 16384)
            {
                return false;
            }

            // The signature is checked over the raw decoded bytes before they are parsed, so
            // unverified content is never deserialized.
            if (!VerifySignature(payload, signature))
            {
                return false;
            }

            // Values must all be JSON strings, otherwise JsonException is thrown. A literal null
            // payload deserializes to null and is rejected below.
            var manifestEntries = JsonSerializer.Deserialize<Dictionary<string, string>>(
                Encoding.UTF8.GetString(payload).TrimStart('\uFEFF', '\u200B', ' ', '\t', '\r', '\n'));

            if (manifestEntries == null || manifestEntries.Count == 0)
            {
                return false;
            }

            // MainModule can be null, and the path must point to an existing file before anything
            // is hashed.
            var currentExe = Process.GetCurrentProcess().MainModule?.FileName;

            if (string.IsNullOrWhiteSpace(currentExe) ||
                !File.Exists(currentExe))
            {
                return false;
            }

            var exeDirectory = Path.GetDirectoryName(currentExe)!;

            // Keys are case-insensitive. These four entries are always checked, so a missing file
            // beside the executable fails the whole check.
            var localPaths = new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase)
            {
                { StringTable.czn(-1881673286), currentExe },
                { StringTable.czn(-1881670423), Path.Combine(exeDirectory, StringTable.czn(-1881670423)) },
                { StringTable.czn(-1881670434), Path.Combine(exeDirectory, StringTable.czn(-1881670434)) },
                { StringTable.czn(-1881670604), Path.Combine(exeDirectory, StringTable.czn(-1881670604)) }
            };

            // Added only when present, so its absence is allowed, but if it exists the manifest
            // must carry a matching hash for it.
            var optionalFile = Path.Combine(exeDirectory, StringTable.czn(-1881670637));
            if (File.Exists(optionalFile))
            {
                localPaths[StringTable.czn(-1881670637)] = optionalFile;
            }

            // Two library folders share one parent and the same two file names. Each file is
            // checked only when it exists, under its own manifest key.
            var firstLibraryDir = Path.Combine(exeDirectory, StringTable.czn(-1881670543), StringTable.czn(-1881670548));

            var firstLibraryA = Path.Combine(firstLibraryDir, StringTable.czn(-1881670566));
            var firstLibraryB = Path.Combine(firstLibraryDir, StringTable.czn(-1881670579));

            if (File.Exists(firstLibraryA)) localPaths[StringTable.czn(-1881670224)] = firstLibraryA;
            if (File.Exists(firstLibraryB)) localPaths[StringTable.czn(-1881670256)] = firstLibraryB;

            var secondLibraryDir = Path.Combine(exeDirectory, StringTable.czn(-1881670543), StringTable.czn(-1881670156));

            var secondLibraryA = Path.Combine(secondLibraryDir, StringTable.czn(-1881670566));
            var secondLibraryB = Path.Combine(secondLibraryDir, StringTable.czn(-1881670579));

            if (File.Exists(secondLibraryA)) localPaths[StringTable.czn(-1881670174)] = secondLibraryA;
            if (File.Exists(secondLibraryB)) localPaths[StringTable.czn(-1881670206)] = secondLibraryB;

            // Manifest entries with no local counterpart are ignored. The first missing key, blank
            // hash or mismatch returns false, and the remaining files are not hashed.
            foreach (var entry in localPaths)
            {
                string key = entry.Key;
                string path = entry.Value;

                if (!File.Exists(path) ||
                    !manifestEntries.TryGetValue(key, out var expectedHash) ||
                    string.IsNullOrWhiteSpace(expectedHash))
                {
                    return false;
                }

                // Lowercased to match ComputeFileHash output. 64 hex characters are the 32 bytes
                // of a SHA-256 digest.
                expectedHash = expectedHash.Trim().ToLowerInvariant();
                if (expectedHash.Length != 64 ||
                    !HashesMatch(ComputeFileHash(path), expectedHash))
                {
                    return false;
                }
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static bool VerifySignature(byte[] data, byte[] signature)
    {
        // The engine result is unboxed to bool, so a non-bool result throws and becomes false in
        // the caller.
        return (bool)EmbeddedAssets.GetEngine()
            .gcu(EmbeddedAssets.OpenAsset(), "", new object[] { data, signature });
    }

    /// <summary>
    /// Checks an RSA PKCS#1 v1.5 signature over SHA-256 of the data with the loaded PEM key. A bad
    /// key, a bad signature length or any other exception yields false.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static bool VerifyWithPublicKey(byte[] data, byte[] signature)
    {
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem);
            return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Streams the file instead of loading it whole. FileShare.Read lets other readers in, but
    /// opening fails if another handle holds write access, and that exception reaches the caller's
    /// catch.
    /// </summary>
    static string ComputeFileHash(string path)
    {
        using var sha = SHA256.Create();
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Passes the actual hash then the expected hash to the engine and unboxes the result to bool.
    /// </summary>
    static bool HashesMatch(string actualHash, string expectedHash) => (bool)EmbeddedAssets.GetEngine()
        .gcu(EmbeddedAssets.OpenAsset(), "", new object[] { actualHash, expectedHash });

    /// <summary>
    /// Private holder of four fields exposed through get/set method pairs, with no validation.
    /// </summary>
    private sealed class UpdateInfo
    {
        private int priority;
        private string title;
        private string notes;
        private string locale;

        public int GetPriority() => priority;

        public void SetPriority(int value) => priority = value;

        public string GetTitle() => title;

        public void SetTitle(string value) => title = value;

        public string GetNotes() => notes;

        public void SetNotes(string value) => notes = value;

        public string GetLocale() => locale;

        public void SetLocale(string value) => locale = value;
    }
}

/// <summary>
/// Name and URL pair with unvalidated settable properties.
/// </summary>
public sealed class UpdateSource
{
    public string Name { get; set; }

    public string Url { get; set; }
}

/// <summary>
/// Mutable progress record with value equality over all four fields. Because the setters change the
/// hash code, an instance must not be mutated while it is a key in a hash-based collection.
/// </summary>
public sealed class CachedEntry : IEquatable<CachedEntry>
{
    private long receivedBytes;
    private long? totalBytes;
    private int percent;
    private double? speedMbps;

    public CachedEntry(long receivedBytes, long? totalBytes, int percent, double? speedMbps)
    {
        this.receivedBytes = receivedBytes;
        this.totalBytes = totalBytes;
        this.percent = percent;
        this.speedMbps = speedMbps;
    }

    /// <summary>
    /// Copies all four fields. They are all value types, so the clone is fully independent.
    /// </summary>
    private CachedEntry(CachedEntry other)
    {
        receivedBytes = other.receivedBytes;
        totalBytes = other.totalBytes;
        percent = other.percent;
        speedMbps = other.speedMbps;
    }

    /// <summary>
    /// Always typeof(CachedEntry). The class is sealed, so this part of the equality check never
    /// differs.
    /// </summary>
    private Type GetEqualityContract() => typeof(CachedEntry);

    public long GetReceivedBytes() => receivedBytes;

    public void SetReceivedBytes(long value) => receivedBytes = value;

    public long? GetTotalBytes() => totalBytes;

    public void SetTotalBytes(long? value) => totalBytes = value;

    public int GetPercent() => percent;

    public void SetPercent(int value) => percent = value;

    public double? GetSpeedMbps() => speedMbps;

    public void SetSpeedMbps(double? value) => speedMbps = value;

    /// <summary>
    /// Wraps the PrintMembers output in the prefix strings and a closing brace, with a space before
    /// the brace.
    /// </summary>
    public override string ToString()
    {
        var builder = new StringBuilder(StringTable.czn(-1881676563));
        builder.Append(StringTable.czn(-1881676599));
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException when the stack is nearly exhausted, instead
        // of overflowing.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(StringTable.czn(-1881676605));
        builder.Append(GetReceivedBytes().ToString());
        builder.Append(StringTable.czn(-1881676745));
        // A null total prints as an empty string, because Nullable<T>.ToString returns "" when
        // there is no value.
        builder.Append(GetTotalBytes().ToString());
        builder.Append(StringTable.czn(-1881676762));
        builder.Append(GetPercent().ToString());
        builder.Append(StringTable.czn(-1881676789));
        builder.Append(GetSpeedMbps().ToString());
        return true;
    }

    public static bool operator !=(CachedEntry left, CachedEntry right) => !(left == right);

    /// <summary>
    /// Handles the cases of both references being the same or the left one being null. A null right
    /// operand is handled by Equals.
    /// </summary>
    public static bool operator ==(CachedEntry left, CachedEntry right)
    {
        if ((object)left == (object)right)
        {
            return true;
        }
        if ((object)left == null)
        {
            return false;
        }
        return left.Equals(right);
    }

    public override int GetHashCode()
    {
        // Each step multiplies by -1521134295 and adds the next field's hash. Overflow wraps in
        // C#'s default unchecked context.
        return (((EqualityComparer<Type>.Default.GetHashCode(GetEqualityContract()) * -1521134295
            + EqualityComparer<long>.Default.GetHashCode(receivedBytes)) * -1521134295
            + EqualityComparer<long?>.Default.GetHashCode(totalBytes)) * -1521134295
            + EqualityComparer<int>.Default.GetHashCode(percent)) * -1521134295
            + EqualityComparer<double?>.Default.GetHashCode(speedMbps);
    }

    /// <summary>
    /// The as cast turns any non-CachedEntry argument into null, which compares unequal.
    /// </summary>
    public override bool Equals(object obj) => Equals(obj as CachedEntry);

    public bool Equals(CachedEntry other)
    {
        if ((object)this == (object)other)
        {
            return true;
        }
        if ((object)other == null)
        {
            return false;
        }
        // EqualityComparer<double?> treats two NaN speeds as equal, so entries holding NaN still
        // equal themselves.
        return GetEqualityContract() == other.GetEqualityContract()
            && EqualityComparer<long>.Default.Equals(receivedBytes, other.receivedBytes)
            && EqualityComparer<long?>.Default.Equals(totalBytes, other.totalBytes)
            && EqualityComparer<int>.Default.Equals(percent, other.percent)
            && EqualityComparer<double?>.Default.Equals(speedMbps, other.speedMbps);
    }

    public CachedEntry Clone() => new CachedEntry(this);

    /// <summary>
    /// Lets callers write var (received, total, percent, speed) = entry.
    /// </summary>
    public void Deconstruct(out long receivedBytes, out long? totalBytes, out int percent, out double? speedMbps)
    {
        receivedBytes = GetReceivedBytes();
        totalBytes = GetTotalBytes();
        percent = GetPercent();
        speedMbps = GetSpeedMbps();
    }
}
