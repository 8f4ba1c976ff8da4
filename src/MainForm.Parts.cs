using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LibVLCSharp.Shared;
using Timer = System.Windows.Forms.Timer;

/// <summary>
/// The parts of the player that its other files wire and call: the playlist start, the event and
/// timer handlers, the watermark and the rest of the speed button.
/// </summary>
public sealed partial class MainForm
{
    /// <summary>
    /// Set once a lesson and its key were handed over, so the load on startup leaves it alone.
    /// </summary>
    private bool isKeyStored;

    /// <summary>
    /// One lesson of the playlist: its file and its title.
    /// </summary>
    public sealed class FileItem
    {
        private readonly string path;

        private readonly string title;

        public FileItem(string path)
            : this(path, null)
        {
        }

        public FileItem(string path, string title)
        {
            this.path = path;
            this.title = title;
        }

        public string GetPath()
        {
            return path;
        }

        public string GetTitle()
        {
            return title ?? Path.GetFileNameWithoutExtension(path);
        }
    }

    public MainForm(List<FileItem> playlist, int index)
        : this(playlist[index].GetPath(), playlist[index].GetTitle(), null, null)
    {
        playlistItems = playlist;
        playlistIndex = index;
        Disposed += (s, e) => StopTimers();
    }

    /// <summary>
    /// Hands a lesson file and its course key to playback; the key is copied by the stream, so the
    /// caller may clear its array afterwards.
    /// </summary>
    public Task StoreKeyAsync(string filePath, byte[] key, string channel)
    {
        isKeyStored = true;
        SetChannelCode(channel);
        LoadMediaFolder(filePath, key);
        string title = playlistItems != null && playlistIndex >= 0 && playlistIndex < playlistItems.Count
            ? playlistItems[playlistIndex].GetTitle()
            : sourceName;
        PlayStream(filePath, key, title);
        return Task.CompletedTask;
    }

