using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using LibVLCSharp.Shared;
using LibVLCSharp.WinForms;
using Timer = System.Windows.Forms.Timer;

/// <summary>
/// The rest of the second player screen: its constructor, controls and fields, its LibVLC player
/// (set up as MainForm's) and the methods its other file calls. Where MainForm has the same code
/// (LibVLC options, trace, identity check, time format, waiting for playback) it is called there.
/// </summary>
public sealed partial class VideoPlayerForm
{
    private readonly string filePath;

    private readonly string fileName;

    private LibVLC libVlc;

    private MediaPlayer mediaPlayer;

    private Media currentMedia;

    private StreamMediaInput streamInput;

    /// <summary>
    /// The decrypting stream that feeds the current media.
    /// </summary>
    private EncryptedFileStream decryptingStream;

    private VideoView videoView;

    private Panel topBar;

    private Label titleLabel;

    private Panel controlBar;

    private Panel contentPanel;

    /// <summary>
    /// Play/pause button of the control bar.
    /// </summary>
    private IconButton playButton;

    /// <summary>
    /// A second play/pause button that follows the first; this screen has none.
    /// </summary>
    private IconButton secondPlayButton;

    /// <summary>
    /// The volume button; the volume popup opens above it.
    /// </summary>
    private IconButton volumeButton;

    private FocuslessTrackBar progressSlider;

    private Label elapsedLabel;

    private Label durationLabel;

    private Label seekPreviewLabel;

    private Panel popupPanel;

    private TrackBar volumeBar;

    private OverlayPanel overlayPanel;

    private Timer progressTimer;

    private Timer volumePopupTimer;

    private Timer backgroundTimer;

    private Timer controlBarHideTimer;

    private Timer cursorPollTimer;

    private Timer remoteSessionTimer;

    /// <summary>
    /// The source of the current media, under which its resume position is kept.
    /// </summary>
    private string currentSourcePath;

    /// <summary>
    /// Media time (s) and wall time of the previous progress tick; watchedSeconds adds up the seconds
    /// watched, lastSaveTime is when the position was last saved.
    /// </summary>
    private double lastTickMediaSeconds = -1.0;

    private DateTime lastTickTime = DateTime.MinValue;

    private double watchedSeconds;

    private DateTime lastSeekTime = DateTime.MinValue;

    private DateTime lastSaveTime = DateTime.MinValue;

    private double? pendingSeekPosition;

    private volatile bool isStopped;

    /// <summary>
    /// Set while the user holds the seek slider.
    /// </summary>
    private bool isDraggingSlider;

    /// <summary>
    /// Set while the background (error) layer is up; play/pause is blocked then.
    /// </summary>
    private bool isInBackground;

    /// <summary>
    /// Set when the background layer paused playback, so it pauses once.
    /// </summary>
    private bool isPausedForBackground;

    /// <summary>
    /// Set while the user has paused playback.
    /// </summary>
    private bool isPausedByUser;

    /// <summary>
    /// Set while the window is in fullscreen.
    /// </summary>
    private bool isFullscreen;

    private float lastMouseX;

    private float lastMouseY;

    private Point lastCursorPosition;

    private Rectangle normalBounds;

    private FormWindowState previousWindowState;

    private int hideDelayMs = 2500;

    private MainForm.PlaybackTrace playbackTrace;

    private int playbackTraceCount;

    /// <summary>
    /// The player for one source file; the play button opens it when nothing is loaded.
    /// </summary>
    public VideoPlayerForm(string filePath, string fileName)
    {
        this.filePath = filePath;
        this.fileName = fileName;
        Text = fileName;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.Black;
        Size = new Size(960, 600);

        libVlc = MainForm.CreateLibVlc();
        mediaPlayer = new MediaPlayer(libVlc);
        videoView = new VideoView { MediaPlayer = mediaPlayer, BackColor = Color.Black };
        videoView.DoubleClick += (s, e) => ToggleFullscreen();
        Controls.Add(videoView);

        topBar = new Panel { Dock = DockStyle.Top, Height = 36, BackColor = Color.FromArgb(36, 36, 36) };
        titleLabel = new Label { Dock = DockStyle.Fill, Text = fileName, ForeColor = Color.White, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 0, 0) };
        var closeButton = new IconButton(IconButton.ButtonIcon.Close) { Dock = DockStyle.Right, Width = 36 };
        closeButton.Click += (s, e) => Close();
        topBar.Controls.Add(titleLabel);
        topBar.Controls.Add(closeButton);
        Controls.Add(topBar);

