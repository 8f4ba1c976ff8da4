/*
 * Downloads a URL to a local file, either as one resumable stream or as several byte ranges
 * fetched into separate part files and then merged. DownloadInternalAsync first asks
 * ProbeRangeSupportAsync for the length and for range support. A non-empty partial file, an
 * unknown length, no range support or a segment count of one all lead to
 * DownloadSingleStreamAsync. Otherwise a DownloadJob holds the shared settings, and each retry
 * attempt gets a DownloadSession whose ticker cancels a stalled attempt. Both paths write to a
 * partial path first, reject results that LooksLikeHtmlAsync flags or that are under 1024 bytes,
 * and only then move the file to the destination.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Forms;

public static partial class FileDownloader
{
    /// <summary>
    /// Passes every argument unchanged to DownloadInternalAsync and returns the destination path it
    /// yields.
    /// </summary>
    public static Task<string> DownloadFileAsync(string url, string destinationPath, string authToken, IProgress<int>? percentProgress, IProgress<CachedEntry>? detailedProgress, CancellationToken cancelToken, int stallTimeoutSeconds, int segmentCount, double? speedLimitMbps)
    => DownloadInternalAsync(url, destinationPath, authToken, percentProgress, detailedProgress, cancelToken, stallTimeoutSeconds, segmentCount, speedLimitMbps);

    /// <summary>
    /// Returns the length found by ProbeRangeSupportAsync, or null when neither of its requests
    /// yields one. A blank url throws here, but failures inside the probe are swallowed and give
    /// null.
    /// </summary>
    public static async Task<long?> GetRemoteFileSizeAsync(string url, string authToken, CancellationToken cancelToken)
    {
        if (string.IsNullOrWhiteSpace(url)) throw new ArgumentNullException(StringTable.czn(-1881680944));
        // The 8-second timeout keeps this size query short. It is also set on the client after
        // creation.
        using var client = HttpClientFactory.CreateClient(TimeSpan.FromSeconds(8));
        client.Timeout = TimeSpan.FromSeconds(8);
        client.DefaultRequestVersion = HttpVersion.Version20;
        client.DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower;
        // A non-blank token goes into two headers whose names come from StringTable; the first
        // value gets a fixed prefix.
        if (!string.IsNullOrWhiteSpace(authToken))
        {
            client.DefaultRequestHeaders.TryAddWithoutValidation(StringTable.czn(-1881681671), StringTable.czn(-1881681683) + authToken);
            client.DefaultRequestHeaders.TryAddWithoutValidation(StringTable.czn(-1881681701), authToken);
        }
        var (length, _) = await ProbeRangeSupportAsync(client, url, cancelToken).ConfigureAwait(false);
        return length;
    }

    /// <summary>
    /// Returns destinationPath only after the finished file has been moved there; every other
    /// outcome throws.
    /// </summary>
    private static async Task<string> DownloadInternalAsync(string url, string destinationPath, string authToken, IProgress<int>? percentProgress, IProgress<CachedEntry>? detailedProgress, CancellationToken cancelToken, int stallTimeoutSeconds, int segmentCount, double? speedLimitMbps)
    {
        var job = new DownloadJob
        {
            PercentProgress = percentProgress,
            DetailedProgress = detailedProgress,
            Url = url,
            StallTimeoutSeconds = stallTimeoutSeconds
        };
        if (string.IsNullOrWhiteSpace(job.Url)) throw new ArgumentNullException(StringTable.czn(-1881680944));
        if (string.IsNullOrWhiteSpace(destinationPath)) throw new ArgumentNullException(StringTable.czn(-1881676340));

        // For a destination with no directory part, GetDirectoryName returns null and
        // CreateDirectory throws.
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        // All data lands at this partial path first, so the destination file appears only once the
        // download is complete.
        job.PartialPath = destinationPath + StringTable.czn(-1881676495);
        // The client has no overall timeout, so long downloads are limited only by the stall
        // checks.
        using var client = HttpClientFactory.CreateClient(Timeout.InfiniteTimeSpan);
        job.Client = client;

        client.Timeout = Timeout.InfiniteTimeSpan;
        client.DefaultRequestVersion = HttpVersion.Version20;
        client.DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower;
        client.DefaultRequestHeaders.TryAddWithoutValidation(StringTable.czn(-1881696404), StringTable.czn(-1881676499));
        // Turning off Expect: 100-continue avoids an extra round trip before each request is sent.
        client.DefaultRequestHeaders.ExpectContinue = false;

        if (!string.IsNullOrWhiteSpace(authToken))
        {
            client.DefaultRequestHeaders.TryAddWithoutValidation(StringTable.czn(-1881681671), StringTable.czn(-1881681683) + authToken);
            client.DefaultRequestHeaders.TryAddWithoutValidation(StringTable.czn(-1881681701), authToken);
        }

        // Failures in the probe are swallowed, so an unreachable server gives a null length and no
        // range support, which selects the single-stream path below.
        var (length, acceptsRanges) = await ProbeRangeSupportAsync(client, job.Url, cancelToken);
        job.ExpectedLength = length;

        // A partial file that already holds data is resumed by one stream, using a Range request
        // from its current length, whatever the segment count.
        if ((File.Exists(job.PartialPath) ? new FileInfo(job.PartialPath).Length : 0L) > 0L)
        {
            return await DownloadSingleStreamAsync(client, job.Url, destinationPath, job.PartialPath, job.PercentProgress, job.DetailedProgress, cancelToken, job.StallTimeoutSeconds, speedLimitMbps).ConfigureAwait(false);
        }

        // Segmenting needs all three: a known length, range support, and more than one segment.
        // Otherwise the download uses a single stream.
        if (!(job.ExpectedLength.HasValue && acceptsRanges && segmentCount > 1))
        {
            return await DownloadSingleStreamAsync(client, job.Url, destinationPath, job.PartialPath, job.PercentProgress, job.DetailedProgress, cancelToken, job.StallTimeoutSeconds, speedLimitMbps).ConfigureAwait(false);
        }

        // A null, zero or negative limit means no throttling.
        job.RateLimiter = speedLimitMbps.HasValue && speedLimitMbps.Value > 0 ? new BandwidthLimiter(speedLimitMbps.Value) : null;

        try
        {
            // OpenOrCreate makes sure the partial file exists without truncating it. Any failure
            // here is ignored.
            using var placeholder = new FileStream(job.PartialPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
        }
        catch
        {
        }

        // The segment count is above one at this point, so SplitRanges never divides by zero or
        // one.
        var ranges = SplitRanges(job.ExpectedLength.Value, segmentCount);
        var maxRetries = 3;
        job.ThreadCount = 5;
        var resumedBytes = 0L;
        // Counts data already present in part files from an earlier run. Each file is capped at
        // its range length, so a part holding 700 bytes for a 500-byte range adds 500.
        for (var i = 0; i < ranges.Count; i++)
        {
            var partPath = job.GetPartPath(i);
            if (!File.Exists(partPath)) continue;
            var partLength = new FileInfo(partPath).Length;
            if (partLength > ranges[i].Length()) partLength = ranges[i].Length();
            resumedBytes += partLength;
        }

        // Allows up to maxRetries + 1 = 4 attempts. Each attempt gets a fresh session whose byte
        // count starts from resumedBytes.
        for (var attempt = 0; attempt <= maxRetries; attempt++)
        {
            var session = new DownloadSession
            {
                Job = job,
                BytesReceived = resumedBytes,
                LastReportTime = DateTime.UtcNow
            };
            // Starting LastReportedBytes equal to BytesReceived keeps resumed bytes out of the
            // first speed figure.
            session.LastReportedBytes = session.BytesReceived;
            // The source is linked so that either the caller's token or the stall ticker ends all
            // work of this attempt.
            session.CancelSource = CancellationTokenSource.CreateLinkedTokenSource(cancelToken);

            try
            {
                // The ticker runs beside the segments and cancels the session source once progress
                // reports stop for StallTimeoutSeconds.
                var ticker = Task.Run(() => session.RunProgressTickerAsync(), session.CancelSource.Token);
                var tasks = new List<Task>(ranges.Count);
                for (var i = 0; i < ranges.Count; i++)
                {
                    // One task is started per range, and all of them run concurrently.
                    tasks.Add(session.RunSegmentAsync(i, ranges[i]));
                }

                Exception? failure = null;
                var retry = false;
                try
                {
                    var transient = false;
                    try
                    {
                        // An exception accepted by IsTransientError, on any attempt but the last,
                        // marks the attempt for retry. On the last attempt the filter fails, so
                        // the exception reaches the outer catch instead.
                        await Task.WhenAll(tasks).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (IsTransientError(ex) && attempt < maxRetries)
                    {
                        transient = true;
                    }
                    if (transient)
                    {
                        // The ticker is stopped before retrying; awaiting it swallows the
                        // cancellation its Task.Delay throws.
                        try { session.CancelSource.Cancel(); } catch { }
                        try { await ticker; } catch { }
                        retry = true;
                    }
                }
                catch (Exception ex)
                {
                    // The error is held so that the ticker can be stopped before it is rethrown.
                    failure = ex;
                }

                // This runs on every path, success included, so the ticker never outlives its
                // attempt.
                try { session.CancelSource.Cancel(); } catch { }
                try { await ticker; } catch { }
                // Rethrowing through ExceptionDispatchInfo keeps the original stack trace.
                if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
                // Starts the next attempt, again from resumedBytes.
                if (retry) continue;

                var totalBytes = 0L;
                for (var i = 0; i < ranges.Count; i++)
                {
                    var part = new FileInfo(session.Job.GetPartPath(i));
                    // Each part must match its range length exactly. A missing, short or overlong
                    // part ends the download with an error rather than a retry.
                    if (!part.Exists || part.Length != ranges[i].Length()) throw new Exception(StringTable.czn(-1881676505));
                    totalBytes += part.Length;
                }
                // The sum must also match the probed length; with SplitRanges covering 0 to
                // length-1, this repeats the per-part check as a whole.
                if (totalBytes != session.Job.ExpectedLength.Value) throw new Exception(StringTable.czn(-1881676236));

                // FileMode.Create truncates the partial file, and the parts are appended in range
                // order, so byte positions match the server's.
                using (var output = new FileStream(session.Job.PartialPath, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024 * 4, FileOptions.SequentialScan | FileOptions.Asynchronous))
                {
                    for (var i = 0; i < ranges.Count; i++)
                    {
                        var partPath = session.Job.GetPartPath(i);
                        using var input = new FileStream(partPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024 * 4, FileOptions.SequentialScan);
                        await input.CopyToAsync(output, 1024 * 1024 * 4, cancelToken).ConfigureAwait(false);
                    }
                }
                // Part files are removed only after a complete merge. Failures to delete are
                // ignored.
                for (var i = 0; i < ranges.Count; i++) { try { File.Delete(session.Job.GetPartPath(i)); } catch { } }

                // A merged file whose start LooksLikeHtmlAsync flags, or that is under 1024 bytes,
                // is rejected before it can replace the destination.
                if (await LooksLikeHtmlAsync(session.Job.PartialPath).ConfigureAwait(false)) throw new Exception(StringTable.czn(-1881675863));
                if (new FileInfo(session.Job.PartialPath).Length < 1024) throw new Exception(StringTable.czn(-1881675812));
                // An existing destination is deleted first, because File.Move throws when the
                // target already exists.
                try { if (File.Exists(destinationPath)) File.Delete(destinationPath); } catch { }
                File.Move(session.Job.PartialPath, destinationPath);
                session.Job.PercentProgress?.Report(100);
                session.Job.DetailedProgress?.Report(new CachedEntry(totalBytes, totalBytes, 100, null));
                return destinationPath;
            }
            finally
            {
                session.CancelSource?.Dispose();
            }
        }
        throw new Exception(StringTable.czn(-1881676023));
    }

    /// <summary>
    /// A retry is worth making for cancellation, I/O, HTTP and socket exceptions, matched by type,
    /// or for any exception whose message contains one of three StringTable fragments, ignoring
    /// case. Since OperationCanceledException counts, an attempt cancelled by the stall ticker is
    /// retried.
    /// </summary>
    private static bool IsTransientError(Exception ex)
    {
        if (ex is OperationCanceledException) return true;
        if (ex is IOException) return true;
        if (ex is HttpRequestException) return true;
        if (ex is SocketException) return true;
        // The null guard lets a missing message fall through to false.
        var message = ex.Message ?? string.Empty;
        if (message.IndexOf(StringTable.czn(-1881677276), StringComparison.OrdinalIgnoreCase) >= 0) return true;
        if (message.IndexOf(StringTable.czn(-1881677294), StringComparison.OrdinalIgnoreCase) >= 0) return true;
        if (message.IndexOf(StringTable.czn(-1881677311), StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    /// <summary>
    /// Tries a HEAD request, then a one-byte ranged GET. Each step's failures are swallowed, so the
    /// result is at worst (null, false).
    /// </summary>
    private static async Task<(long? Length, bool AcceptsRanges)> ProbeRangeSupportAsync(HttpClient client, string url, CancellationToken cancelToken)
    {
        long? length = null;
        var acceptsRanges = false;

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Head, url);
            request.Version = client.DefaultRequestVersion;
            request.VersionPolicy = client.DefaultVersionPolicy;
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancelToken).ConfigureAwait(false);
            // An error status throws here, but the catch below swallows it, so the ranged GET
            // still runs.
            if ((int)response.StatusCode >= 400)
            {
                throw new Exception(await ReadErrorMessageAsync(response, cancelToken).ConfigureAwait(false));
            }
            if (response.Content.Headers.ContentLength.HasValue)
            {
                length = response.Content.Headers.ContentLength.Value;
            }
            // Range support is read from a response header named in StringTable, and its value
            // must contain a StringTable token.
            if (response.Headers.TryGetValues(StringTable.czn(-1881677264), out var values))
            {
                acceptsRanges = values.Any(value => value.IndexOf(StringTable.czn(-1881676677), StringComparison.OrdinalIgnoreCase) >= 0);
            }
        }
        catch
        {
        }

        // The GET is skipped only when the HEAD gave both facts.
        if (acceptsRanges && length.HasValue) return (length, acceptsRanges);

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Version = client.DefaultRequestVersion;
            request.VersionPolicy = client.DefaultVersionPolicy;
            // Range 0-0 asks for only the first byte. A 206 reply with Content-Range counts as
            // range support, though its total Length can still be null.
            request.Headers.Range = new RangeHeaderValue(0L, 0L);
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancelToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.PartialContent && response.Content.Headers.ContentRange != null)
            {
                length = response.Content.Headers.ContentRange.Length;
                acceptsRanges = true;
            }
        }
        catch
        {
        }

        return (length, acceptsRanges);
    }

    /// <summary>
    /// Downloads with repeated GET passes into partialPath, resuming each pass from the file's
    /// length. It stops when the received byte count equals the known total, or throws on a stall,
    /// on the caller's cancellation, or on a non-network error.
    /// </summary>
    private static async Task<string> DownloadSingleStreamAsync(HttpClient client, string url, string destinationPath, string partialPath, IProgress<int>? percentProgress, IProgress<CachedEntry>? detailedProgress, CancellationToken cancelToken, int stallTimeoutSeconds, double? speedLimitMbps)
    {
        // Bytes already in the partial file are counted from the start, so progress and the Range
        // offset continue from them.
        var existingBytes = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0L;
        long? totalLength = null;
        var receivedBytes = existingBytes;
        var lastDataTime = DateTime.UtcNow;
        var lastReportTime = DateTime.UtcNow;
        var lastReportedBytes = receivedBytes;
        var limiter = speedLimitMbps.HasValue && speedLimitMbps.Value > 0 ? new BandwidthLimiter(speedLimitMbps.Value) : null;
        // The same 4 MiB size is used for the read buffer and the file buffer.
        const int bufferSize = 1024 * 1024 * 4;

        while (true)
        {
            cancelToken.ThrowIfCancellationRequested();
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Version = client.DefaultRequestVersion;
                request.VersionPolicy = client.DefaultVersionPolicy;
                // An open-ended Range asks for everything from existingBytes to the end.
                if (existingBytes > 0)
                {
                    request.Headers.Range = new RangeHeaderValue(existingBytes, null);
                }
                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancelToken).ConfigureAwait(false);
                // Error statuses become descriptive exceptions, which none of the catches below
                // match, so they end the download.
                if ((int)response.StatusCode >= 400)
                {
                    throw new Exception(await ReadErrorMessageAsync(response, cancelToken).ConfigureAwait(false));
                }

                // A 200 reply to a Range request carries the whole file again, so the partial file
                // and both counters restart from zero.
                if (existingBytes > 0 && response.StatusCode == HttpStatusCode.OK)
                {
                    try { File.Delete(partialPath); } catch { }
                    existingBytes = 0L;
                    receivedBytes = 0L;
                }

                // With 206, Content-Range gives the full size. Otherwise the full size is the
                // existing bytes plus the body length, for example 1,000 + 9,000 = 10,000.
                if (response.StatusCode == HttpStatusCode.PartialContent && response.Content.Headers.ContentRange != null)
                {
                    totalLength = response.Content.Headers.ContentRange.Length;
                }
                else if (response.Content.Headers.ContentLength.HasValue)
                {
                    totalLength = existingBytes + response.Content.Headers.ContentLength.Value;
                }

                using var source = await response.Content.ReadAsStreamAsync(cancelToken).ConfigureAwait(false);
                // Append keeps the earlier bytes when resuming; Create starts an empty file.
                var mode = existingBytes > 0 ? FileMode.Append : FileMode.Create;
                using var target = new FileStream(partialPath, mode, FileAccess.Write, FileShare.None, bufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
                var buffer = new byte[bufferSize];
                int read;
                while ((read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancelToken).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancelToken).ConfigureAwait(false);
                    if (limiter != null)
                    {
                        // Throttling happens after each write, so the delay paces the next read.
                        await limiter.ThrottleAsync(read, cancelToken).ConfigureAwait(false);
                    }
                    receivedBytes += read;
                    lastDataTime = DateTime.UtcNow;

                    var now = DateTime.UtcNow;
                    var elapsed = (now - lastReportTime).TotalSeconds;
                    // Reports are limited to one per 0.2 seconds.
                    if (elapsed >= 0.2)
                    {
                        // For example, 2,500 of 10,000 bytes gives 25; an unknown or zero total
                        // reports 0.
                        var percent = totalLength.HasValue && totalLength.Value > 0 ? (int)Math.Min(100L, receivedBytes * 100L / totalLength.Value) : 0;
                        double? speedMbps = null;
                        if (elapsed > 0)
                        {
                            var bytesPerSecond = (receivedBytes - lastReportedBytes) / elapsed;
                            // Converts bytes per second to megabits per second: 2,000,000 bytes in
                            // 1 second gives 16.
                            speedMbps = bytesPerSecond * 8d / 1e6;
                        }
                        percentProgress?.Report(percent);
                        detailedProgress?.Report(new CachedEntry(receivedBytes, totalLength, percent, speedMbps));
                        lastReportTime = now;
                        lastReportedBytes = receivedBytes;
                    }
                }
                // A reply without a length (chunked) is whole once its stream ends without error.
                totalLength ??= receivedBytes;
            }
            catch (OperationCanceledException) when (!cancelToken.IsCancellationRequested)
            {
            }
            catch (IOException)
            {
            }
            catch (HttpRequestException ex) when (ex.InnerException is SocketException || ex.InnerException is IOException)
            {
            }
            catch (SocketException)
            {
            }

            // The catches above swallow network and I/O failures and timeouts not caused by
            // cancelToken, so the pass is tried again. A retry is given up once no bytes have
            // arrived for stallTimeoutSeconds, timed from the last read or from the method start.
            if ((DateTime.UtcNow - lastDataTime).TotalSeconds >= stallTimeoutSeconds)
            {
                throw new Exception(StringTable.czn(-1881677688));
            }
            // The total length is unknown here only after a pass that failed before its end.
            if (totalLength.HasValue && receivedBytes == totalLength.Value) break;

            // The loop waits one second between passes, then resumes from the partial file's
            // actual length.
            await Task.Delay(1000, cancelToken).ConfigureAwait(false);
            existingBytes = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0L;
        }

        if (await LooksLikeHtmlAsync(partialPath).ConfigureAwait(false)) throw new Exception(StringTable.czn(-1881675863));
        if (new FileInfo(partialPath).Length < 1024) throw new Exception(StringTable.czn(-1881675812));
        // An existing destination is deleted first, because File.Move does not overwrite.
        try { if (File.Exists(destinationPath)) File.Delete(destinationPath); } catch { }
        File.Move(partialPath, destinationPath);
        percentProgress?.Report(100);
        detailedProgress?.Report(new CachedEntry(receivedBytes, totalLength ?? receivedBytes, 100, null));
        return destinationPath;
    }

    /// <summary>
    /// Splits a length into inclusive ranges, and the last range takes the remainder. A length of
    /// 10 in 3 segments gives 0-2, 3-5 and 6-9. A length of 2 in 3 gives chunkSize 0, so the first
    /// two ranges run 0 to -1 (length 0) and the last runs 0-1.
    /// </summary>
    private static List<ByteRange> SplitRanges(long totalLength, int segmentCount)
    {
        var ranges = new List<ByteRange>(segmentCount);
        var chunkSize = totalLength / segmentCount;
        var start = 0L;
        for (var i = 0; i < segmentCount; i++)
        {
            var end = i == segmentCount - 1 ? totalLength - 1 : start + chunkSize - 1;
            ranges.Add(new ByteRange { Start = start, End = end });
            start = end + 1;
        }
        return ranges;
    }

    /// <summary>
    /// Builds an exception message from the status code, followed by a short piece of the response
    /// body when there is one.
    /// </summary>
    private static async Task<string> ReadErrorMessageAsync(HttpResponseMessage response, CancellationToken cancelToken)
    {
        var statusCode = (int)response.StatusCode;
        var body = string.Empty;
        try
        {
            // If the body cannot be read, it stays empty and only the status message is returned.
            body = await response.Content.ReadAsStringAsync(cancelToken).ConfigureAwait(false);
        }
        catch
        {
        }

        string message;
        switch (statusCode)
        {
            case 404:
                message = StringTable.czn(-1881677759);
                break;
            case 403:
                message = StringTable.czn(-1881677426);
                break;
            case 401:
                message = StringTable.czn(-1881677507);
                break;
            default:
                // Every 5xx code, and every other unlisted code, gets its number placed between
                // two StringTable pieces.
                if (statusCode >= 500 && statusCode <= 599)
                {
                    message = StringTable.czn(-1881677444) + statusCode + StringTable.czn(-1881677483);
                }
                else
                {
                    message = StringTable.czn(-1881677174) + statusCode + StringTable.czn(-1881677073);
                }
                break;
        }

        if (!string.IsNullOrWhiteSpace(body))
        {
            var trimmed = body.Trim();
            // A body that starts with a StringTable marker is left out, and only the status
            // message is kept.
            if (trimmed.StartsWith(StringTable.czn(-1881677082))) return message;
            // Longer bodies are cut to 240 characters plus a StringTable suffix.
            if (trimmed.Length > 240) trimmed = trimmed.Substring(0, 240) + StringTable.czn(-1881677090);
            return message + StringTable.czn(-1881677111) + trimmed;
        }
        return message;
    }

    /// <summary>
    /// Checks whether the file begins with one of four StringTable prefixes, ignoring case and
    /// leading whitespace. An empty or unreadable file counts as not matching.
    /// </summary>
    private static async Task<bool> LooksLikeHtmlAsync(string filePath)
    {
        try
        {
            using var stream = File.OpenRead(filePath);
            // At most the first 512 bytes are examined.
            var count = (int)Math.Min(512L, stream.Length);
            var buffer = new byte[count];
            // A single read may return fewer bytes than asked for; only the bytes returned are
            // checked.
            var read = await stream.ReadAsync(buffer, 0, count).ConfigureAwait(false);
            if (read <= 0) return false;
            var head = Encoding.UTF8.GetString(buffer, 0, read).TrimStart();
            if (head.StartsWith(StringTable.czn(-1881677699), StringComparison.OrdinalIgnoreCase)) return true;
            if (head.StartsWith(StringTable.czn(-1881677715), StringComparison.OrdinalIgnoreCase)) return true;
            if (head.StartsWith(StringTable.czn(-1881677735), StringComparison.OrdinalIgnoreCase)) return true;
            if (head.StartsWith(StringTable.czn(-1881677739), StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Settings and paths shared by every attempt of one segmented download. Sessions reach them
    /// through their Job field.
    /// </summary>
    private sealed class DownloadJob
    {
        public string PartialPath = null!;
        public long? ExpectedLength;
        public IProgress<int>? PercentProgress;
        public IProgress<CachedEntry>? DetailedProgress;
        public string Url = null!;
        public HttpClient Client = null!;
        public BandwidthLimiter? RateLimiter;
        public int ThreadCount;
        public int StallTimeoutSeconds;

        /// <summary>
        /// Each range's part file is the partial path plus a StringTable separator plus the range
        /// index.
        /// </summary>
        internal string GetPartPath(int index) => PartialPath + StringTable.czn(-1881676681) + index;
    }

    private sealed class ByteRange
    {
        public long Start;
        public long? End;

        /// <summary>
        /// Ranges are inclusive, so Start 3 and End 5 give a length of 3. A null End gives 0.
        /// </summary>
        public long Length() => End.HasValue ? End.Value - Start + 1 : 0L;
    }

    private sealed partial class DownloadSession
    {
        /// <summary>
        /// RunProgressTickerAsync measures stalls from this value, so it moves only when
        /// ReportProgress actually reports.
        /// </summary>
        public DateTime LastReportTime;
        /// <summary>
        /// The total for this attempt across all ranges, starting from the bytes found in part
        /// files before the first attempt.
        /// </summary>
        public long BytesReceived;
        public long LastReportedBytes;
        public CancellationTokenSource CancelSource = null!;
        public DownloadJob Job = null!;

        /// <summary>
        /// Uses the same 0.2-second throttle and megabit speed formula as the single-stream path.
        /// ExpectedLength is known here because segmenting requires it, and 300 of 1,200 bytes
        /// gives 25.
        /// </summary>
        internal void ReportProgress()
        {
            var now = DateTime.UtcNow;
            var elapsed = (now - LastReportTime).TotalSeconds;
            if (elapsed >= 0.2)
            {
                var percent = (int)Math.Min(100L, BytesReceived * 100L / Job.ExpectedLength!.Value);
                double? speedMbps = null;
                if (elapsed > 0)
                {
                    var bytesPerSecond = (BytesReceived - LastReportedBytes) / elapsed;
                    speedMbps = bytesPerSecond * 8d / 1e6;
                }
                Job.PercentProgress?.Report(percent);
                Job.DetailedProgress?.Report(new CachedEntry(BytesReceived, Job.ExpectedLength, percent, speedMbps));
                LastReportTime = now;
                LastReportedBytes = BytesReceived;
            }
        }

        /// <summary>
        /// The check measures the time since the last progress report, which each read moves on
        /// once 0.2 seconds have passed, so an attempt is cancelled only once no data has arrived
        /// for StallTimeoutSeconds. It is checked every 1.5 seconds.
        /// </summary>
        internal async Task RunProgressTickerAsync()
        {
            while (!CancelSource.IsCancellationRequested)
            {
                // When the source is cancelled, Task.Delay throws OperationCanceledException; the
                // code awaiting the ticker swallows it.
                await Task.Delay(1500, CancelSource.Token).ConfigureAwait(false);
                if ((DateTime.UtcNow - LastReportTime).TotalSeconds >= Job.StallTimeoutSeconds)
                {
                    // Cancelling the shared source ends the whole attempt, not just one segment.
                    CancelSource.Cancel();
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Caps throughput by counting bytes in fixed one-second windows and delaying callers who go
    /// over the cap.
    /// </summary>
    private sealed class BandwidthLimiter
    {
        private readonly long _bytesPerSecond;
        private long _bytesInWindow;
        private DateTime _windowStart = DateTime.UtcNow;
        private readonly object _sync = new();

        public BandwidthLimiter(double speedLimitMbps)
        {
            // Converts megabits to bytes per second: 8 Mbps gives 1,000,000. The floor of 1 keeps
            // the rate positive.
            _bytesPerSecond = (long)Math.Max(1d, speedLimitMbps * 1e6 / 8d);
        }

        public async Task ThrottleAsync(int bytes, CancellationToken cancelToken)
        {
            if (_bytesPerSecond <= 0) return;
            var delayMs = 0;
            // The lock keeps the window count consistent if several callers share one limiter.
            lock (_sync)
            {
                var now = DateTime.UtcNow;
                // After a full second, the count restarts from zero.
                if ((now - _windowStart).TotalMilliseconds >= 1000d)
                {
                    _windowStart = now;
                    _bytesInWindow = 0L;
                }
                _bytesInWindow += bytes;
                if (_bytesInWindow > _bytesPerSecond)
                {
                    var excess = _bytesInWindow - _bytesPerSecond;
                    // For example, 1,400,000 bytes against a limit of 1,000,000 leaves an excess
                    // of 400,000, giving a 400 ms delay.
                    delayMs = (int)Math.Ceiling(1000d * excess / _bytesPerSecond);
                    // Each delay is capped at 500 ms, so a single large write cannot block for
                    // long.
                    if (delayMs > 500) delayMs = 500;
                }
            }
            if (delayMs > 0)
            {
                await Task.Delay(delayMs, cancelToken).ConfigureAwait(false);
            }
        }
    }
}
