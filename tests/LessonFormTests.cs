using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using PririRel.Properties;
using static MainFormTests;

/// <summary>LessonForm's jobs against the course server stand-in, with a licence in a temporary store.</summary>
public class LessonFormTests : IDisposable
{
    private const string Slug = "demo-course";
    private readonly string previousRoot = Settings.Default.StoreRoot;
    private readonly string root = Path.Combine(Path.GetTempPath(), "lessons-" + Guid.NewGuid().ToString("N"));
    private readonly CourseServerProcess server = new CourseServerProcess();
    private readonly List<string> messages = new List<string>();

    public LessonFormTests()
    {
        Settings.Default.StoreRoot = root;
        CourseTokenStore.SaveLicense(new CourseSession { LicenseId = 1, CourseId = 5, CourseSlug = Slug, Token = "token-5" }, server.CourseKey(Slug));
    }

    public void Dispose()
    {
        Settings.Default.StoreRoot = previousRoot;
        server.Dispose();
        try
        {
            Directory.Delete(root, true);
        }
        catch
        {
        }
    }

    private void CloseDialogs(object sender, EventArgs e)
    {
        foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
        {
            if (open.Modal && !(open is TaskRunnerForm))
            {
                messages.Add(string.Join("|", open.Controls.Cast<Control>().Select(c => c.Text)));
                open.Close();
            }
        }
    }

