using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

/// <summary>
/// Runs the course server stand-in (stubs/CourseServer) on a free port over a data folder made
/// with its --make-demo (DataFolder/demo-course: three lessons in two day groups, one attachment).
/// </summary>
public sealed class CourseServerProcess : IDisposable
{
    private readonly Process process;

    public CourseServerProcess(params string[] options)
    {
        DataFolder = Path.Combine(Path.GetTempPath(), "courses-" + Guid.NewGuid().ToString("N"));
        Run("--make-demo \"" + DataFolder + "\"").WaitForExit();
        Port = new FreePort().Port;
        process = Run(Port + " \"" + DataFolder + "\" " + string.Join(" ", options));
        var started = new ManualResetEventSlim();
        process.OutputDataReceived += (sender, e) =>
        {
            if (e.Data == null)
            {
                return;
            }
            lock (log)
            {
                log.Add(e.Data);
            }
            if (e.Data.StartsWith("listening"))
            {
                started.Set();
            }
        };
        process.BeginOutputReadLine();
        if (!started.Wait(20000))
        {
            throw new InvalidOperationException("course server did not start");
        }
    }

    private readonly List<string> log = new List<string>();

    /// <summary>The server's output so far: one line a request, and "cut NAME ..." for each cut.</summary>
    public List<string> Log
    {
        get
        {
            lock (log)
            {
                return log.ToList();
            }
        }
    }

    public string DataFolder { get; }

    public int Port { get; }

    public string BaseUrl => "http://127.0.0.1:" + Port + "/";

    public byte[] CourseKey(string slug)
    {
        return FromHex(File.ReadAllText(Path.Combine(DataFolder, slug, "key")).Trim());
    }

    internal static byte[] FromHex(string hex)
    {
        return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
    }

    private static Process Run(string arguments)
    {
        string tests = Path.GetDirectoryName(typeof(CourseServerProcess).Assembly.Location);
        string server = Path.GetFullPath(Path.Combine(tests, "..", "..", "..", "..", "stubs", "CourseServer", "bin", "Debug", "net10.0", "CourseServer.dll"));
        return Process.Start(new ProcessStartInfo("dotnet", "\"" + server + "\" " + arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        });
    }

    /// <summary>A port that nothing listens on now.</summary>
    public sealed class FreePort
    {
        public FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        public int Port { get; }
    }

    public void Dispose()
    {
        try
        {
            process.Kill();
            process.WaitForExit(5000);
        }
        catch
        {
        }
        try
        {
            Directory.Delete(DataFolder, true);
        }
        catch
        {
        }
    }
}
