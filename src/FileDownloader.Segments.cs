using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

public static partial class FileDownloader
{
    private sealed partial class DownloadSession
    {
        /// <summary>
        /// Fetches one range into its part file, resuming from the part's length (the bytes already
        /// there were counted into BytesReceived before the attempt); a complete part is skipped.
        /// </summary>
        internal async Task RunSegmentAsync(int index, ByteRange range)
        {
            var token = CancelSource.Token;
            var partPath = Job.GetPartPath(index);
            var existing = File.Exists(partPath) ? new FileInfo(partPath).Length : 0L;
            if (existing >= range.Length())
            {
                return;
            }

            using var request = new HttpRequestMessage(HttpMethod.Get, Job.Url);
            request.Version = Job.Client.DefaultRequestVersion;
            request.VersionPolicy = Job.Client.DefaultVersionPolicy;
            request.Headers.Range = new RangeHeaderValue(range.Start + existing, range.End);
            using var response = await Job.Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            if ((int)response.StatusCode >= 400)
            {
                throw new Exception(await ReadErrorMessageAsync(response, token).ConfigureAwait(false));
            }

            using var source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            using var target = new FileStream(partPath, FileMode.Append, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous);
            var buffer = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), token).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                if (Job.RateLimiter != null)
                {
                    await Job.RateLimiter.ThrottleAsync(read, token).ConfigureAwait(false);
                }
                lock (this)
                {
                    BytesReceived += read;
                    ReportProgress();
                }
            }
        }
    }
}