    /// <summary>Answers one request on PORT with BODY.</summary>
    private static HttpListener ServeOnce(int port, string body)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        listener.BeginGetContext(result =>
        {
            HttpListenerContext context = listener.EndGetContext(result);
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }, null);
        return listener;
    }

    private LessonForm OpenList(string url)
    {
        var form = new LessonForm(Slug, url);
        form.Show();
        return form;
    }

    private static List<PlaybackControl> Rows(LessonForm form)
    {
        return Get<List<DayGroup>>(form, "dayGroups").SelectMany(g => g.RowsPanel.Controls.Cast<Control>()).Select(r => (PlaybackControl)r.Controls[0]).ToList();
    }

    /// <summary>Opens every day group as a click on its header does.</summary>
    private static void ExpandGroups(LessonForm form)
    {
        MethodInfo onClick = typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance);
        foreach (DayGroup group in Get<List<DayGroup>>(form, "dayGroups"))
        {
            onClick.Invoke(group.HeaderPanel, new object[] { EventArgs.Empty });
        }
        Application.DoEvents();
    }

    private static Button RowButton(PlaybackControl row, int index)
    {
        // note, attachment, download, play
        return row.Controls.OfType<Button>().ElementAt(index);
    }

    [Fact]
    public void ListsTheLessonsInDayGroupsAndMarksSeenLessons()
    {
        using (LessonForm form = OpenList(server.BaseUrl + Slug))
        {
            PumpUntil(() => Get<List<DayGroup>>(form, "dayGroups").Count > 0, 15000);
            List<DayGroup> groups = Get<List<DayGroup>>(form, "dayGroups");
            Assert.Equal(new[] { "1 Day one", "2 Day two" }, groups.Select(g => g.Heading).OrderBy(h => h));
            DayGroup first = groups.Single(g => g.Heading == "1 Day one");
            Assert.Equal(new[] { "Lesson one", "Lesson two" }, first.Items.Select(l => l.Title));
            Assert.Equal("0/2", first.CountLabel.Text);
            Assert.Equal("00:00:04", first.DurationLabel.Text);
            Assert.Equal("notes.txt", first.Items[0].Attachments.Single().Name);

            PlaybackControl row = Rows(form).Single(r => ((Lesson)r.Tag).Index == 2);
            row.SetSeen(true);
            Assert.Equal("1/2", first.CountLabel.Text);
            form.Close();
        }

        using (LessonForm form = OpenList(server.BaseUrl + Slug))
        {
            PumpUntil(() => Get<List<DayGroup>>(form, "dayGroups").Count > 0, 15000);
            Assert.True(Rows(form).Single(r => ((Lesson)r.Tag).Index == 2).GetSeen());
            DayGroup first = Get<List<DayGroup>>(form, "dayGroups").Single(g => g.Heading == "1 Day one");
            Application.DoEvents();
            Assert.InRange(first.ProgressTrack.ClientSize.Width, 100, 2000);
            Assert.Equal(first.ProgressTrack.ClientSize.Width / 2, first.ProgressFill.Width);
            form.Close();
        }
    }

    [Fact]
    public void AFailingOrMalformedListShowsTheFormsMessage()
    {
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += CloseDialogs;
        timer.Start();
        try
        {
            using (LessonForm form = OpenList(server.BaseUrl + "no-such-course"))
            {
                PumpUntil(() => messages.Count > 0, 15000);
                Assert.Single(messages);
                Assert.Empty(Get<List<DayGroup>>(form, "dayGroups"));
            }
            int port = new CourseServerProcess.FreePort().Port;
            HttpListener listener = ServeOnce(port, "{\"" + StringTable.czn(-1881678664) + "\": [{]");
            using (LessonForm form = OpenList("http://127.0.0.1:" + port + "/list"))
            {
                PumpUntil(() => messages.Count > 1, 15000);
                Assert.Equal(2, messages.Count);
                Assert.Null(Get<List<Lesson>>(form, "lessons"));
            }
            listener.Close();
        }
        finally
        {
            timer.Dispose();
        }
    }

    [Fact]
    public void DownloadsALessonAndItsAttachmentIntoTheCourseFolder()
    {
        using (LessonForm form = OpenList(server.BaseUrl + Slug))
        {
            PumpUntil(() => Get<List<DayGroup>>(form, "dayGroups").Count > 0, 15000);
            ExpandGroups(form);
            PlaybackControl row = Rows(form).Single(r => ((Lesson)r.Tag).Index == 1);
            string folder = Path.Combine(root, Slug);
            string lessonFile = Path.Combine(folder, StringTable.czn(-1881678319) + "01" + StringTable.czn(-1881678321));
            string attachment = Path.Combine(folder, StringTable.czn(-1881683042), "notes.txt");

            RowButton(row, 2).PerformClick();
            PumpUntil(() => File.Exists(lessonFile) && Application.OpenForms.OfType<TaskRunnerForm>().Count() == 0, 15000);
            RowButton(row, 1).PerformClick();
            PumpUntil(() => File.Exists(attachment) && Application.OpenForms.OfType<TaskRunnerForm>().Count() == 0, 15000);

            using (var lesson = new EncryptedFileStream(lessonFile, server.CourseKey(Slug)))
            using (var plain = new MemoryStream())
            {
                lesson.CopyTo(plain);
                Assert.Equal(File.ReadAllBytes(Path.Combine(server.DataFolder, Slug, "lesson1.mp4")), plain.ToArray());
            }
            Assert.Equal(File.ReadAllBytes(Path.Combine(server.DataFolder, Slug, "notes.txt")), File.ReadAllBytes(attachment));
            form.Close();
        }
    }

    /// <summary>
    /// Play on a downloaded lesson builds the playlist from the downloaded files, starting at it,
    /// and stops at the player's checks, which stay in force: the form's message, no player.
    /// </summary>
    [Fact]
    public void PlayingADownloadedLessonBuildsItsPlaylistAndStopsAtTheChecks()
    {
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += CloseDialogs;
        using (LessonForm form = OpenList(server.BaseUrl + Slug))
        {
            PumpUntil(() => Get<List<DayGroup>>(form, "dayGroups").Count > 0, 15000);
            ExpandGroups(form);
            List<PlaybackControl> rows = Rows(form);
            string folder = Path.Combine(root, Slug);
            foreach (int index in new[] { 1, 3 })
            {
                RowButton(rows.Single(r => ((Lesson)r.Tag).Index == index), 2).PerformClick();
                PumpUntil(() => Directory.Exists(folder) && Directory.GetFiles(folder).Length == (index == 1 ? 1 : 2) && Application.OpenForms.OfType<TaskRunnerForm>().Count() == 0, 15000);
            }
            string third = Path.Combine(folder, StringTable.czn(-1881678319) + "03" + StringTable.czn(-1881678321));
            var playlist = (List<MainForm.FileItem>)typeof(LessonForm).GetMethod("BuildPlaylist", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { third });
            Assert.Equal(new[] { "03", "01" }, playlist.Select(item => Path.GetFileName(item.GetPath()).Substring(StringTable.czn(-1881678319).Length, 2)));

            timer.Start();
            RowButton(rows.Single(r => ((Lesson)r.Tag).Index == 3), 3).PerformClick();
            PumpUntil(() => messages.Count > 0 && !Get<bool>(form, "isLoading"), 15000);
            timer.Dispose();
            Assert.Single(messages);
            Assert.Empty(Application.OpenForms.OfType<MainForm>());

            // Behind the checks, the player started on that playlist with the course key plays it.
            CourseSession licence = CourseTokenStore.FindLicenseBySlug(Slug);
            using (var player = new MainForm(playlist, 0))
            {
                player.SetChannelCode(licence.Token);
                player.Show();
                player.StoreKeyAsync(third, licence.GetCourseKey(), licence.Token).GetAwaiter().GetResult();
                var media = (LibVLCSharp.Shared.MediaPlayer)typeof(MainForm).GetField("mediaPlayer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(player);
                PumpUntil(() => media.IsPlaying && media.Length > 0, 15000);
                Assert.InRange(media.Length, 1800L, 2200L);
                player.Close();
            }
            form.Close();
        }
    }

    /// <summary>
    /// LessonLoader's rules: trailing commas pass; a blank title gets the prefix and the 1-based
    /// index; the second address key stands in for a blank first; a duration may be a numeric
    /// string; an attachment may be one address (resolved against the list's address) or an
    /// array whose entries without an address are skipped, and the placeholder value means none.
    /// </summary>
    [Fact]
    public void TheLessonListIsParsedByItsRules()
    {
        string S(int id) => "\"" + StringTable.czn(id) + "\"";
        string body = "{" + S(-1881678664) + ":[" +
            "{" + S(-1881681022) + ":\" \"," + S(-1881680944) + ":\"v1\"," + S(-1881680950) + ":\"12\"," + S(-1881681119) + ":\"files/a.pdf\"}," +
            "{" + S(-1881681022) + ":\"Two\"," + S(-1881681119) + ":[{" + S(-1881680944) + ":\"\"},{" + S(-1881681133) + ":\"b\"," + S(-1881680944) + ":\"http://h/b.pdf\"}]}," +
            "{" + S(-1881681022) + ":\"Three\"," + S(-1881681119) + ":" + S(-1881683696) + "},]}";
        int port = new CourseServerProcess.FreePort().Port;
        HttpListener listener = ServeOnce(port, body);
        try
        {
            using (LessonForm form = OpenList("http://127.0.0.1:" + port + "/list/course"))
            {
                PumpUntil(() => Get<List<Lesson>>(form, "lessons") != null, 15000);
                List<Lesson> lessons = Get<List<Lesson>>(form, "lessons");
                Assert.Equal(new[] { StringTable.czn(-1881680816) + 1, "Two", "Three" }, lessons.Select(l => l.Title));
                Assert.Equal("v1", lessons[0].VideoUrl);
                Assert.Equal(12, lessons[0].DurationSeconds);
                Assert.Equal("http://127.0.0.1:" + port + "/list/files/a.pdf", lessons[0].Attachments.Single().Url);
                Assert.Equal(StringTable.czn(-1881683704), lessons[0].Attachments.Single().Name);
                Assert.Equal("b", lessons[1].Attachments.Single().Name);
                Assert.Empty(lessons[2].Attachments);
                form.Close();
            }
        }
        finally
        {
            listener.Close();
        }
    }
}
