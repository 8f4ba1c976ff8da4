using System.IO;
using System.Net;
using System.Threading;

/// <summary>FileDownloader against the course server stand-in: segmented, cut off, resumed from its leftovers.</summary>
public class FileDownloaderTests : IDisposable
{
    private static readonly string LessonName = StringTable.czn(-1881678319) + "01" + StringTable.czn(-1881678321);
    private readonly string folder = Path.Combine(Path.GetTempPath(), "downloads-" + Guid.NewGuid().ToString("N"));

    public FileDownloaderTests()
    {
        Directory.CreateDirectory(folder);
    }

    public void Dispose()
    {
        Directory.Delete(folder, true);
    }

    private static string Download(CourseServerProcess server, string destination, int segments)
    {
        return FileDownloader.DownloadFileAsync(server.BaseUrl + "demo-course/" + LessonName, destination, "token", null, null, CancellationToken.None, 30, segments, null).GetAwaiter().GetResult();
    }

    private static byte[] Served(CourseServerProcess server)
    {
        return File.ReadAllBytes(Path.Combine(server.DataFolder, "demo-course", "served", LessonName));
    }

    [Fact]
    public void ADownloadCutOffHalfwayResumes()
    {
        using (var server = new CourseServerProcess("--cut-once"))
        {
            string segmented = Path.Combine(folder, "segmented");
            Download(server, segmented, 4);
            Assert.Equal(Served(server), File.ReadAllBytes(segmented));
            Assert.Contains(server.Log, line => line.StartsWith("cut "));
        }
        using (var server = new CourseServerProcess("--cut-once"))
        {
            string single = Path.Combine(folder, "single");
            Download(server, single, 1);
            Assert.Equal(Served(server), File.ReadAllBytes(single));
            Assert.Contains(server.Log, line => line.StartsWith("cut "));
        }
    }

    /// <summary>
    /// Leftover bytes are kept and only the rest is fetched: a partial file on the single-stream
    /// path, a segment's part file on the segmented path (marker bytes show which were kept).
    /// </summary>
    [Fact]
    public void LeftoversOfAnEarlierRunAreKept()
    {
        using (var server = new CourseServerProcess())
        {
            string whole = Path.Combine(folder, "whole");
            Download(server, whole, 4);
            byte[] served = Served(server);

            string single = Path.Combine(folder, "single");
            int half = served.Length / 2;
            File.WriteAllBytes(single + StringTable.czn(-1881676495), Enumerable.Repeat((byte)0xAA, half).ToArray());
            Download(server, single, 4);
            Assert.Equal(Enumerable.Repeat((byte)0xAA, half).Concat(served.Skip(half)), File.ReadAllBytes(single));

            string parts = Path.Combine(folder, "parts");
            int kept = served.Length / 4 / 2;
            File.WriteAllBytes(parts + StringTable.czn(-1881676495) + StringTable.czn(-1881676681) + 0, Enumerable.Repeat((byte)0xBB, kept).ToArray());
            Download(server, parts, 4);
            Assert.Equal(Enumerable.Repeat((byte)0xBB, kept).Concat(served.Skip(kept)), File.ReadAllBytes(parts));
        }
    }

    /// <summary>
    /// A slow segmented download outlasts the stall timeout while data keeps coming, and ends
    /// whole instead of being cut off at each attempt.
    /// </summary>
    [Fact]
    public void ASlowDownloadIsNotTakenForAStall()
    {
        using (var server = new CourseServerProcess())
        {
            byte[] large = new byte[2560 * 1024];
            new Random(2).NextBytes(large);
            large[0] = 0;
            Directory.CreateDirectory(Path.Combine(server.DataFolder, "demo-course", "served"));
            File.WriteAllBytes(Path.Combine(server.DataFolder, "demo-course", "served", LessonName), large);
            string slow = FileDownloader.DownloadFileAsync(server.BaseUrl + "demo-course/" + LessonName, Path.Combine(folder, "slow"), "token", null, null, CancellationToken.None, 1, 2, 0.8).GetAwaiter().GetResult();
            Assert.Equal(large, File.ReadAllBytes(slow));
        }
    }

    /// <summary>A reply without a length (chunked, no ranges) is complete when its stream ends.</summary>
    [Fact]
    public void AChunkedReplyWithoutALengthEnds()
    {
        byte[] body = new byte[300 * 1024];
        new Random(3).NextBytes(body);
        body[0] = 0;
        int port = new CourseServerProcess.FreePort().Port;
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Task.Run(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context = listener.GetContext();
                context.Response.SendChunked = true;
                if (context.Request.HttpMethod != "HEAD")
                {
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                context.Response.Close();
            }
        });
        try
        {
            using var cancel = new CancellationTokenSource();
            Task<string> download = FileDownloader.DownloadFileAsync("http://127.0.0.1:" + port + "/lesson", Path.Combine(folder, "chunked"), "token", null, null, cancel.Token, 30, 4, null);
            bool ended = download.Wait(10000);
            cancel.Cancel();
            Assert.True(ended);
            Assert.Equal(body, File.ReadAllBytes(download.Result));
        }
        finally
        {
            listener.Close();
        }
    }
}
