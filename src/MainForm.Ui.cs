/*
 * Builds the borderless player window and the playback plumbing behind it. InitializeUi creates
 * the custom title bar, the LibVLC player and its video surface, the loading overlay, the control
 * strips, the volume popup and the timers. Player events are raised by LibVLC, so UI updates from
 * them are posted to the UI thread with BeginInvoke. ShowLoading and HideLoading switch the
 * loading overlay and the play/pause buttons, and the Playing event is what hides the overlay.
 * Playback traces are kept in one slot that is opened and closed atomically, and each trace is
 * logged once. On dispose, media and streams are released first, then the player, then LibVLC.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using LibVLCSharp.Shared;
using LibVLCSharp.WinForms;

public sealed partial class MainForm : Form
{
    // --- UI ---
    private void InitializeUi()
    {
        //
        // UI
        //
        base.AutoScaleMode = AutoScaleMode.Dpi;
        // With Dpi scaling and a 96-DPI base, sizes set here grow with the screen DPI. For
        // example, at 144 DPI the 1130x750 window becomes 1695x1125.
        base.AutoScaleDimensions = new System.Drawing.SizeF(96f, 96f);
        Text = sourceName;
        // With no border there is no system caption, so titleBarPanel and its buttons take over
        // dragging, minimizing and closing.
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.Black;
        Size = new System.Drawing.Size(1130, 750);
        DoubleBuffered = true;
        // Painting happens off-screen and the background is not erased separately, which keeps
        // resizes and overlay changes from flickering.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, value: true);
        // KeyPreview lets HandleKeyDown see keys before the focused child control does, so
        // shortcuts work wherever focus is.
        KeyPreview = true;
        base.KeyDown += new KeyEventHandler(HandleKeyDown);
        Resize += new EventHandler(OnFormResize);

        // Top bar
        titleBarPanel = new Panel
        {
            Height = 40,
            Dock = DockStyle.Top,
            BackColor = Color.FromArgb(36, 36, 36)
        };
        // The panel and its label both subscribe to OnTitleMouseDown. The label fills the panel
        // and receives its own mouse events, so without its handler almost no click would start a
        // drag.
        titleBarPanel.MouseDown += OnTitleMouseDown;
        base.Controls.Add(titleBarPanel);

        // Title label (simple & cheap)
        titleBarLabel = new Label
        {
            Text = sourceName,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(10, 0, 0, 0),
            ForeColor = Color.White,
            Font = new System.Drawing.Font(StringTable.Get(-1881673614), 9.5f),
            BackColor = Color.Transparent
        };
        titleBarLabel.MouseDown += OnTitleMouseDown;
        titleBarPanel.Controls.Add(titleBarLabel);

        // Minimize button
        minimizeButton = new IconButton(IconButton.ButtonIcon.Minimize)
        {
            Width = 36,
            Height = 30,
            Margin = new Padding(0)
        };
        minimizeButton.Dock = DockStyle.Right;
        minimizeButton.Click += MinimizeWindow;
        titleBarPanel.Controls.Add(minimizeButton);

        // Close button
        closeButton = new IconButton(IconButton.ButtonIcon.Close)
        {
            Width = 36,
            Height = 30,
            Margin = new Padding(0)
        };
        closeButton.Dock = DockStyle.Right;
        closeButton.Click += delegate
        {
            // While isFullscreen is set, this button leaves fullscreen instead of closing the form.
            if (isFullscreen)
            {
                ExitFullscreen();
            }
            else
            {
                Close();
            }
        };
        titleBarPanel.Controls.Add(closeButton);

        // ========== VLC (LibVLCSharp) setup ==========
        libVlc = CreateLibVlc();

        // The player is built on the shared libVlc instance and must be disposed before it.
        // Dispose keeps that order.
        mediaPlayer = new MediaPlayer(libVlc);
        {
            VideoView view = new VideoView { MediaPlayer = mediaPlayer };
            // With no docking or anchoring, the view does not follow form resizes by itself.
            // Resize goes to OnFormResize, and the view is laid out by code such as LayoutVideo
            // below.
            view.Dock = DockStyle.None;
            view.Anchor = AnchorStyles.None;
            view.BackColor = Color.Black;

            this.videoView = view;
        }

        // The single-click action waits one system double-click interval. If a double click
        // arrives first it can reset clickCount, and then play/pause is not toggled.
        clickTimer = new System.Windows.Forms.Timer();
        clickTimer.Interval = SystemInformation.DoubleClickTime;
        clickTimer.Tick += (_, __) =>
        {
            // Stopping first makes each tick one-shot, so the single-click action runs at most
            // once per start of the timer.
            clickTimer.Stop();
            // Play/pause toggles only when exactly one click was counted, and never while
            // isFullscreen is set.
            if (clickCount == 1)
            {
                clickCount = 0;
                if (!isFullscreen)
                    TogglePlayPause();
            }
        };

        Controls.Add(videoView);
        // The view is added after the top bar and then brought in front of it, so later overlays
        // must also be brought to the front to stay visible above it.
        videoView.BringToFront();
        //
        //  Loading overlay
        //
        loadingPanel = new Panel
        {
            BackColor = Color.FromArgb(12, 12, 12),
            Visible = false,
            UseWaitCursor = true,
            TabStop = false
        };
        // The label and the marquee bar sit inside loadingPanel. LayoutLoadingPanel centres them
        // whenever the panel is laid out.
        loadingLabel = new Label
        {
            Text = StringTable.Get(-1881716037),
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new System.Drawing.Font(StringTable.Get(-1881673614), 11f),
            RightToLeft = RightToLeft.Yes
        };
        bufferProgressBar = new ProgressBar
        {
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 25,
            TabStop = false
        };
        loadingPanel.Controls.Add(loadingLabel);
        loadingPanel.Controls.Add(bufferProgressBar);
        base.Controls.Add(loadingPanel);
        // The overlay is created hidden and goes above the video view. ShowLoading makes it
        // visible.
        loadingPanel.BringToFront();

        videoView.MouseMove += OnVideoMouseMove;
        base.MouseMove += OnFormMouseMove;
        videoView.MouseUp += OnVideoMouseUp;
        videoView.DoubleClick += OnVideoDoubleClick;

        //
        // LibVLC player events
        //
        mediaPlayer.Playing += (_, __) =>
        {
            // The trace is closed with the same reason key that EndPlaybackTrace treats as
            // success, so this end is logged at info level.
            EndPlaybackTrace(StringTable.Get(-1881713479));
            // The event arrives on a LibVLC thread, so the handle and disposal are checked before
            // any work is posted to the UI thread.
            if (IsHandleCreated && !IsDisposed)
            {
                try
                {
                    // The posted steps run in order: playing state first, then overlay removal,
                    // which re-enables the buttons, then RunLoadAsync.
                    base.BeginInvoke(new Action(() =>
                    {
                        SetPlayingState(true);
                        HideLoading();
                        RunLoadAsync();
                    }));
                }
                catch
                {
                }
            }
        };
        mediaPlayer.Paused += new EventHandler<EventArgs>(OnPlayerPaused);

        mediaPlayer.Stopped += (_, __) =>
        {
            // Any other reason, including this stop, is logged by EndPlaybackTrace as a warning.
            // If Playing already closed the trace, this call does nothing.
            EndPlaybackTrace(StringTable.Get(-1881714583));
            if (IsHandleCreated && !IsDisposed)
            {
                try
                {
                    base.BeginInvoke(new Action(() =>
                    {
                        SetPlayingState(false);
                    }));
                }
                catch
                {
                }
            }
        };
        mediaPlayer.EndReached += OnEndReached;

        mediaPlayer.EncounteredError += OnPlayerError;

        //
        //  UI
        //

        // Info strip (top of controls)
        headerPanel = new Panel
        {
            Height = 28,
            Dock = DockStyle.Top,
            BackColor = Color.FromArgb(20, 20, 20),
            Visible = false,
            Cursor = Cursors.SizeAll // drag window by title strip too
        };
        // Both the header strip and its filling label forward MouseDown, for the same reason as
        // the title bar, so the strip can drag the window.
        headerPanel.MouseDown += OnTitleMouseDown;
        headerLabel = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(8, 0, 0, 0),
            ForeColor = Color.Gainsboro,
            Font = new System.Drawing.Font(StringTable.Get(-1881673614), 8.5f),
            Text = sourceName,
            BackColor = Color.Transparent
        };
        headerLabel.MouseDown += OnTitleMouseDown;
        headerPanel.Controls.Add(headerLabel);
        base.Controls.Add(headerPanel);
        headerPanel.BringToFront();
        // Bottom strip
        bottomStripPanel = new Panel
        {
            Height = 26,
            Dock = DockStyle.Bottom,
            BackColor = Color.FromArgb(32, 32, 32),
            Visible = false,
            Cursor = Cursors.SizeAll
        };
        bottomStripPanel.MouseDown += OnTitleMouseDown;
        Controls.Add(bottomStripPanel);

        settingsButton = new IconButton(IconButton.ButtonIcon.Settings)
        {
            Width = 26,
            Height = 26,
            Margin = new Padding(0)
        };
        settingsButton.SetTransparentBackground(false);

        settingsButton.Visible = false;
        settingsButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
         
        settingsButton.Click += OnExitFullscreenClick;

        bottomStripPanel.Controls.Add(settingsButton);
        // The position is computed once, 8 px from the strip's right edge and centred vertically.
        // The Top|Right anchor then keeps that right-hand gap as the strip resizes.
        settingsButton.Location = new System.Drawing.Point(bottomStripPanel.ClientSize.Width - settingsButton.Width - 8, (bottomStripPanel.Height - settingsButton.Height) / 2);
        settingsButton.BringToFront();
        // Controls strip
        controlsPanel = new Panel
        {
            Height = 68,
            Dock = DockStyle.Bottom,
            BackColor = Color.FromArgb(30, 30, 30)
        };
        // Mouse moves over the controls strip go to OnControlsMouseMove, and OnDividerPaint draws
        // on the strip itself.
        controlsPanel.MouseMove += OnControlsMouseMove;
        controlsPanel.Paint += OnDividerPaint;
        Controls.Add(controlsPanel);
        // Root layout: 3 columns
        buttonLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            BackColor = Color.Transparent,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        // Only the middle column stretches: both side columns size to their button flows, and the
        // middle one takes all remaining width for the seek row.
        buttonLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));          // lewa kolumna
        buttonLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));     // środkowa kolumna
        buttonLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));          // prawa kolumna
        controlsPanel.Controls.Add(buttonLayout);

        // helper do pogrupowania guzików
        leftButtonFlow = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = new Padding(10, 12, 10, 8),
            BackColor = Color.Transparent,
            Margin = new Padding(0)
        };
        buttonLayout.Controls.Add(leftButtonFlow, 0, 0);

        centerPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(0, 10, 0, 8),
            BackColor = controlsPanel.BackColor,
            Margin = new Padding(0)
        };
        buttonLayout.Controls.Add(centerPanel, 1, 0);



        // Right: buttons
        rightButtonFlow = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = new Padding(10, 12, 10, 8),
            BackColor = Color.Transparent,
            Margin = new Padding(0)
        };
        buttonLayout.Controls.Add(rightButtonFlow, 2, 0);
        // Tooltips
        tooltip = new System.Windows.Forms.ToolTip();
        
        

        // Build buttons & row widgets
        playPauseButton = new IconButton(IconButton.ButtonIcon.Play);
        tooltip.SetToolTip(playPauseButton, StringTable.Get(-1881716004));
        playPauseButton.Click += OnPlayPauseClick;
        leftButtonFlow.Controls.Add(playPauseButton);

        Label rtime = new Label
        {
            Text = StringTable.Get(-1881692366),
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter, // tekst wyśrodkowany
            Font = new System.Drawing.Font(StringTable.Get(-1881673614), 12f, FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            Width = 104,
            Height = 40,
            Margin = new Padding(0, 0, 0, 0)
        };
        leftButtonFlow.Controls.Add(rtime);


        elapsedLabel = new Label
        {
            Text = StringTable.Get(-1881716173),
            ForeColor = Color.Gainsboro,
            AutoSize = true,
            Font = new System.Drawing.Font(StringTable.Get(-1881735109), 10f),
            BackColor = Color.Transparent
        };
        // The elapsed label is placed first because the slider's X position is taken from its
        // right edge. A change in the label's font or text after this point does not move the
        // slider.
        elapsedLabel.Location = new System.Drawing.Point(0, 25);
        centerPanel.Controls.Add(elapsedLabel);

        // Seek slider
        seekSlider = new FocuslessTrackBar
        {
            Minimum = 0,
            Maximum = 1000,
            TickStyle = TickStyle.None,
            Height = 30,
            BackColor = controlsPanel.BackColor,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            TabStop = false
        };
        seekSlider.Location = new System.Drawing.Point(elapsedLabel.Right + 10, 24);
        centerPanel.Controls.Add(seekSlider);
        seekSlider.MouseDown += OnSeekSliderMouseDown;
        seekSlider.MouseMove += OnSeekSliderMouseMove;
        seekSlider.MouseUp += OnSeekSliderMouseUp;

        durationLabel = new Label
        {
            Text = StringTable.Get(-1881716173),
            ForeColor = Color.Gainsboro,
            AutoSize = true,
            Font = new System.Drawing.Font(StringTable.Get(-1881735109), 10f),
            BackColor = Color.Transparent,
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        centerPanel.Controls.Add(durationLabel);

        // LayoutControls re-runs on each resize of the centre panel, which is where the slider and
        // duration label get their final positions.
        centerPanel.Resize += LayoutControls;
        
        // Buttons
        IconButton seekBackButton = new IconButton(IconButton.ButtonIcon.Rewind);
        tooltip.SetToolTip(seekBackButton, StringTable.Get(-1881716177));
        seekBackButton.Click += OnSeekBackClick;
        rightButtonFlow.Controls.Add(seekBackButton);
        IconButton seekForwardButton = new IconButton(IconButton.ButtonIcon.Forward);
        tooltip.SetToolTip(seekForwardButton, StringTable.Get(-1881716222));
        seekForwardButton.Click += OnSeekForwardClick;
        rightButtonFlow.Controls.Add(seekForwardButton);
        volumeButton = new IconButton(IconButton.ButtonIcon.Volume);
        tooltip.SetToolTip(volumeButton, StringTable.Get(-1881716135));
        volumeButton.Click += delegate
        {
            ToggleVolumePanel();
        };
        rightButtonFlow.Controls.Add(volumeButton);
        speedButton = new RoundedMenuButton();
        tooltip.SetToolTip(speedButton, StringTable.Get(-1881716140));
        rightButtonFlow.Controls.Add(speedButton);
        // The chosen speed is stored before SetRate is tried, so playbackSpeed keeps the selection
        // even if the player is null or SetRate throws.
        speedButton.AddSpeedChangedHandler(new Action<double>(speed =>
        {
            playbackSpeed = speed;

            try
            {
                mediaPlayer?.SetRate((float)playbackSpeed);
            }
            catch
            {
            }
        }));
        fullscreenButton = new IconButton(IconButton.ButtonIcon.Fullscreen);
        tooltip.SetToolTip(fullscreenButton, StringTable.Get(-1881715779));
        rightButtonFlow.Controls.Add(fullscreenButton);
        // This one button toggles between the two modes, deciding from isFullscreen at the time of
        // the click.
        fullscreenButton.Click += delegate
        {
            if (isFullscreen)
            {
                ExitFullscreen();
            }
            else
            {
                EnterFullscreen();
            }
        };
        imaxButton = new IconButton(IconButton.ButtonIcon.Menu);
        tooltip.SetToolTip(imaxButton, StringTable.Get(-1881715822));
        rightButtonFlow.Controls.Add(imaxButton);
        imaxButton.Click += OnImaxClick;
        // These fullscreen-only buttons are created hidden in the same flows as the normal ones.
        fullscreenPlayPauseButton = new IconButton(IconButton.ButtonIcon.Play);
        tooltip.SetToolTip(fullscreenPlayPauseButton, StringTable.Get(-1881715721));
        fullscreenPlayPauseButton.Click += OnFullscreenPlayPauseClick;
        fullscreenPlayPauseButton.Visible = false;
        leftButtonFlow.Controls.Add(fullscreenPlayPauseButton);
        fullscreenExitButton = new IconButton(IconButton.ButtonIcon.Fullscreen);
        tooltip.SetToolTip(fullscreenExitButton, StringTable.Get(-1881715750));
        fullscreenExitButton.Click += OnFullscreenClick;
        fullscreenExitButton.Visible = false;
        rightButtonFlow.Controls.Add(fullscreenExitButton);
        fullscreenCloseButton = new IconButton(IconButton.ButtonIcon.Close);
        tooltip.SetToolTip(fullscreenCloseButton, StringTable.Get(-1881715927));
        fullscreenCloseButton.Click += OnExitClick;
        fullscreenCloseButton.Visible = false;
        rightButtonFlow.Controls.Add(fullscreenCloseButton);


        // Volume popup
        volumePopup = new Panel
        {
            Size = new System.Drawing.Size(48, 160),
            BackColor = Color.FromArgb(40, 40, 40),
            Visible = false
        };
        base.Controls.Add(volumePopup);
        // The vertical bar covers 0 to 100 and starts at 100. Only Scroll events, which come from
        // user movement, reach OnVolumeChanged.
        volumeTrackBar = new TrackBar
        {
            Orientation = Orientation.Vertical,
            Minimum = 0,
            Maximum = 100,
            Value = 100,
            TickStyle = TickStyle.None,
            Height = 130,
            Width = 30,
            Left = 9,
            Top = 12,
            BackColor = Color.FromArgb(40, 40, 40)
        };
        volumeTrackBar.Scroll += OnVolumeChanged;
        volumePopup.Controls.Add(volumeTrackBar);
        volumePopup.BringToFront();

        // Auto-hide timer for bottom strip
        volumeHideTimer = new System.Windows.Forms.Timer { Interval = 2500 };
        
        volumeHideTimer.Tick += OnVolumeHideTick;

        // Watcher timer
        progressTimer = new System.Windows.Forms.Timer { Interval = 200 };
        // Both timers are only created here. Neither is started in this method.
        progressTimer.Tick += OnProgressTick;

        // The form's MouseDown fires only for clicks on the form's own surface, not on child
        // controls. It hides the popup when the click lies outside both the popup and the volume
        // button.
        this.MouseDown += delegate
        {
            if (!volumePopup.Visible)
            {
                return;
            }
            Point point = base.PointToClient(System.Windows.Forms.Cursor.Position);
            if (!volumePopup.Bounds.Contains(point))
            {
                // The button's rectangle is taken to screen coordinates and then into form client
                // coordinates, so it can be compared with the cursor point, which is also in form
                // client coordinates.
                if (!RectangleToClient(volumeButton.RectangleToScreen(volumeButton.ClientRectangle)).Contains(point))
                {
                    volumePopup.Visible = false;
                    if (volumeHideTimer != null)
                    {
                        volumeHideTimer.Stop();
                    }
                }
            }
        };

        LayoutVideo();

        // ==== LOAD FILE ====

        if (!string.IsNullOrWhiteSpace(sourcePath))
        {
            ShowLoading();
        }
    }

    /// <summary>
    /// LibVLC with the player's options; VideoPlayerForm is set up with it too.
    /// </summary>
    internal static LibVLC CreateLibVlc()
    {
        // The native LibVLC library has to be loaded by Core.Initialize before a LibVLC instance
        // can be built. Calling this method each time does both.
        LibVLCSharp.Shared.Core.Initialize();

        return new LibVLC(StringTable.Get(-1881716437),
                         StringTable.Get(-1881716457),
                         StringTable.Get(-1881716359),
                         StringTable.Get(-1881716392)
                         );
    }

    // --- Player logic ---
    private void ShowLoading()
    {
        // Disposal is checked first, because BeginInvoke on a disposed form throws.
        if (base.IsDisposed || base.Disposing)
        {
            return;
        }
        if (base.InvokeRequired)
        {
            try
            {
                // The method re-enters itself on the UI thread, where the same checks run again
                // before any control is touched.
                base.BeginInvoke(new System.Action(ShowLoading));
            }
            catch
            {
            }
            return;
        }
        // The overlay can be missing here, for example when the call comes before InitializeUi has
        // created it.
        if (loadingPanel == null || loadingPanel.IsDisposed)
        {
            return;
        }
        loadingPanel.Visible = true;
        if (playPauseButton != null)
        {
            // The play/pause buttons stay disabled while loading. HideLoading enables them
            // again.
            playPauseButton.Enabled = false;
        }
        if (fullscreenPlayPauseButton != null)
        {
            fullscreenPlayPauseButton.Enabled = false;
        }
        // The overlay is sized right away, because it may not have been laid out since the last
        // resize.
        LayoutLoadingPanel();
    }
    private void HideLoading()
    {
        if (base.IsDisposed || base.Disposing)
        {
            return;
        }
        // HideLoading marshals to the UI thread the same way as ShowLoading, so it can be called
        // safely from LibVLC event threads.
        if (base.InvokeRequired)
        {
            try
            {
                base.BeginInvoke(new System.Action(HideLoading));
            }
            catch
            {
            }
            return;
        }
        if (loadingPanel != null && !loadingPanel.IsDisposed)
        {
            loadingPanel.Visible = false;
        }
        // The buttons are re-enabled even when the overlay itself is gone, so playback control is
        // never left locked.
        if (playPauseButton != null)
        {
            playPauseButton.Enabled = true;
        }
        if (fullscreenPlayPauseButton != null)
        {
            fullscreenPlayPauseButton.Enabled = true;
        }
    }
    private void LayoutLoadingPanel()
    {
        if (loadingPanel == null || loadingPanel.IsDisposed || videoView == null || videoView.IsDisposed)
        {
            return;
        }
        // The overlay covers exactly the video area. The label and bar form a 78 px tall block
        // centred inside it.
        loadingPanel.Bounds = videoView.Bounds;
        int maxWidth = 360;
        int minWidth = 120;
        int width = loadingPanel.ClientSize.Width;
        // The content width is clamped to 120–360 px, with 24 px kept free on each side. A width
        // of 800 gives 360 and left 220. A width of 100 gives 120, and left becomes max(0, -10) =
        // 0.
        int contentWidth = Math.Min(maxWidth, Math.Max(minWidth, width - 48));
        int left = Math.Max(0, (loadingPanel.ClientSize.Width - contentWidth) / 2);
        int top = Math.Max(0, (loadingPanel.ClientSize.Height - 78) / 2);
        loadingLabel.SetBounds(left, top, contentWidth, 56);
        bufferProgressBar.SetBounds(left, top + 64, contentWidth, 8);
        // Bringing the overlay to the front would cover the chrome, so the strips are raised again
        // afterwards. The last one raised ends up topmost.
        if (loadingPanel.Visible)
        {
            loadingPanel.BringToFront();
            controlsPanel?.BringToFront();
            titleBarPanel?.BringToFront();
            headerPanel?.BringToFront();
            bottomStripPanel?.BringToFront();
        }
    }

    /// <summary>
    /// Opens a new trace with a sequence number taken atomically from traceCount and a
    /// Stopwatch start timestamp kept in StartTimestamp. Null inputs become empty strings, and only the file
    /// name part of path is kept.
    /// </summary>
    private void BeginPlaybackTrace(string kind, string path)
    {
        BeginPlaybackTrace(ref currentTrace, ref traceCount, kind, path);
    }

    /// <summary>
    /// The trace itself, on the slot and counter of the player that keeps them (VideoPlayerForm
    /// traces through it too).
    /// </summary>
    internal static void BeginPlaybackTrace(ref PlaybackTrace trace, ref int traceCount, string kind, string path)
    {
        // Interlocked.Increment gives each trace a distinct, rising Index even when traces are
        // begun from several threads.
        var info = new PlaybackTrace
        {
            Index = System.Threading.Interlocked.Increment(ref traceCount),
            StartTimestamp = Stopwatch.GetTimestamp(),
            Kind = kind ?? string.Empty,
            FileName = Path.GetFileName(path ?? string.Empty)
        };

        // This replaces any open trace without logging its end. That trace's Ended stays 0, but it
        // is no longer reachable from the slot.
        System.Threading.Interlocked.Exchange(ref trace, info);

        try
        {
            // A logging failure is swallowed so that tracing can never break playback.
            Logger.LogInfo(StringTable.Get(-1881715952), new System.Collections.Generic.Dictionary<string, object>
            {
                [StringTable.Get(-1881715848)] = info.Index,
                [StringTable.Get(-1881715850)] = info.Kind,
                [StringTable.Get(-1881680015)] = info.FileName
            }, null);
        }
        catch { }
    }

    private void EndPlaybackTrace(string reason)
    {
        EndPlaybackTrace(ref currentTrace, reason);
    }

    internal static void EndPlaybackTrace(ref PlaybackTrace trace, string reason)
    {
        // Volatile.Read gets the current slot value without a lock. A null slot means there is no
        // open trace, and nothing is logged.
        var info = System.Threading.Volatile.Read(ref trace);
        if (info == null)
        return;

        // atomowo "wyzeruj" (tylko raz)
        if (System.Threading.Interlocked.CompareExchange(ref info.Ended, 1, 0) != 0)
            return;

        // The slot is cleared only if it still holds this trace, so a newer trace begun in the
        // meantime is left in place.
        System.Threading.Interlocked.CompareExchange(ref trace, null, info);

        long elapsedMs;
        // An elapsed time of -1 in the log marks a failed measurement rather than a real duration.
        try { elapsedMs = (long)Stopwatch.GetElapsedTime(info.StartTimestamp).TotalMilliseconds; }
        catch { elapsedMs = -1; }

        var details = new System.Collections.Generic.Dictionary<string, object>
        {
            [StringTable.Get(-1881715848)] = info.Index,
            [StringTable.Get(-1881715850)] = info.Kind,
            [StringTable.Get(-1881680015)] = info.FileName,
            [StringTable.Get(-1881715880)] = reason ?? string.Empty,
            [StringTable.Get(-1881715882)] = elapsedMs
        };

        try
        {
            // Only the reason key used by the Playing handler counts as success and is logged as
            // info. Any other reason, or null, is logged as a warning.
            if (string.Equals(reason, StringTable.Get(-1881713479), StringComparison.Ordinal))
                Logger.LogInfo(StringTable.Get(-1881713481), details, null);
            else
                Logger.LogWarning(StringTable.Get(-1881713481), null, details, null);
        }
        catch { }
    }
    protected override void Dispose(bool disposing)
    {
        try
        {
            // Managed resources are released only when disposing. The outer finally still runs
            // base.Dispose if any step throws.
            if (disposing)
            {
                // Media and streams are released before the player is disposed, and the player
                // before the LibVLC instance it was built on.
                ReleaseMedia();
                try
                {
                    mediaPlayer?.Dispose();
                }
                finally
                {
                    // The nested finally blocks null each field and still try the next disposal
                    // even if one Dispose throws.
                    mediaPlayer = null;
                    try
                    {
                        libVlc?.Dispose();
                    }
                    finally
                    {
                        libVlc = null;
                    }
                }
            }
        }
        finally
        { base.Dispose(disposing); }
    }

    private void ReleaseMedia()
    {
        // Playback is stopped first, so the player is no longer reading when the media and streams
        // under it are closed.
        try
        { mediaPlayer?.Stop(); }
        catch { }
        try
        {
            if (mediaPlayer != null)
            {
                mediaPlayer.Media = null;
            }
        }
        catch { }
        // Each field is copied to a local and nulled before Dispose, so a second ReleaseMedia call
        // finds nulls and disposes nothing twice.
        Media media = currentMedia; currentMedia = null;
        try
        { media?.Dispose(); }
        catch { }
        // Each release has its own try, so one failing Dispose does not leave the later input or
        // stream open.
        var input = streamInput; streamInput = null;
        try
        { input?.Dispose(); }
        catch { }
        EncryptedFileStream stream = lessonStream; lessonStream = null;
        try
        { stream?.Dispose(); }
        catch { }
    }
}
