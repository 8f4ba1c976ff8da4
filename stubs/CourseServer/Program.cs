// Stand-in for the course server that AppConfig.primaryText names, which can't be had: answers the
// program's requests from a data folder (see the README), paths and JSON names built from StringTable.
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

/// <summary>
/// Data folder: one folder per course, named by the course slug, holding <c>key</c> (the course key,
/// 64 hex digits), <c>lessons.tsv</c> (one lesson a line: group, title, seconds, media file,
/// attachment file or empty) and the files it names. Lesson files are made from the media files with
/// LessonFileWriter under the course key into the course's <c>served</c> folder on first request.
/// </summary>
public static class CourseServer
{
    private static readonly object WriterLock = new object();
    private static readonly HashSet<string> CutFiles = new HashSet<string>();
    private static string dataFolder;
    private static bool cutOnce;
    private const string PlanFileName = "plan.json";

    public static int Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "--make-demo")
        {
            MakeDemo(args[1]);
            return 0;
        }
        if (args.Length < 2 || !int.TryParse(args[0], out int port))
        {
            Console.Error.WriteLine("usage: CourseServer PORT DATA_FOLDER [--cut-once] | CourseServer --make-demo DATA_FOLDER");
            return 2;
        }
        dataFolder = Path.GetFullPath(args[1]);
        cutOnce = args.Contains("--cut-once");
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine("listening on http://127.0.0.1:" + port + "/");
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            Task.Run(() => Handle(context));
        }
    }

    private static void Handle(HttpListenerContext context)
    {
        try
        {
            Dispatch(context);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
            try
            {
                context.Response.StatusCode = 500;
            }
            catch
            {
            }
        }
        finally
        {
            try
            {
                context.Response.Close();
            }
            catch
            {
            }
        }
    }

    /// <summary>One branch a route; later routes go in before the final 404.</summary>
    private static void Dispatch(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        string path = Uri.UnescapeDataString(request.Url.AbsolutePath).Trim('/');
        string[] parts = path.Split('/');
        Console.WriteLine(request.HttpMethod + " /" + path + (request.Headers["Range"] != null ? " " + request.Headers["Range"] : ""));
        if (request.HttpMethod == "POST" && IsActivation(path))
        {
            RefuseActivation(context);
            return;
        }
        if (request.HttpMethod != "GET" && request.HttpMethod != "HEAD")
        {
            context.Response.StatusCode = 405;
            return;
        }
        if (parts.Length == 2 && parts[1] == PlanFileName && File.Exists(LessonTablePath(parts[0])))
        {
            ServePlan(context, parts[0]);
            return;
        }
        if (parts.Length == 1 && File.Exists(LessonTablePath(parts[0])))
        {
            ServeLessonList(context, parts[0]);
            return;
        }
        if (parts.Length == 2 && File.Exists(LessonTablePath(parts[0])))
        {
            ServeLessonFile(context, parts[0], parts[1]);
            return;
        }
        if (parts.Length == 3 && parts[1] == StringTable.czn(-1881683042) && File.Exists(LessonTablePath(parts[0])))
        {
            ServeAttachment(context, parts[0], parts[2]);
            return;
        }
        if (ServeCourseEntry(context, path))
        {
            return;
        }
        context.Response.StatusCode = 404;
    }

    /// <summary>
    /// The main window's course entry (MainForm3.ResolveVideoAsync): the route token, then the
    /// course slug. It answers the address of the course's lesson list, its lesson count, its
    /// attachment count and its day groups. The caller glues the token to its base address, so the
    /// path is matched by the token inside it. False when the path is not this route.
    /// </summary>
    private static bool ServeCourseEntry(HttpListenerContext context, string path)
    {
        string token = StringTable.czn(-1881727057).Trim('/');
        int at = path.IndexOf(token, StringComparison.Ordinal);
        if (at < 0 || !File.Exists(LessonTablePath(path.Substring(at + token.Length))))
        {
            return false;
        }
        string slug = path.Substring(at + token.Length);
        List<LessonRow> rows = ReadLessons(slug);
        var root = new JsonObject
        {
            [StringTable.czn(-1881697874)] = true,
            [StringTable.czn(-1881727098)] = "http://" + context.Request.Url.Authority + "/" + Uri.EscapeDataString(slug),
            [StringTable.czn(-1881726993)] = rows.Count,
            [StringTable.czn(-1881727017)] = rows.Count(r => !string.IsNullOrEmpty(r.Attachment)),
            [StringTable.czn(-1881727179)] = string.Join(", ", rows.Select(r => r.Group).Distinct())
        };
        WriteBytes(context, Encoding.UTF8.GetBytes(root.ToJsonString()), "application/json");
        return true;
    }

    /// <summary>
    /// The licence activation routes of CloudRecordSubmitter (primary, fallback, course key). The
    /// caller glues them to its base address, so the path is matched by its end.
    /// </summary>
    private static bool IsActivation(string path)
    {
        return new[] { -1881696261, -1881696293, -1881698201 }.Any(id => path.EndsWith(StringTable.czn(id).Trim('/'), StringComparison.Ordinal));
    }

    /// <summary>A licence is never granted here.</summary>
    private static void RefuseActivation(HttpListenerContext context)
    {
        context.Response.StatusCode = 403;
    }

    /// <summary>The course's study plan that PlanForm loads, at /SLUG/plan.json: the file as it is.</summary>
    private static void ServePlan(HttpListenerContext context, string slug)
    {
        string file = Path.Combine(dataFolder, slug, PlanFileName);
        if (!File.Exists(file))
        {
            context.Response.StatusCode = 404;
            return;
        }
        WriteBytes(context, File.ReadAllBytes(file), "application/json");
    }

    /// <summary>The lesson list that LessonForm's LessonLoader reads, at /SLUG.</summary>
    private static void ServeLessonList(HttpListenerContext context, string slug)
    {
        string baseUrl = "http://" + context.Request.Url.Authority + "/" + Uri.EscapeDataString(slug) + "/";
        var items = new JsonArray();
        foreach (LessonRow row in ReadLessons(slug))
        {
            var item = new JsonObject
            {
                [StringTable.czn(-1881681022)] = row.Title,
                [StringTable.czn(-1881680928)] = baseUrl + LessonFileName(row.Index),
                [StringTable.czn(-1881680950)] = row.Seconds,
                [StringTable.czn(-1881681089)] = row.Group
            };
            if (!string.IsNullOrEmpty(row.Attachment))
            {
                item[StringTable.czn(-1881681119)] = new JsonArray(new JsonObject
                {
                    [StringTable.czn(-1881681133)] = row.Attachment,
                    [StringTable.czn(-1881680944)] = baseUrl + StringTable.czn(-1881683042) + "/" + Uri.EscapeDataString(row.Attachment)
                });
            }
            items.Add(item);
        }
        var root = new JsonObject { [StringTable.czn(-1881678664)] = items };
        WriteBytes(context, Encoding.UTF8.GetBytes(root.ToJsonString()), "application/json");
    }

    /// <summary>A lesson file (the writer's format under the course key), with ranges.</summary>
    private static void ServeLessonFile(HttpListenerContext context, string slug, string name)
    {
        LessonRow row = ReadLessons(slug).FirstOrDefault(r => LessonFileName(r.Index) == name);
        if (row == null)
        {
            context.Response.StatusCode = 404;
            return;
        }
        string served = Path.Combine(dataFolder, slug, "served", name);
        lock (WriterLock)
        {
            if (!File.Exists(served))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(served));
                LessonFileWriter.Encrypt(Path.Combine(dataFolder, slug, row.Media), served, Convert.FromHexString(File.ReadAllText(Path.Combine(dataFolder, slug, "key")).Trim()));
            }
        }
        ServeFile(context, served);
    }

    private static void ServeAttachment(HttpListenerContext context, string slug, string name)
    {
        if (!ReadLessons(slug).Any(r => r.Attachment == name))
        {
            context.Response.StatusCode = 404;
            return;
        }
        ServeFile(context, Path.Combine(dataFolder, slug, name));
    }

    /// <summary>
    /// Honours one "bytes=a-b", "bytes=a-" or "bytes=-n" range with 206 and Content-Range. With
    /// --cut-once, the first answer of more than a byte for each file stops halfway.
    /// </summary>
    private static void ServeFile(HttpListenerContext context, string path)
    {
        byte[] data = File.ReadAllBytes(path);
        HttpListenerResponse response = context.Response;
        response.AddHeader("Accept-Ranges", "bytes");
        long start = 0;
        long end = data.Length - 1;
        string range = context.Request.Headers["Range"];
        if (range != null && range.StartsWith("bytes=") && !range.Contains(','))
        {
            string[] bounds = range.Substring(6).Split('-');
            bool valid;
            if (bounds[0].Length == 0)
            {
                valid = long.TryParse(bounds[1], out long suffix) && suffix > 0;
                start = Math.Max(0, data.Length - suffix);
            }
            else
            {
                valid = long.TryParse(bounds[0], out start) && (bounds[1].Length == 0 || long.TryParse(bounds[1], out end));
                end = Math.Min(end, data.Length - 1);
            }
            if (!valid || start > end || start >= data.Length)
            {
                response.StatusCode = 416;
                response.AddHeader("Content-Range", "bytes */" + data.Length);
                return;
            }
            response.StatusCode = 206;
            response.AddHeader("Content-Range", "bytes " + start + "-" + end + "/" + data.Length);
        }
        int count = (int)(end - start + 1);
        response.ContentType = "application/octet-stream";
        response.ContentLength64 = count;
        if (context.Request.HttpMethod == "HEAD")
        {
            return;
        }
        bool cut = false;
        if (cutOnce && count > 1)
        {
            lock (CutFiles)
            {
                cut = CutFiles.Add(path);
            }
        }
        if (cut)
        {
            response.OutputStream.Write(data, (int)start, count / 2);
            response.OutputStream.Flush();
            Console.WriteLine("cut " + Path.GetFileName(path) + " after " + count / 2 + " bytes");
            response.Abort();
            return;
        }
        response.OutputStream.Write(data, (int)start, count);
    }

    private static void WriteBytes(HttpListenerContext context, byte[] body, string mediaType)
    {
        context.Response.ContentType = mediaType;
        context.Response.ContentLength64 = body.Length;
        if (context.Request.HttpMethod != "HEAD")
        {
            context.Response.OutputStream.Write(body, 0, body.Length);
        }
    }

    /// <summary>The served name of lesson INDEX, as LessonForm names a lesson file without one.</summary>
    private static string LessonFileName(int index)
    {
        return StringTable.czn(-1881678319) + index.ToString("00") + StringTable.czn(-1881678321);
    }

    private static string LessonTablePath(string slug)
    {
        if (slug.Length == 0 || slug.Contains("..") || slug.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            return string.Empty;
        }
        return Path.Combine(dataFolder, slug, "lessons.tsv");
    }

    private static List<LessonRow> ReadLessons(string slug)
    {
        var rows = new List<LessonRow>();
        foreach (string line in File.ReadAllLines(LessonTablePath(slug)))
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }
            string[] cells = line.Split('\t');
            rows.Add(new LessonRow
            {
                Index = rows.Count + 1,
                Group = cells[0],
                Title = cells[1],
                Seconds = int.Parse(cells[2]),
                Media = cells[3],
                Attachment = cells.Length > 4 ? cells[4] : null
            });
        }
        return rows;
    }

    /// <summary>
    /// Makes DIR/demo-course: three 2-second test videos (ffmpeg) in two day groups, one attachment,
    /// and a random course key.
    /// </summary>
    private static void MakeDemo(string folder)
    {
        string course = Path.Combine(folder, "demo-course");
        Directory.CreateDirectory(course);
        for (int i = 1; i <= 3; i++)
        {
            var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", "-y -loglevel error -f lavfi -i testsrc=duration=2:size=160x120:rate=10 -pix_fmt yuv420p " + Path.Combine(course, "lesson" + i + ".mp4"))
            {
                UseShellExecute = false
            });
            ffmpeg.WaitForExit();
        }
        File.WriteAllText(Path.Combine(course, "notes.txt"), string.Concat(Enumerable.Repeat("Notes for lesson one.\n", 100)));
        File.WriteAllText(Path.Combine(course, "key"), Convert.ToHexString(RandomNumberGenerator.GetBytes(32)));
        File.WriteAllLines(Path.Combine(course, "lessons.tsv"), new[]
        {
            "1 Day one\tLesson one\t2\tlesson1.mp4\tnotes.txt",
            "1 Day one\tLesson two\t2\tlesson2.mp4\t",
            "2 Day two\tLesson three\t2\tlesson3.mp4\t"
        });
        File.WriteAllText(Path.Combine(course, PlanFileName),
            "{\"course_id\":1,\"version\":1,\"updated_utc\":\"2026-01-01T00:00:00Z\",\"items\":["
            + "{\"id\":\"a1\",\"session\":\"1\",\"learn_min\":30,\"notes_min\":10,\"practice_min\":20,\"teacher_note\":\"Watch lesson one\"},"
            + "{\"id\":\"a2\",\"session\":\"2\",\"learn_min\":25,\"notes_min\":5,\"practice_min\":15,\"teacher_note\":\"\"},"
            + "{\"id\":\"a3\",\"session\":\"10\",\"learn_min\":40,\"notes_min\":0,\"practice_min\":30,\"teacher_note\":\"Review\"}]}");
        Console.WriteLine(course);
    }

    private sealed class LessonRow
    {
        public int Index;
        public string Group;
        public string Title;
        public int Seconds;
        public string Media;
        public string Attachment;
    }
}