        // Docked children: the filling one first, so it is laid out last and takes what is left.
        controlBar = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = Color.FromArgb(30, 30, 30) };
        contentPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 22, 0, 0) };
        progressSlider = new FocuslessTrackBar { Dock = DockStyle.Fill, Minimum = 0, Maximum = 1000, TickStyle = TickStyle.None, BackColor = controlBar.BackColor };
        progressSlider.MouseDown += (s, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                isDraggingSlider = true;
                SetSliderFromClientX(e.X);
                ShowSeekPreview();
            }
        };
        progressSlider.MouseMove += (s, e) =>
        {
            if (isDraggingSlider)
            {
                SetSliderFromClientX(e.X);
                ShowSeekPreview();
            }
        };
        progressSlider.MouseUp += (s, e) =>
        {
            if (isDraggingSlider)
            {
                SetSliderFromClientX(e.X);
                isDraggingSlider = false;
                HideSeekPreview();
                SeekToSliderValue();
            }
        };
        elapsedLabel = new Label { Dock = DockStyle.Left, Width = 64, Text = StringTable.Get(-879823439), ForeColor = Color.Gainsboro, TextAlign = ContentAlignment.TopCenter };
        durationLabel = new Label { Dock = DockStyle.Right, Width = 64, Text = StringTable.Get(-879823439), ForeColor = Color.Gainsboro, TextAlign = ContentAlignment.TopCenter };
        contentPanel.Controls.Add(progressSlider);
        contentPanel.Controls.Add(elapsedLabel);
        contentPanel.Controls.Add(durationLabel);
        playButton = new IconButton(IconButton.ButtonIcon.Play) { Dock = DockStyle.Left, Width = 56 };
        playButton.Click += (s, e) => TogglePlayPause();
        volumeButton = new IconButton(IconButton.ButtonIcon.Volume) { Dock = DockStyle.Right, Width = 56 };
        volumeButton.Click += (s, e) => TogglePopupPanel();
        controlBar.Controls.Add(contentPanel);
        controlBar.Controls.Add(playButton);
        controlBar.Controls.Add(volumeButton);
        Controls.Add(controlBar);

        popupPanel = new Panel { Size = new Size(48, 160), BackColor = Color.FromArgb(40, 40, 40), Visible = false };
        volumeBar = new TrackBar { Orientation = Orientation.Vertical, Minimum = 0, Maximum = 100, Value = 100, TickStyle = TickStyle.None, Left = 9, Top = 12, Width = 30, Height = 130 };
        volumeBar.Scroll += (s, e) =>
        {
            try { mediaPlayer.Volume = volumeBar.Value; } catch { }
            volumeButton.SetIcon(volumeBar.Value == 0 ? IconButton.ButtonIcon.Muted : IconButton.ButtonIcon.Volume);
            volumePopupTimer.Stop();
            volumePopupTimer.Start();
        };
        popupPanel.Controls.Add(volumeBar);
        Controls.Add(popupPanel);

        overlayPanel = new OverlayPanel { Dock = DockStyle.Fill, Visible = false };
        Controls.Add(overlayPanel);

        progressTimer = new Timer { Interval = 200 };
        progressTimer.Tick += OnProgressTimerTick;
        volumePopupTimer = new Timer { Interval = 2500 };
        volumePopupTimer.Tick += (s, e) =>
        {
            volumePopupTimer.Stop();
            popupPanel.Visible = false;
        };
        remoteSessionTimer = new Timer { Interval = 2000 };
        remoteSessionTimer.Tick += (s, e) =>
        {
            if (IsRemoteSession())
            {
                EnterBackgroundMode(null);
            }
        };
        remoteSessionTimer.Start();
        ProcessGuard.AddLogListener(EnterBackgroundMode);

        // LibVLC raises these on its own threads.
        mediaPlayer.Playing += (s, e) => MainForm.PostToUi(this, () => UpdatePlayPauseButtons(true));
        mediaPlayer.EndReached += (s, e) => MainForm.PostToUi(this, () =>
        {
            // An ended player ignores Play; stopped, it plays its media again from the start.
            mediaPlayer?.Stop();
            isStopped = true;
            UpdatePlayPauseButtons(false);
        });
        mediaPlayer.EncounteredError += (s, e) =>
        {
            TracePlaybackFailure(StringTable.Get(-879826083));
            MainForm.PostToUi(this, () => UpdatePlayPauseButtons(false));
            EnterBackgroundMode(null);
        };

        Resize += (s, e) => OnResizeRefresh();
        Shown += (s, e) =>
        {
            TryApplyCaptureExclusion();
            RefreshLayout();
        };
        FormClosing += (s, e) =>
        {
            foreach (Timer timer in new[] { progressTimer, volumePopupTimer, backgroundTimer, controlBarHideTimer, cursorPollTimer, remoteSessionTimer })
            {
                timer?.Stop();
            }
            ProcessGuard.RemoveLogListener(EnterBackgroundMode);
        };
    }

    /// <summary>
    /// Media first, then the player, then LibVLC, as MainForm releases them.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            ReleaseMedia();
            mediaPlayer?.Dispose();
            mediaPlayer = null;
            libVlc?.Dispose();
            libVlc = null;
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Stops what plays before another media is loaded.
    /// </summary>
    private void PrepareForMediaChange()
    {
        try
        {
            progressTimer?.Stop();
            mediaPlayer?.Stop();
        }
        catch
        {
        }
        isStopped = true;
        UpdatePlayPauseButtons(false);
    }

    /// <summary>
    /// The control bar at rest: no progress, no times, the play icon.
    /// </summary>
    private void ShowIdleState()
    {
        try
        {
            progressTimer?.Stop();
            progressSlider.Value = 0;
            elapsedLabel.Text = StringTable.Get(-879823439);
            durationLabel.Text = StringTable.Get(-879823439);
            UpdatePlayPauseButtons(false);
        }
        catch
        {
        }
        HideSeekPreview();
    }

    private void TracePlayback(string kind, string path)
    {
        MainForm.BeginPlaybackTrace(ref playbackTrace, ref playbackTraceCount, kind, path);
    }

    private void TracePlaybackFailure(string reason)
    {
        MainForm.EndPlaybackTrace(ref playbackTrace, reason);
    }

    /// <summary>
    /// Seeks once the player plays a media of known length.
    /// </summary>
    private async Task SeekToAsync(double seconds)
    {
        if (await MainForm.WhenPlayingAsync(this, () => mediaPlayer))
        {
            SetPlaybackTime(seconds);
        }
    }

    /// <summary>
    /// Opens a lesson file behind the licence checks: a valid licence of the course its folder is
    /// named after, the course key and the public key beside the program; then plays it with the key.
    /// </summary>
    private Task OpenDeferredFileAsync(string path, string title)
    {
        CourseSession session = CourseTokenStore.FindLicenseBySlug(new DirectoryInfo(Path.GetDirectoryName(path) ?? string.Empty).Name);
        try
        {
            if (session == null || !session.IsSessionValid() || !session.HasCourseKey() || !TimeRecordHelper.BuildRecord().cxe())
            {
                ShowIdleState();
                return Task.CompletedTask;
            }
            byte[] key = session.GetCourseKey();
            StartStreamPlayback(path, key, title);
            CryptographicOperations.ZeroMemory(key);
        }
        finally
        {
            session?.ClearSession();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// The video takes the client area between the visible bars; in fullscreen all of it, the
    /// control bar showing over it.
    /// </summary>
    private void RefreshLayout()
    {
        if (videoView == null || videoView.IsDisposed)
        {
            return;
        }
        // The bars are docked to the edges; their heights are read rather than their places, which
        // the docking layout may not have updated yet.
        int top = topBar.Visible ? topBar.Height : 0;
        int bottom = ClientSize.Height - (controlBar.Visible && !isFullscreen ? controlBar.Height : 0);
        videoView.Bounds = new Rectangle(0, top, ClientSize.Width, Math.Max(0, bottom - top));
    }

    private void OnResizeRefresh()
    {
        RefreshLayout();
    }

    private void OnSizeChangedRefresh()
    {
        RefreshLayout();
    }

    /// <summary>
    /// Hides the fullscreen control bar after the mouse rested, unless the seek slider is held.
    /// </summary>
    private void OnControlBarHideTimerTick(object sender, EventArgs e)
    {
        if (!isFullscreen || isDraggingSlider)
        {
            return;
        }
        controlBar.Visible = false;
        controlBarHideTimer?.Stop();
    }

    /// <summary>
    /// In fullscreen, a moved cursor shows the control bar.
    /// </summary>
    private void PollCursorPosition(object sender, EventArgs e)
    {
        if (!isFullscreen || Cursor.Position == lastCursorPosition)
        {
            return;
        }
        lastCursorPosition = Cursor.Position;
        Point client = PointToClient(lastCursorPosition);
        ShowControlBar(client.X, client.Y);
    }

    /// <summary>
    /// Ends the background mode: play/pause works again and the layer goes.
    /// </summary>
    private void OnBackgroundTimerTick(string reason)
    {
        isInBackground = false;
        isPausedForBackground = false;
        try
        {
            overlayPanel?.ShowMessage(false, null);
        }
        catch
        {
        }
        backgroundTimer?.Stop();
    }

    /// <summary>
    /// Asks Windows to leave the window out of screen captures (black in captures where that is not
    /// supported); false where it cannot.
    /// </summary>
    private bool TryApplyCaptureExclusion()
    {
        if (IsDisposed || Disposing || !IsHandleCreated)
        {
            return false;
        }
        try
        {
            return MainForm.SetWindowDisplayAffinity(Handle, 17u)
                || (Marshal.GetLastWin32Error() == 87 && MainForm.SetWindowDisplayAffinity(Handle, 1u));
        }
        catch
        {
            return false;
        }
    }
}
