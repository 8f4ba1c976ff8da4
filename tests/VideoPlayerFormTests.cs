using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using LibVLCSharp.Shared;
using PririRel.Properties;

/// <summary>
/// The second player screen, created directly (nothing in the program opens it), playing a lesson
/// file of the lesson-file writer with its key.
/// </summary>
public class VideoPlayerFormTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "player2-" + Guid.NewGuid().ToString("N"));

    private readonly string previousRoot = Settings.Default.StoreRoot;

    public VideoPlayerFormTests()
    {
        Settings.Default.StoreRoot = root;
    }

    public void Dispose()
    {
        Settings.Default.StoreRoot = previousRoot;
        Directory.Delete(root, true);
    }

    private static void Raise(Control control, string handler, EventArgs args)
    {
        typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { args });
    }

    [Fact]
    public void PlaysALessonWithItsKey_PlayPauseSeekReplayAfterTheEndVolumeAndClose()
    {
        byte[] key = new byte[32];
        using (var random = RandomNumberGenerator.Create())
        {
            random.GetBytes(key);
        }
        // LibVLC's time on a lesson of a few seconds read from memory hardly moves after a restart,
        // so this test plays a longer one.
        string lesson = MainFormTests.MakeLesson(Path.Combine(root, "course-slug"), "01", 20, key);

        var form = new VideoPlayerForm(lesson, "one");
        try
        {
            form.Show();
            object started = typeof(VideoPlayerForm).GetMethod("StartStreamPlayback", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new object[] { lesson, key, "one" });
            Assert.True((bool)started);
            MediaPlayer player = MainFormTests.Get<MediaPlayer>(form, "mediaPlayer");
            var playButton = MainFormTests.Get<IconButton>(form, "playButton");
            Assert.True(MainFormTests.PumpUntil(() => player.IsPlaying && player.Length > 0 && playButton.GetIcon() == IconButton.ButtonIcon.Pause));
            Assert.InRange(player.Length, 19500L, 20500L);

            Raise(playButton, "OnClick", EventArgs.Empty);
            Assert.True(MainFormTests.PumpUntil(() => player.State == VLCState.Paused && playButton.GetIcon() == IconButton.ButtonIcon.Play));
            Raise(playButton, "OnClick", EventArgs.Empty);
            Assert.True(MainFormTests.PumpUntil(() => player.IsPlaying && playButton.GetIcon() == IconButton.ButtonIcon.Pause));

            var slider = MainFormTests.Get<TrackBar>(form, "progressSlider");
            int x = 8 + (int)(0.8 * (slider.ClientSize.Width - 16));
            Raise(slider, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x, 5, 0));
            Raise(slider, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, x, 5, 0));
            Assert.True(MainFormTests.PumpUntil(() => player.Time >= 14500));
            Assert.True(MainFormTests.PumpUntil(() => !player.IsPlaying && playButton.GetIcon() == IconButton.ButtonIcon.Play, 15000));
            Raise(playButton, "OnClick", EventArgs.Empty);
            Assert.True(MainFormTests.PumpUntil(() => player.IsPlaying && player.Time > 0 && player.Time < 3000, 15000));
            long restartedAt = player.Time;
            Assert.True(MainFormTests.PumpUntil(() => player.Time >= restartedAt + 1000, 15000));
            Assert.Equal(IconButton.ButtonIcon.Pause, playButton.GetIcon());

            var volumeButton = MainFormTests.Get<IconButton>(form, "volumeButton");
            var popup = MainFormTests.Get<Control>(form, "popupPanel");
            var volume = MainFormTests.Get<TrackBar>(form, "volumeBar");
            Raise(volumeButton, "OnClick", EventArgs.Empty);
            Assert.True(popup.Visible);
            volume.Value = 0;
            typeof(TrackBar).GetMethod("OnScroll", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(volume, new object[] { EventArgs.Empty });
            Assert.Equal(IconButton.ButtonIcon.Muted, volumeButton.GetIcon());
            Assert.True(MainFormTests.PumpUntil(() => !popup.Visible, 4000));

            IconButton close = MainFormTests.Get<Control>(form, "topBar").Controls.OfType<IconButton>().Single();
            Raise(close, "OnClick", EventArgs.Empty);
            Assert.True(MainFormTests.PumpUntil(() => form.IsDisposed));
            Assert.Null(MainFormTests.Get<MediaPlayer>(form, "mediaPlayer"));
        }
        finally
        {
            form.Dispose();
        }
    }
}
