using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using LibVLCSharp.Shared;
using PririRel.Properties;

/// <summary>
/// The player window, started as LessonForm starts it: behind the licence checks, with a playlist
/// of two lesson files (ffmpeg test videos encrypted by the lesson-file writer) in a folder named
/// by the course slug, and the course key handed over by StoreKeyAsync.
/// </summary>
public class MainFormTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "player-" + Guid.NewGuid().ToString("N"));

    private readonly string previousRoot = Settings.Default.StoreRoot;

    private readonly byte[] key = new byte[32];

    private readonly List<MainForm.FileItem> playlist;

    public MainFormTests()
    {
        Settings.Default.StoreRoot = root;
        using (var random = RandomNumberGenerator.Create())
        {
            random.GetBytes(key);
        }
        string folder = Path.Combine(root, "course-slug");
        playlist = new List<MainForm.FileItem>
        {
            new MainForm.FileItem(MakeLesson(folder, "01", 3, key), "one"),
            new MainForm.FileItem(MakeLesson(folder, "02", 1, key), "two")
        };
    }

    private readonly List<MainForm> forms = new List<MainForm>();

    public void Dispose()
    {
        foreach (MainForm form in forms)
        {
            if (!form.IsDisposed)
            {
                form.Close();
                form.Dispose();
            }
        }
        Settings.Default.StoreRoot = previousRoot;
        Directory.Delete(root, true);
    }

    internal static string MakeLesson(string folder, string name, int seconds, byte[] key)
    {
        Directory.CreateDirectory(folder);
        string plain = Path.Combine(folder, name + ".src.mp4");
        var start = new ProcessStartInfo("ffmpeg", $"-v error -y -f lavfi -i testsrc=size=160x96:rate=10 -t {seconds} -pix_fmt yuv420p \"{plain}\"") { UseShellExecute = false };
        Process.Start(start).WaitForExit();
        string lesson = Path.Combine(folder, name + ".mp4");
        LessonFileWriter.Encrypt(plain, lesson, key);
        File.Delete(plain);
        return lesson;
    }

    private MainForm Open(byte[] lessonKey = null)
    {
        var form = new MainForm(playlist, 0);
        forms.Add(form);
        form.SetChannelCode("ab-12 cd");
        form.SetImaxPending(true);
        form.Show();
        form.StoreKeyAsync(playlist[0].GetPath(), lessonKey ?? (byte[])key.Clone(), "ab-12 cd").GetAwaiter().GetResult();
        return form;
    }

    internal static bool PumpUntil(Func<bool> condition, int timeoutMs = 8000)
    {
        var watch = Stopwatch.StartNew();
        while (watch.ElapsedMilliseconds < timeoutMs)
        {
            Application.DoEvents();
            if (condition())
            {
                return true;
            }
            System.Threading.Thread.Sleep(20);
        }
        return false;
    }

    internal static T Get<T>(object owner, string name)
    {
        return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
    }

    private static MediaPlayer Player(MainForm form) => Get<MediaPlayer>(form, "mediaPlayer");

    internal static void Click(Control control)
    {
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });
    }

    private static void Press(MainForm form, Keys key)
    {
        var message = new Message();
        object[] args = { message, key };
        typeof(MainForm).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
    }

    private static void DragSeekBar(MainForm form, double ratio)
    {
        var bar = Get<TrackBar>(form, "seekSlider");
        int x = 8 + (int)(ratio * (bar.ClientSize.Width - 16));
        var args = new MouseEventArgs(MouseButtons.Left, 1, x, 5, 0);
        foreach (string handler in new[] { "OnSeekSliderMouseDown", "OnSeekSliderMouseMove", "OnSeekSliderMouseUp" })
        {
            typeof(MainForm).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { bar, args });
        }
    }

    private static IconButton.ButtonIcon PlayIcon(MainForm form) => Get<IconButton>(form, "playPauseButton").GetIcon();

    [Fact]
    public void StoreKeyAsync_PlaysTheFirstLessonInItsWindowWithTheWatermark()
    {
        MainForm form = Open();
        MediaPlayer player = Player(form);

        Assert.True(PumpUntil(() => player.IsPlaying && player.Time > 0));
        Assert.True(PumpUntil(() => PlayIcon(form) == IconButton.ButtonIcon.Pause));
        Assert.InRange(player.Length, 2800L, 3200L);
        Assert.True(Get<bool>(form, "isImaxMode"));
        Assert.True(form.TopMost);
        var watermark = Get<Control>(form, "contentPanelHost");
        Assert.True(watermark.Visible);
        Assert.Contains("12CD", watermark.Text);
        Assert.True(Get<Control>(form, "videoView").Bounds.Contains(watermark.Bounds));
    }

    [Fact]
    public void PlayPause_ByButtonSpaceAndClickOnTheVideo()
    {
        MainForm form = Open();
        MediaPlayer player = Player(form);
        Assert.True(PumpUntil(() => player.IsPlaying));

        Click(Get<Control>(form, "playPauseButton"));
        Assert.True(PumpUntil(() => player.State == VLCState.Paused && PlayIcon(form) == IconButton.ButtonIcon.Play));
        Press(form, Keys.Space);
        Assert.True(PumpUntil(() => player.IsPlaying && PlayIcon(form) == IconButton.ButtonIcon.Pause));

        var video = Get<Control>(form, "videoView");
        typeof(MainForm).GetMethod("OnVideoMouseUp", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(form, new object[] { video, new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0) });
        Assert.True(PumpUntil(() => player.State == VLCState.Paused));
    }

    [Fact]
    public void SeekBarDrag_SeeksAndTheEndStopsSoPlayStartsOver()
    {
        // LibVLC's time on a lesson of a few seconds read from memory hardly moves, so this test
        // plays a longer one.
        playlist.Insert(0, new MainForm.FileItem(MakeLesson(Path.Combine(root, "course-slug"), "00", 20, key), "long"));
        MainForm form = Open();
        MediaPlayer player = Player(form);
        Assert.True(PumpUntil(() => player.IsPlaying && player.Length > 0, 15000));

        DragSeekBar(form, 0.5);
        Assert.True(PumpUntil(() => player.Time >= 9000, 15000));
        Press(form, Keys.Left);
        Assert.True(PumpUntil(() => player.Time < 2000, 15000));

        Press(form, Keys.Right);
        Assert.True(PumpUntil(() => player.Time >= 9000, 15000));
        Press(form, Keys.Right);
        Assert.True(PumpUntil(() => !player.IsPlaying && PlayIcon(form) == IconButton.ButtonIcon.Play, 15000));
        Click(Get<Control>(form, "playPauseButton"));
        Assert.True(PumpUntil(() => player.IsPlaying && player.Time > 0 && player.Time < 2000, 15000));
        long restartedAt = player.Time;
        Assert.True(PumpUntil(() => player.Time >= restartedAt + 1000, 15000));
        Assert.Equal(IconButton.ButtonIcon.Pause, PlayIcon(form));
    }

    [Fact]
    public void Volume_PopupSliderAndUpDownKeys()
    {
        MainForm form = Open();
        MediaPlayer player = Player(form);
        Assert.True(PumpUntil(() => player.IsPlaying));
        var popup = Get<Control>(form, "volumePopup");
        var slider = Get<TrackBar>(form, "volumeTrackBar");

        var icon = Get<IconButton>(form, "volumeButton");

        Click(icon);
        Assert.True(popup.Visible);
        slider.Value = 0;
        typeof(MainForm).GetMethod("OnVolumeChanged", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { slider, EventArgs.Empty });
        Assert.Equal(IconButton.ButtonIcon.Muted, icon.GetIcon());
        Assert.True(PumpUntil(() => !popup.Visible, 4000));

        // The test video has no sound, so LibVLC reports no volume (-1) and the keys move from there.
        Press(form, Keys.Up);
        Assert.True(slider.Value > 0);
        Assert.Equal(IconButton.ButtonIcon.Volume, icon.GetIcon());
        Press(form, Keys.Down);
        Assert.Equal(0, slider.Value);
    }

    [Fact]
    public void SpeedMenu_SetsThePlayersRate()
    {
        MainForm form = Open();
        MediaPlayer player = Player(form);
        Assert.True(PumpUntil(() => player.IsPlaying));
        var button = Get<Button>(form, "speedButton");
        var menu = Get<ContextMenuStrip>(button, "contextMenu");

        ToolStripItem item = null;
        foreach (ToolStripItem candidate in menu.Items)
        {
            if ((double)candidate.Tag == 1.5)
            {
                item = candidate;
            }
        }
        item.PerformClick();
        Assert.Equal(1.5f, player.Rate, 2);
        Assert.True(((ToolStripMenuItem)item).Checked);
    }

    [Fact]
    public void WindowModes_FullWindowAndMiniAndBack()
    {
        MainForm form = Open();
        Assert.True(PumpUntil(() => Get<bool>(form, "isImaxMode")));
        Press(form, Keys.Escape);
        Assert.False(Get<bool>(form, "isImaxMode"));
        Assert.False(form.TopMost);
        Click(Get<Control>(form, "imaxButton"));
        Assert.True(Get<bool>(form, "isImaxMode"));
        Press(form, Keys.F);
        Assert.False(Get<bool>(form, "isImaxMode"));

        var bounds = form.Bounds;
        Click(Get<Control>(form, "fullscreenButton"));
        Assert.True(form.TopMost);
        Assert.Equal(480, form.ClientSize.Width);
        Assert.True(Get<Control>(form, "fullscreenExitButton").Visible);
        Click(Get<Control>(form, "fullscreenExitButton"));
        Assert.False(form.TopMost);
        Assert.Equal(bounds, form.Bounds);
        Assert.Equal(0, Get<Control>(form, "titleBarPanel").Top);
    }

    [Fact]
    public void BorderlessWindow_MovesByItsTitleAndCloses()
    {
        MainForm form = Open();
        Assert.True(PumpUntil(() => Get<bool>(form, "isImaxMode")));
        Press(form, Keys.Escape);
        var title = Get<Control>(form, "titleBarLabel");
        var start = form.Location;
        var handlers = typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance);
        handlers.Invoke(title, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) });
        Cursor.Position = new System.Drawing.Point(Cursor.Position.X + 30, Cursor.Position.Y + 20);
        typeof(Control).GetMethod("OnMouseMove", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(title, new object[] { new MouseEventArgs(MouseButtons.Left, 0, 35, 25, 0) });
        typeof(Control).GetMethod("OnMouseUp", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(title, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 35, 25, 0) });
        Assert.Equal(new System.Drawing.Point(start.X + 30, start.Y + 20), form.Location);

        Click(Get<Control>(form, "closeButton"));
        Assert.True(PumpUntil(() => form.IsDisposed));
    }

    [Fact]
    public void Reopening_ResumesAtTheSavedPosition()
    {
        using (MainForm form = Open())
        {
            MediaPlayer player = Player(form);
            Assert.True(PumpUntil(() => player.IsPlaying && player.Length > 0));
            DragSeekBar(form, 0.7);
            Assert.True(PumpUntil(() => UsageHistory.GetSavedValue(playlist[0].GetPath()) >= 1.9));
            form.Close();
        }
        using (MainForm form = Open())
        {
            MediaPlayer player = Player(form);
            Assert.True(PumpUntil(() => player.IsPlaying && player.Time >= 1900));
        }
    }

    [Fact]
    public void WrongKey_ShowsThePlayersErrorLayer()
    {
        byte[] wrong = new byte[32];
        MainForm form = Open(wrong);
        var overlay = Get<Control>(form, "overlayPanel");
        Assert.True(PumpUntil(() => overlay.Visible));
        Assert.False(Player(form).IsPlaying);
    }
}