    private Task LoadMediaAsync()
    {
        if (IsDisposed || isKeyStored || currentMedia != null || string.IsNullOrWhiteSpace(sourcePath))
        {
            return Task.CompletedTask;
        }
        if (Path.GetExtension(sourcePath).Equals(StringTable.Get(-1881678321), StringComparison.OrdinalIgnoreCase))
        {
            RunMainLoopAsync();
        }
        else
        {
            PlayFile(sourcePath, sourceName);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Opens the source lesson through the licence checks, then plays it with the course key that
    /// the checks leave in the subtitle text (hex).
    /// </summary>
    private async void RunMainLoopAsync()
    {
        try
        {
            if (!await OpenMediaFileAsync(sourcePath))
            {
                ResetPlaybackUi();
                return;
            }
            string hex = GetSubtitleText();
            byte[] key = new byte[hex.Length / 2];
            for (int i = 0; i < key.Length; i++)
            {
                key[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            PlayStream(sourcePath, key, sourceName);
            Array.Clear(key, 0, key.Length);
        }
        catch
        {
            ResetPlaybackUi();
        }
    }

    private void StopPlayback()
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
        SetPlayingState(false);
    }

    private void ResetPlaybackUi()
    {
        try
        {
            progressTimer?.Stop();
            seekSlider.Value = 0;
            elapsedLabel.Text = StringTable.Get(-1881716173);
            durationLabel.Text = StringTable.Get(-1881716173);
            SetPlayingState(false);
        }
        catch
        {
        }
        HideSeekTooltip();
        HideLoading();
    }

    /// <summary>
    /// Applies a saved position once the player plays.
    /// </summary>
    private Task ResumeAtAsync(double seconds)
    {
        var controller = new PlaybackController
        {
            Owner = this,
            Position = seconds
        };
        return Task.Run(controller.SeekWhenPlayingAsync);
    }

    /// <summary>
    /// Seeks its owner to Position as soon as the player plays a media of known length (at most
    /// five seconds of waiting).
    /// </summary>
    private sealed class PlaybackController
    {
        public MainForm Owner;

        public double Position;

        public async Task SeekWhenPlayingAsync()
        {
            if (await WhenPlayingAsync(Owner, () => Owner.mediaPlayer))
            {
                Owner.SeekTo(Position);
            }
        }
    }

    /// <summary>
    /// Waits (at most five seconds) until a player plays a media of known length; false when the
    /// form or its player went away first. VideoPlayerForm seeks through it too.
    /// </summary>
    internal static async Task<bool> WhenPlayingAsync(Control owner, Func<LibVLCSharp.Shared.MediaPlayer> player)
    {
        for (int i = 0; i < 100; i++)
        {
            LibVLCSharp.Shared.MediaPlayer current = player();
            if (current == null || owner.IsDisposed)
            {
                return false;
            }
            if (current.IsPlaying && current.Length > 0)
            {
                return true;
            }
            await Task.Delay(50).ConfigureAwait(false);
        }
        return false;
    }

    /// <summary>
    /// Runs when playback has started: the player takes the chosen volume and speed, and the layout
    /// is redone for the new video.
    /// </summary>
    private async void RunLoadAsync()
    {
        await Task.Yield();
        try
        {
            if (mediaPlayer != null)
            {
                mediaPlayer.Volume = volumeTrackBar.Value;
                mediaPlayer.SetRate((float)playbackSpeed);
            }
        }
        catch
        {
        }
        ReloadLayout();
    }

    private void ReloadLayout()
    {
        if (IsDisposed)
        {
            return;
        }
        LayoutControls(centerPanel, EventArgs.Empty);
        LayoutVideo();
    }

    /// <summary>
    /// Elapsed time on the left, total time on the right, the seek slider between them.
    /// </summary>
    private void LayoutControls(object sender, EventArgs e)
    {
        if (centerPanel == null || seekSlider == null || durationLabel == null)
        {
            return;
        }
        durationLabel.Location = new Point(Math.Max(0, centerPanel.ClientSize.Width - durationLabel.Width), elapsedLabel.Top);
        seekSlider.Left = elapsedLabel.Right + 10;
        seekSlider.Width = Math.Max(20, durationLabel.Left - 10 - seekSlider.Left);
    }

    /// <summary>
    /// Keeps the layers over the video (loading panel, watermark) on the video's bounds after a
    /// layout pass.
    /// </summary>
    private void LayoutVideoLayers()
    {
        LayoutLoadingPanel();
        if (contentPanelHost != null && !videoView.Bounds.Contains(contentPanelHost.Bounds))
        {
            MoveMarquee(this, EventArgs.Empty);
        }
    }

    // --- Watermark ---

    private void ShowMarquee()
    {
        if (contentPanelHost == null || contentPanelHost.IsDisposed)
        {
            contentPanelHost = new ContentPanelHost();
            Controls.Add(contentPanelHost);
        }
        contentPanelHost.Visible = true;
        contentPanelHost.BringToFront();
    }

    private void SetMarqueeText(string text)
    {
        marqueeText = text ?? string.Empty;
        if (contentPanelHost != null)
        {
            contentPanelHost.Text = marqueeText;
        }
        MoveMarquee(this, EventArgs.Empty);
    }

    /// <summary>
    /// The watermark text: the licence code's suffix and a few random characters, so every view
    /// carries its own mark; the suffix alone when no random text can be made.
    /// </summary>
    private void SetRandomMarqueeText()
    {
        string text = licenseSuffix;
        try
        {
            text = licenseSuffix + "-" + GenerateRandomToken(6);
        }
        catch
        {
        }
        SetMarqueeText(text);
    }

    /// <summary>
    /// Moves the watermark to a random place over the video.
    /// </summary>
    private void MoveMarquee(object sender, EventArgs e)
    {
        if (contentPanelHost == null || contentPanelHost.IsDisposed || videoView == null)
        {
            return;
        }
        Rectangle area = videoView.Bounds;
        int x = area.Left + jitterRandom.Next(Math.Max(1, area.Width - contentPanelHost.Width));
        int y = area.Top + jitterRandom.Next(Math.Max(1, area.Height - contentPanelHost.Height));
        contentPanelHost.Location = new Point(x, y);
        contentPanelHost.BringToFront();
    }

    private void MoveMarqueeWhenPlaying(object sender, EventArgs e)
    {
        if (IsHandleCreated && !IsDisposed)
        {
            try
            {
                BeginInvoke(new Action(() => MoveMarquee(this, EventArgs.Empty)));
            }
            catch
            {
            }
        }
    }

    // --- Form and timers ---

    private void OnFormLoad(object sender, EventArgs e)
    {
        ApplyDwmAttributes();
        CheckCaptureProtection();
        try
        {
            screenCaptureGuard ??= new KeyboardHook();
            screenCaptureGuard.Install();
        }
        catch
        {
        }
        try
        {
            MemoryScanner.Start();
        }
        catch
        {
        }
        InitializeView();
        if (IsImaxPending())
        {
            SetImaxPending(false);
            ToggleImaxMode();
        }
        ReloadLayout();
    }

    private void OnFormClosing(object sender, FormClosingEventArgs e)
    {
        StopTimers();
        ProcessGuard.RemoveLogListener(ShowPlaybackError);
        ReleaseResources();
    }

    private void StopTimers()
    {
        foreach (Timer timer in new[] { remoteSessionTimer, processCheckTimer, heartbeatTimer, progressTimer, clickTimer, volumeHideTimer, controlsHideTimer, cursorWatchTimer, marqueeTimer, errorResetTimer })
        {
            timer?.Stop();
        }
    }

    /// <summary>
    /// Every 2 s: a remote desktop session puts the player into its error state.
    /// </summary>
    private void OnRemoteSessionTick(object sender, EventArgs e)
    {
        if (IsRemoteSession())
        {
            ShowPlaybackError(null);
        }
    }

    /// <summary>
    /// Every 3 s: the program must still run from its own folder.
    /// </summary>
    private void OnResized(object sender, EventArgs e)
    {
        VerifyProcessIdentity();
    }

    /// <summary>
    /// Every 5 s: capture protection is renewed and the owner told of the player's state.
    /// </summary>
    private void OnHeartbeat(object sender, EventArgs e)
    {
        CheckCaptureProtection();
        stateChanged?.Invoke();
    }

    private void OnFormResize(object sender, EventArgs e)
    {
        LayoutVideo();
    }

    /// <summary>
    /// The volume popup closes by itself 2.5 s after it was opened or moved.
    /// </summary>
    private void OnVolumeHideTick(object sender, EventArgs e)
    {
        volumeHideTimer.Stop();
        volumePopup.Visible = false;
    }

    private void HideControls(object sender, EventArgs e)
    {
        if (!isImaxMode || isSeekDragging)
        {
            return;
        }
        controlsPanel.Visible = false;
        controlsHideTimer?.Stop();
    }

    private void OnDividerPaint(object sender, PaintEventArgs e)
    {
        using var pen = new Pen(Color.FromArgb(52, 52, 52));
        e.Graphics.DrawLine(pen, 0, 0, controlsPanel.Width, 0);
    }

    // --- Player events (raised on LibVLC's threads) ---

    private void OnPlayerPaused(object sender, EventArgs e)
    {
        PostToUi(this, () => SetPlayingState(false));
    }

    private void OnEndReached(object sender, EventArgs e)
    {
        PostToUi(this, () =>
        {
            // An ended player ignores Play; stopped, it plays its media again from the start.
            mediaPlayer?.Stop();
            isStopped = true;
            SetPlayingState(false);
            playbackEnded?.Invoke();
        });
    }

    private void OnPlayerError(object sender, EventArgs e)
    {
        EndPlaybackTrace(StringTable.Get(-1881713441));
        HideLoading();
        PostToUi(this, () => SetPlayingState(false));
        ShowPlaybackError(null);
    }

    /// <summary>
    /// Runs an action on the UI thread of a form whose window still exists (also VideoPlayerForm's).
    /// </summary>
    internal static void PostToUi(Control owner, Action action)
    {
        if (owner.IsHandleCreated && !owner.IsDisposed)
        {
            try
            {
                owner.BeginInvoke(action);
            }
            catch
            {
            }
        }
    }

    // --- Buttons ---

    private void OnPlayPauseClick(object sender, EventArgs e)
    {
        TogglePlayPause();
    }

    private void OnFullscreenPlayPauseClick(object sender, EventArgs e)
    {
        TogglePlayPause();
    }

    private void OnImaxClick(object sender, EventArgs e)
    {
        ToggleImaxMode();
    }

    private void OnFullscreenClick(object sender, EventArgs e)
    {
        if (isFullscreen)
        {
            ExitFullscreen();
        }
        else
        {
            EnterFullscreen();
        }
    }

    private void OnExitClick(object sender, EventArgs e)
    {
        Close();
    }

    private void OnSeekBackClick(object sender, EventArgs e)
    {
        SeekBy(-10);
    }

    private void OnSeekForwardClick(object sender, EventArgs e)
    {
        SeekBy(10);
    }

    private void MinimizeWindow(object sender, EventArgs e)
    {
        WindowState = FormWindowState.Minimized;
    }

    private void OnVolumeChanged(object sender, EventArgs e)
    {
        int volume = volumeTrackBar.Value;
        try
        {
            if (mediaPlayer != null)
            {
                mediaPlayer.Volume = volume;
            }
        }
        catch
        {
        }
        volumeButton.SetIcon(volume == 0 ? IconButton.ButtonIcon.Muted : IconButton.ButtonIcon.Volume);
        volumeHideTimer.Stop();
        volumeHideTimer.Start();
    }

    // --- Seek slider drag (isSeekDragging is set while the user holds the thumb) ---

    private void OnSeekSliderMouseDown(object sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
        {
            return;
        }
        isSeekDragging = true;
        SetSeekBarFromX(e.X);
        ShowSeekTooltip();
    }

    private void OnSeekSliderMouseMove(object sender, MouseEventArgs e)
    {
        if (!isSeekDragging)
        {
            return;
        }
        SetSeekBarFromX(e.X);
        ShowSeekTooltip();
    }

    private void OnSeekSliderMouseUp(object sender, MouseEventArgs e)
    {
        if (!isSeekDragging)
        {
            return;
        }
        SetSeekBarFromX(e.X);
        isSeekDragging = false;
        HideSeekTooltip();
        SyncSeekToPlayer();
    }

    // --- Mouse over the video and the bars ---

    /// <summary>
    /// A click on the video is counted; the single-click timer toggles play/pause when it stays one
    /// click.
    /// </summary>
    private void OnVideoMouseUp(object sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
        {
            return;
        }
        if (!clickTimer.Enabled)
        {
            clickCount = 0;
        }
        clickCount++;
        clickTimer.Stop();
        clickTimer.Start();
    }

    private void OnVideoDoubleClick(object sender, EventArgs e)
    {
        clickTimer.Stop();
        clickCount = 0;
        ToggleImaxMode();
    }

    private void OnVideoMouseMove(object sender, MouseEventArgs e)
    {
        Point point = PointToClient(videoView.PointToScreen(e.Location));
        ShowControlsAt(point.X, point.Y);
    }

    private void OnFormMouseMove(object sender, MouseEventArgs e)
    {
        ShowControlsAt(e.X, e.Y);
    }

    private void OnControlsMouseMove(object sender, MouseEventArgs e)
    {
        ShowControls();
    }

    /// <summary>
    /// Moves the window with the mouse until the button is released (where user32 cannot do it).
    /// </summary>
    private void FollowMouseUntilUp(Control control)
    {
        if (control == null)
        {
            return;
        }
        Point start = Cursor.Position;
        Point origin = Location;
        MouseEventHandler move = null;
        MouseEventHandler up = null;
        move = (s, e) => Location = new Point(origin.X + Cursor.Position.X - start.X, origin.Y + Cursor.Position.Y - start.Y);
        up = (s, e) =>
        {
            control.MouseMove -= move;
            control.MouseUp -= up;
        };
        control.MouseMove += move;
        control.MouseUp += up;
    }

    /// <summary>
    /// The speed button: builds its menu of speeds; the chosen one is checked and handed to the
    /// speed handlers.
    /// </summary>
    private sealed partial class RoundedMenuButton
    {
        private static readonly double[] speeds = { 0.5, 0.75, 1.0, 1.25, 1.5, 2.0 };

        private readonly ContextMenuStrip contextMenu;

        private Action<double> speedChangedHandlers;

        private bool isHovered;

        private double speed = 1.0;

        public RoundedMenuButton()
        {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            ForeColor = Color.White;
            Size = new Size(64, 32);
            Margin = new Padding(4, 4, 4, 0);
            TabStop = false;
            Cursor = Cursors.Hand;
            contextMenu = new ContextMenuStrip
            {
                Renderer = new DarkToolStripRenderer(),
                ShowImageMargin = false,
                ShowCheckMargin = true,
                ForeColor = Color.White
            };
            foreach (double value in speeds)
            {
                var item = new ToolStripMenuItem(FormatSpeed(value))
                {
                    Tag = value,
                    Checked = value == speed,
                    ForeColor = Color.White
                };
                var handler = new MenuItemClickHandler
                {
                    menuItem = item,
                    owner = this
                };
                item.Click += handler.OnMenuItemSelected;
                contextMenu.Items.Add(item);
            }
            Text = FormatSpeed(speed);
            Click += ShowDropdownMenu;
            SizeChanged += OnSizeChanged;
            MouseEnter += OnHoverStarted;
            MouseLeave += (s, e) =>
            {
                isHovered = false;
                Invalidate();
            };
            UpdateRegion();
        }

        private static string FormatSpeed(double value)
        {
            return value.ToString(StringTable.czn(-1881674283)) + StringTable.czn(-1881714848);
        }

        public double GetSpeed()
        {
            return speed;
        }

        public void SetSpeed(double value)
        {
            speed = value;
        }

        public void AddSpeedChangedHandler(Action<double> handler)
        {
            var current = speedChangedHandlers;
            Action<double> previous;
            do
            {
                previous = current;
                var updated = (Action<double>)Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange(ref speedChangedHandlers, updated, previous);
            } while (!ReferenceEquals(current, previous));
        }
    }
}
