/*
 * Plays lesson media through LibVLC, either by decrypting a file through a stream wrapper or by
 * handing VLC a plain file path, and drives the player's on-screen controls. Both loaders stop and
 * release the previous media, reset the watch-time trackers, load any saved resume position, start
 * the player and then start progressTimer. Each tick refreshes the time labels and seek bar, adds
 * up watched seconds and saves the position. The slider, the drag tooltip and SyncSeekToPlayer
 * convert between slider value and seconds using the current duration. Shared flags such as
 * isSeekDragging, isErrorShown and isStopped let the timers, the fullscreen overlay and the error
 * overlay stay out of each other's way.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using LibVLCSharp.Shared;

/// <summary>
/// VLC tabanlı medya oynatıcı: oynatma, süre takibi, ilerleme çubuğu ve tam ekran kontrolleri.
/// </summary>
public sealed partial class MainForm : Form
{
    #region Loading and Handlers

    /// <summary>
    /// Şifreli medyayı akıştan başlatır.
    /// </summary>
    private bool PlayStream(string path, byte[] key, string? displayName)
    {
        // Declared outside the try so the finally block below can zero whatever was read, whether
        // the read succeeded or failed.
        byte[]? buffer = null;
        VerifyProcessIdentity();

        // Görünen başlığı güncelle
        titleBarLabel.Text = displayName ?? StringTable.Get(-1881716578);
        try
        {
            // The old media is stopped and released before the new stream is opened, so the player
            // never holds two sources at once.
            StopPlayback();
            ReleaseMedia();
            // The key array is cloned, so the stream keeps its own copy and the caller may clear
            // its array without affecting playback.
            lessonStream = new EncryptedFileStream(path, (byte[])key.Clone());
            buffer = null;
            try
            {
                try
                {
                    // Reads up to 262144 bytes (256 KiB) from the start and then rewinds to 0, so
                    // VLC begins reading at the first byte. The returned count is not checked, so
                    // a shorter file simply fills part of the buffer.
                    buffer = new byte[262144];
                    lessonStream.Read(buffer, 0, buffer.Length);
                    lessonStream.Position = 0L;
                }
                catch
                {
                    // If the read threw, the stream is still rewound. Errors from the rewind are
                    // swallowed, so playback setup continues either way.
                    try { lessonStream.Position = 0L; }
                    catch { }
                }
            }
            finally
            {
                // Bellekteki çözülmüş veriyi sil
                if (buffer != null)
                {
                    // The buffer may hold decrypted bytes, so it is wiped here on both the success
                    // and the failure path.
                    CryptographicOperations.ZeroMemory(buffer);
                }
            }

            // Akıştan medya inşa et
            streamInput = new StreamMediaInput(lessonStream);
            // VLC pulls its data through streamInput from lessonStream rather than opening a path.
            // All three objects live in fields so they outlive this call.
            currentMedia = new Media(libVlc, streamInput);
            mediaPlayer.Media = currentMedia;

            // Durum / süre izleyicilerini sıfırla
            mediaPath = path;
            // A value of -1 together with DateTime.MinValue means "no previous sample", so the
            // first progress tick records a baseline and adds no watched time.
            lastMediaSeconds = -1.0;
            lastSampleTime = DateTime.MinValue;
            watchedSeconds = 0.0;
            lastSeekTime = DateTime.UtcNow;
            // The saved position for this path is read before Play, so it can be applied once the
            // player has started.
            resumeSeconds = UsageHistory.GetSavedValue(mediaPath);
            isStopped = false;
            BeginPlaybackTrace(StringTable.Get(-1881713507), path);

            // If Play reports failure, the trace is closed and an exception is thrown so the catch
            // block below does all of the cleanup and shows the error.
            if (!mediaPlayer.Play())
            {
                EndPlaybackTrace(StringTable.Get(-1881713513));
                throw new InvalidOperationException(StringTable.Get(-1881713413));
            }

            // resumeSeconds is cleared before the seek so the saved position is used only once.
            // Positions under one second restart from 0; for example, a saved 0.6 s resumes at 0.
            // ResumeAtAsync is not awaited, so this method carries on without waiting for the
            // seek.
            if (resumeSeconds.HasValue)
            {
                double resumeAt = resumeSeconds.Value;
                resumeSeconds = null;
                if (resumeAt < 1) resumeAt = 0;
                ResumeAtAsync(resumeAt);
            }

            // Applies the current slider volume to the new player; a failure leaves the player's
            // default volume in place.
            try { mediaPlayer.Volume = volumeTrackBar.Value; }
            catch { /* yoksay */ }

            // The labels and slider are reset here and filled in by the first progress tick that
            // sees a known duration.
            seekSlider.Value = 0;
            elapsedLabel.Text = StringTable.Get(-1881716173);
            durationLabel.Text = StringTable.Get(-1881716173);

            progressTimer.Start();
            controlsPanel.BringToFront();
            titleBarPanel.BringToFront();
            // BeginInvoke needs a window handle, so ReloadLayout is queued only when the handle
            // exists and the form is not disposed. It runs after the current message, while
            // LayoutVideo runs immediately.
            if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(ReloadLayout));

            LayoutVideo();
            return true;
        }
        catch (Exception ex)
        {
            // Akış hatasında temizlik yapıp hata göster
            EndPlaybackTrace(StringTable.Get(-1881713441));
            // On failure the timer is stopped and mediaPath is cleared, so later ticks cannot save
            // a position for a file that never played. The method returns false so the caller can
            // tell the load failed.
            try { progressTimer?.Stop(); }
            catch { }
            ReleaseMedia();
            mediaPath = null;
            resumeSeconds = null;
            isStopped = false;
            try { SetPlayingState(false); }
            catch { }
            ResetPlaybackUi();
            // Only the file name is logged, not the full path; a null path is logged as an empty
            // name.
            Logger.LogError(StringTable.Get(-1881713465), ex, null, new Dictionary<string, object>
            {
                [StringTable.Get(-1881680015)] = Path.GetFileName(path ?? string.Empty)
            });
            MessageBox.Show(StringTable.Get(-1881713631) + ex.Message, StringTable.Get(-1881713540), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }

    /// <summary>
    /// Medyayı doğrudan dosyadan başlatır.
    /// </summary>
    private void PlayFile(string path, string? displayName)
    {
        // The identity check runs before the path is validated, so it happens even when the call
        // returns early.
        VerifyProcessIdentity();
        try
        {
            // An empty or whitespace path returns without touching the current playback.
            if (string.IsNullOrWhiteSpace(path)) return;

            // Görünen başlığı güncelle
            titleBarLabel.Text = displayName ?? StringTable.Get(-1881716578);

            StopPlayback();
            ReleaseMedia();
            // VLC opens the file itself from the path; no decrypting stream is involved here.
            currentMedia = new Media(libVlc, path, FromType.FromPath);
            mediaPlayer.Media = currentMedia;

            // The same tracker reset as in PlayStream: the first tick after this records a
            // baseline and adds no watched time.
            mediaPath = path;
            lastMediaSeconds = -1.0;
            lastSampleTime = DateTime.MinValue;
            watchedSeconds = 0.0;
            lastSeekTime = DateTime.UtcNow;
            resumeSeconds = UsageHistory.GetSavedValue(mediaPath);
            isStopped = false;
            BeginPlaybackTrace(StringTable.Get(-1881680015), path);

            // A failed Play is turned into an exception so the catch block resets the UI and shows
            // the message.
            if (!mediaPlayer.Play())
            {
                EndPlaybackTrace(StringTable.Get(-1881713513));
                throw new InvalidOperationException(StringTable.Get(-1881713413));
            }

            if (resumeSeconds.HasValue)
            {
                double resumeAt = resumeSeconds.Value;
                resumeSeconds = null;
                if (resumeAt < 1) resumeAt = 0;
                ResumeAtAsync(resumeAt);
            }

            try { mediaPlayer.Volume = volumeTrackBar.Value; }
            catch { /* yoksay */ }

            seekSlider.Value = 0;
            elapsedLabel.Text = StringTable.Get(-1881716173);
            durationLabel.Text = StringTable.Get(-1881716173);

            progressTimer.Start();
            // This path sets the play/pause icon to Pause once playback has started.
            SetPlayingState(true);
            if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(ReloadLayout));

            LayoutVideo();
        }
        catch (Exception ex)
        {
            // Hatada temizlik
            EndPlaybackTrace(StringTable.Get(-1881713441));
            // On failure only the trace, the UI and a message box are handled here; the media
            // fields keep whatever values were set before the error.
            ResetPlaybackUi();
            MessageBox.Show(StringTable.Get(-1881713546) + ex.Message);
        }
    }

    #endregion

    #region Playback Control

    // Oynat/Duraklat düğmesi durumunu ayarla
    private void SetPlayingState(bool playing)
    {
        // The fullscreen button copies its icon from the main button, so the two always show the
        // same state.
        playPauseButton.SetIcon(playing ? IconButton.ButtonIcon.Pause : IconButton.ButtonIcon.Play);
        playPauseButton.Invalidate();
        if (fullscreenPlayPauseButton != null)
        {
            fullscreenPlayPauseButton.SetIcon(playPauseButton.GetIcon());
            fullscreenPlayPauseButton.Invalidate();
        }
    }

    // Medya süresini saniye olarak döndürür; bilinmiyorsa 0.
    private double GetDurationSeconds()
    {
        try
        {
            // Length is in milliseconds, and zero or negative means the length is unknown; for
            // example, 90500 ms gives 90.5 s. Any exception also yields 0, which callers treat as
            // "duration unknown".
            long length = mediaPlayer?.Length ?? 0L;
            return length > 0L ? length / 1000.0 : 0.0;
        }
        catch
        {
            return 0.0;
        }
    }

    // Geçerli oynatma zamanını saniye olarak döndürür; bilinmiyorsa 0.
    private double GetTimeSeconds()
    {
        try
        {
            // Time is in milliseconds; zero, negative or failing reads all give 0.0.
            long time = mediaPlayer?.Time ?? 0L;
            return time > 0L ? time / 1000.0 : 0.0;
        }
        catch
        {
            return 0.0;
        }
    }

    // Süre/zaman ayarı; oynatıcı yoksa sessizce geç.
    private void SeekTo(double seconds)
    {
        try
        {
            if (mediaPlayer is null) return;
            // Negative targets are clamped to the start. Conversion to milliseconds truncates; for
            // example, 12.3456 s becomes 12345 ms.
            if (seconds < 0) seconds = 0;
            mediaPlayer.Time = (long)(seconds * 1000);
        }
        catch
        { /* ignore */ }
    }

    /// <summary>
    /// Timer tick: etiketleri ve ilerleme çubuğunu günceller, izlenen süreyi sayar ve konumu kaydeder.
    /// </summary>
    private void OnProgressTick(object? sender, EventArgs e)
    {
        try
        {
            double total = GetDurationSeconds();
            double cur = GetTimeSeconds();

            // With an unknown duration nothing is updated, including the watch-time samples, so
            // the baseline from the last good tick is kept.
            if (total <= 0.0)
                return;

            elapsedLabel.Text = FormatTime(cur);
            durationLabel.Text = FormatTime(total);

            try
            {
                DateTime now = DateTime.UtcNow;
                // Watched time is counted only while media is actually playing, no drag is in
                // progress and no error overlay is showing.
                if (mediaPlayer != null && mediaPlayer.IsPlaying && !isSeekDragging && !isErrorShown)
                {
                    // lastMediaSeconds holds the media time in seconds from the previous tick.
                    if (lastSampleTime != DateTime.MinValue && lastMediaSeconds >= 0.0)
                    {
                        // Both the wall-clock gap and the media gap must lie strictly between 0
                        // and 5 seconds, which filters out seeks and long stalls. For example, a
                        // tick that moves from 10.0 s to 10.5 s adds 0.5 s, while a jump from 10 s
                        // to 60 s, or any backward seek, adds nothing.
                        double wallSeconds = (now - lastSampleTime).TotalSeconds;
                        double mediaSeconds = cur - lastMediaSeconds;
                        if (wallSeconds > 0.0 && wallSeconds < 5.0 && mediaSeconds > 0.0 && mediaSeconds < 5.0)
                        {
                            watchedSeconds += mediaSeconds;
                        }
                    }
                }
                // The baseline is refreshed on every tick, even while paused, so the first delta
                // after resuming is measured from the latest tick.
                lastSampleTime = now;
                lastMediaSeconds = cur;
            }
            catch { }

            try
            {
                if (mediaPlayer != null && mediaPlayer.IsPlaying)
                {
                    DateTime now = DateTime.UtcNow;
                    // The position is saved at most once every five seconds, and only after the
                    // first second of media. lastSaveTime advances even if the save throws, so a
                    // failing save is retried five seconds later rather than on every tick.
                    if ((now - lastSaveTime).TotalSeconds >= 5.0 && !isSeekDragging && cur > 1.0)
                    {
                        try
                        {
                            UsageHistory.SaveValue(mediaPath, cur, total);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError(StringTable.Get(-1881713577), ex, null, null);
                        }
                        lastSaveTime = now;
                    }
                }
            }
            catch { }

            // While isSeekDragging is set, the bar is left alone so the tick does not overwrite the
            // value the user is setting.
            if (!isSeekDragging)
            {
                // The bar position is the played fraction scaled to Maximum, then clamped because
                // the time can briefly exceed the duration. For example, 30 s of 120 s with a
                // Maximum of 1000 gives 250.
                int value = (int)Math.Round(cur / total * seekSlider.Maximum);
                value = Math.Max(seekSlider.Minimum, Math.Min(seekSlider.Maximum, value));
                seekSlider.Value = value;
            }
        }
        catch
        {
            // Oynatma/izleme hataları kullanıcının video izlemesini bölmemeli.
        }
    }

    /// <summary>
    /// İlerleme çubuğunun değerini fare konumuna (x) göre ayarlar.
    /// </summary>
    private void SetSeekBarFromX(int x)
    {
        try
        {
            // The track is treated as having an 8-pixel inset at each end; x is measured from the
            // left inset and clamped to the usable width. For example, width 216 gives usable 200,
            // and x=108 gives a ratio of 0.5, which is 500 on a 0–1000 slider.
            int width = Math.Max(1, seekSlider.ClientSize.Width);
            int usable = Math.Max(1, width - 8 - 8);
            double ratio = (double)Math.Max(0, Math.Min(usable, x - 8)) / usable;
            int value = seekSlider.Minimum + (int)Math.Round(ratio * (seekSlider.Maximum - seekSlider.Minimum));
            value = Math.Max(seekSlider.Minimum, Math.Min(seekSlider.Maximum, value));
            // The value is assigned only when it changes, so an unchanged position does not raise
            // another value-change.
            if (seekSlider.Value != value)
                seekSlider.Value = value;
        }
        catch { }
    }

    /// <summary>
    /// İlerleme çubuğundaki konumu oynatıcıya uygular; durmuşsa oynatmayı yeniden başlatır.
    /// </summary>
    private void SyncSeekToPlayer()
    {
        // The controller carries the target position and a reference back to this form for the
        // deferred seek.
        var controller = new PlaybackController();
        controller.Owner = this;
        try
        {
            double total = GetDurationSeconds();
            // With no known duration there is nothing to map the slider against, so no seek
            // happens.
            if (total <= 0.0)
                return;

            // Converts the slider value to seconds; for example, 500 of 1000 on a 120 s file gives
            // 60 s.
            controller.Position = (double)seekSlider.Value / seekSlider.Maximum * total;
            // A seek while stopped or paused first restarts playback and hands the seek to
            // SeekWhenPlayingAsync on the thread pool. Otherwise, including when an error is
            // showing or no media is loaded, the code falls through to a direct SeekTo.
            if (isStopped || (mediaPlayer != null && !mediaPlayer.IsPlaying))
            {
                isStopped = false;
                if (mediaPlayer != null && currentMedia != null && !isErrorShown)
                {
                    mediaPlayer.Play();
                    Task.Run(controller.SeekWhenPlayingAsync);
                    return;
                }
            }
            SeekTo(controller.Position);
        }
        catch { }
    }

    /// <summary>
    /// Sürükleme sırasında ilerleme çubuğunun üzerinde hedef zamanı gösterir.
    /// </summary>
    private void ShowSeekTooltip()
    {
        try
        {
            // The tooltip is shown only while isSeekDragging is set.
            if (!isSeekDragging)
                return;

            double total = GetDurationSeconds();
            if (total <= 0.0)
                return;

            double seconds = (double)seekSlider.Value / seekSlider.Maximum * total;
            // The label is created once, on first use, and parented to centerPanel so it can float
            // above the seek bar.
            if (seekTooltipLabel == null)
            {
                seekTooltipLabel = new Label
                {
                    AutoSize = true,
                    BackColor = Color.FromArgb(60, 60, 60),
                    ForeColor = Color.White,
                    Font = new Font(StringTable.Get(-1881735109), 9f, FontStyle.Regular),
                    Padding = new Padding(4, 2, 4, 2),
                    Visible = false
                };
                centerPanel.Controls.Add(seekTooltipLabel);
            }

            seekTooltipLabel.Text = FormatTime(seconds);
            seekTooltipLabel.Visible = true;

            // Uses the same 8-pixel inset as SetSeekBarFromX, so the label sits over the thumb.
            // For example, with the slider Left at 20, width 216 and value 500 of 1000, thumbX is
            // 108; a label 50 px wide gets left = 20 + 108 - 25 = 103.
            int width = Math.Max(1, seekSlider.ClientSize.Width);
            int usable = Math.Max(1, width - 8 - 8);
            double ratio = (double)(seekSlider.Value - seekSlider.Minimum) / (seekSlider.Maximum - seekSlider.Minimum);
            int thumbX = 8 + (int)Math.Round(ratio * usable);

            int left = seekSlider.Left + thumbX - seekTooltipLabel.Width / 2;
            // The label is kept inside centerPanel horizontally and never placed above its top
            // edge.
            if (left < 0)
                left = 0;
            if (left + seekTooltipLabel.Width > centerPanel.Width)
                left = centerPanel.Width - seekTooltipLabel.Width;

            int top = seekSlider.Top - seekTooltipLabel.Height - 4;
            if (top < 0)
                top = 0;

            seekTooltipLabel.Location = new Point(left, top);
            seekTooltipLabel.BringToFront();
        }
        catch { }
    }

    private void HideSeekTooltip()
    {
        try
        {
            if (seekTooltipLabel != null)
                seekTooltipLabel.Visible = false;
        }
        catch { }
    }

    /// <summary>
    /// Oynat/Duraklat geçişi.
    /// </summary>
    private void TogglePlayPause()
    {
        try
        {
            // Play and pause are ignored while an error overlay is showing.
            if (isErrorShown)
                return;
            if (mediaPlayer is null)
                return;

            if (mediaPlayer.IsPlaying)
            {
                // isPausedByUser records that this pause came from the user and not from the error
                // handling.
                mediaPlayer.Pause();
                isPausedByUser = true;
                try { Logger.LogInfo(StringTable.Get(-1881713231), null, null); }
                catch { }
                SetPlayingState(false);
                return;
            }

            // When nothing is loaded but a source path is known, files with one specific extension
            // are handed to RunMainLoopAsync, queued on the message loop, and this method returns.
            // Any other file is loaded with PlayFile, and the code below then runs as well.
            if (currentMedia == null && !string.IsNullOrWhiteSpace(sourcePath))
            {
                if (Path.GetExtension(sourcePath).Equals(StringTable.Get(-1881678321), StringComparison.OrdinalIgnoreCase))
                {
                    BeginInvoke(new Action(RunMainLoopAsync));
                    return;
                }
                PlayFile(sourcePath, sourceName);
            }

            try
            {
                double total = GetDurationSeconds();
                double cur = GetTimeSeconds();
                // Playback restarts from the beginning when the player was stopped or sits within
                // the last second; for example, 299.5 s of a 300 s file restarts at 0.
                if (isStopped || (total > 0.0 && cur >= total - 1.0))
                {
                    isStopped = false;
                    SeekTo(0.0);
                }
            }
            catch { }

            mediaPlayer.Play();
            isPausedByUser = false;
            try { Logger.LogInfo(StringTable.Get(-1881713253), null, null); }
            catch { }
            SetPlayingState(true);
        }
        catch { }
    }

    #endregion

    #region Fullscreen and Overlay

    /// <summary>
    /// Tam ekranda fare hareket ettiğinde kontrolleri gösterir ve gizleme zamanlayıcısını yeniden başlatır.
    /// </summary>
    private void ShowControlsAt(float x, float y)
    {
        // Controls are shown on pointer movement only in fullscreen mode and only while the panel
        // still exists.
        if (controlsPanel == null || controlsPanel.IsDisposed)
            return;
        if (!isImaxMode)
            return;

        try
        {
            // Movement under one pixel while the panel is already visible is ignored, so jitter
            // does not keep restarting the hide countdown.
            if (controlsPanel.Visible && Math.Abs(x - lastPointerX) < 1f && Math.Abs(y - lastPointerY) < 1f)
                return;

            lastPointerX = x;
            lastPointerY = y;

            controlsPanel.Visible = true;
            controlsPanel.BringToFront();
            this.Cursor = Cursors.Default;
            if (videoView != null)
                videoView.Cursor = Cursors.Default;

            // The hide timer is created only once. Its handler leaves the panel visible during a
            // seek drag or after leaving fullscreen.
            if (controlsHideTimer == null)
            {
                controlsHideTimer = new Timer { Interval = hideDelayMs };
                controlsHideTimer.Tick += (s, e) =>
                {
                    try
                    {
                        if (!isImaxMode)
                            return;
                        // The overlay stays visible while isSeekDragging is set.
                        if (isSeekDragging)
                            return;
                        controlsPanel.Visible = false;
                    }
                    catch { }
                };
            }
            // Stopping and starting again restarts the countdown, so the panel hides hideDelayMs
            // after the last movement.
            controlsHideTimer.Stop();
            controlsHideTimer.Interval = hideDelayMs;
            controlsHideTimer.Start();
        }
        catch { }
    }

    /// <summary>
    /// Tam ekranda kontrolleri gösterir ve gizleme zamanlayıcısını yeniden başlatır.
    /// </summary>
    private void ShowControls()
    {
        if (controlsPanel == null || controlsPanel.IsDisposed)
            return;
        if (!isImaxMode)
            return;

        try
        {
            controlsPanel.Visible = true;
            controlsPanel.BringToFront();
            this.Cursor = Cursors.Default;
            if (videoView != null)
                videoView.Cursor = Cursors.Default;

            // This method and ShowControlsAt each create the timer only when it is null, so
            // whichever runs first decides whether the tick calls HideControls or the inline
            // handler.
            if (controlsHideTimer == null)
            {
                controlsHideTimer = new Timer { Interval = hideDelayMs };
                controlsHideTimer.Tick += HideControls;
            }
            controlsHideTimer.Stop();
            controlsHideTimer.Interval = hideDelayMs;
            controlsHideTimer.Start();
        }
        catch { }
    }

    // İmleç konumunu izleyip hareket olduğunda kontrolleri gösterir.
    private void StartCursorWatch()
    {
        if (cursorWatchTimer == null)
        {
            // Polls the screen cursor position every 50 ms, and only in fullscreen mode is a
            // change turned into a ShowControlsAt call in form coordinates.
            cursorWatchTimer = new Timer { Interval = 50 };
            cursorWatchTimer.Tick += (s, e) =>
            {
                if (!isImaxMode)
                    return;
                Point cursor = System.Windows.Forms.Cursor.Position;
                if (cursor == lastCursorPosition)
                    return;
                lastCursorPosition = cursor;
                Point client = PointToClient(cursor);
                ShowControlsAt(client.X, client.Y);
            };
        }
        // The impossible starting position makes the first tick after a restart count as movement,
        // so the controls appear immediately.
        lastCursorPosition = new Point(int.MinValue, int.MinValue);
        cursorWatchTimer.Start();
    }

    private void StopCursorWatch()
    {
        try
        {
            cursorWatchTimer?.Stop();
        }
        catch { }
    }

    /// <summary>
    /// Tam ekran ⇄ normal pencere geçişi.
    /// </summary>
    private void ToggleImaxMode()
    {
        if (!isImaxMode)
        {
            // Bounds and window state are saved before the window is made borderless, topmost and
            // maximized, so the else branch can restore them.
            restoreBounds = Bounds;
            windowState = WindowState;
            TopMost = true;
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
            isImaxMode = true;
            StartCursorWatch();
            controlsPanel.Visible = true;
            controlsPanel.BringToFront();
            ShowControls();
        }
        else
        {
            // The window state is restored before the bounds, so the saved bounds are applied to a
            // normal window rather than a maximized one; the border style stays None in both
            // modes.
            WindowState = windowState;
            FormBorderStyle = FormBorderStyle.None;
            Bounds = restoreBounds;
            if (controlsHideTimer != null)
            {
                try { controlsHideTimer.Stop(); }
                catch { }
            }
            controlsPanel.Visible = true;
            if (controlsPanel != null && !controlsPanel.IsDisposed)
            {
                controlsPanel.Dock = DockStyle.Bottom;
                controlsPanel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            }
            TopMost = false;
            isImaxMode = false;
            StopCursorWatch();
            controlsPanel.Visible = true;
            controlsPanel.Dock = DockStyle.Bottom;
            controlsPanel.BringToFront();
        }

        controlsPanel.BringToFront();
        volumePopup.BringToFront();
        // An open volume popup is closed on every mode change, since its position was computed for
        // the old layout.
        if (volumePopup.Visible)
            ToggleVolumePanel();
        titleBarPanel.Visible = !isImaxMode;
        // The capture check and the video layout are refreshed after every switch, in both
        // directions.
        CheckCaptureProtection();
        LayoutVideo();
    }

    /// <summary>
    /// Oynatma hatasını kaydeder, oynatmayı duraklatır ve hata katmanını gösterir.
    /// </summary>
    private void ShowPlaybackError(string? message)
    {
        var closure = new ErrorClosure();
        closure.form = this;
        closure.message = message;

        // A disposed or disposing form shows nothing.
        if (IsDisposed || Disposing)
            return;

        // Calls from other threads are re-posted to the UI thread through closure.Run, and this
        // call returns without doing the work itself.
        if (InvokeRequired)
        {
            try { BeginInvoke(new Action(closure.Run)); }
            catch { }
            return;
        }

        try
        {
            Logger.LogWarning(StringTable.Get(-1881713278), null, new Dictionary<string, object>
            {
                [StringTable.Get(-1881713184)] = closure.message ?? string.Empty,
                [StringTable.Get(-1881713185)] = mediaPlayer?.IsPlaying ?? false,
                [StringTable.Get(-1881673576)] = DateTime.Now.ToString(StringTable.Get(-1881713201))
            }, null);
        }
        catch { }

        // isErrorShown blocks play/pause, stops watch-time counting and keeps SyncSeekToPlayer
        // from restarting playback until the error is cleared.
        isErrorShown = true;
        // isPausedForError makes sure the pause happens only once per error, and only if media
        // was playing.
        if (!isPausedForError)
        {
            try
            {
                if (mediaPlayer != null && mediaPlayer.IsPlaying)
                {
                    mediaPlayer.SetPause(true);
                    isPausedForError = true;
                }
            }
            catch { }
        }

        try
        {
            // An empty or whitespace message is replaced with a default text.
            overlayPanel?.ShowMessage(true, string.IsNullOrWhiteSpace(closure.message) ? StringTable.Get(-1881713360) : closure.message);
        }
        catch { }

        // The reset timer is created on the first error, and its Tick stays bound to that first
        // closure's ClearError handler.
        if (errorResetTimer == null)
        {
            errorResetTimer = new Timer { Interval = 8000 };
            errorResetTimer.Tick += closure.ClearError;
        }
        // Restarting the timer means the eight-second window counts from the most recent error.
        try { errorResetTimer?.Stop(); }
        catch { }
        try { errorResetTimer?.Start(); }
        catch { }
    }

    // Uzak masaüstü oturumunda mı çalışıyoruz?
    private static bool IsRemoteSession()
    {
        try
        {
            // Reports a remote session when Windows flags a terminal-server session or when a
            // particular environment variable has a particular prefix. Any exception gives false.
            if (SystemInformation.TerminalServerSession)
                return true;
            if ((Environment.GetEnvironmentVariable(StringTable.Get(-1881713378)) ?? string.Empty).StartsWith(StringTable.Get(-1881713408), StringComparison.OrdinalIgnoreCase))
                return true;
        }
        catch { }
        return false;
    }

    // Ses panelini ses düğmesinin üstünde açar/kapatır.
    private void ToggleVolumePanel()
    {
        bool show = !volumePopup.Visible;
        volumePopup.Visible = show;
        if (show)
        {
            // The button's screen origin is converted into form coordinates, because the popup is
            // positioned within the form. It is centered over the button and placed 4 px above the
            // controls panel.
            Point screen = volumeButton.PointToScreen(Point.Empty);
            Point client = PointToClient(screen);
            volumePopup.Left = client.X + (volumeButton.Width - volumePopup.Width) / 2;
            volumePopup.Top = controlsPanel.Top - volumePopup.Height - 4;
            volumePopup.BringToFront();
            // The auto-hide timer restarts whenever the popup opens and stops when it closes.
            if (volumeHideTimer != null)
            {
                volumeHideTimer.Stop();
                volumeHideTimer.Start();
            }
        }
        else if (volumeHideTimer != null)
        {
            volumeHideTimer.Stop();
        }
    }

    /// <summary>
    /// A null title becomes empty; sourceName is reused by TogglePlayPause when it reloads a file.
    /// </summary>
    public void SetTitle(string? title)
    {
        sourceName = title ?? string.Empty;
        titleBarLabel.Text = sourceName;
    }

    // Başlık alanından pencereyi sürükle
    private void OnTitleMouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
            return;
        try
        {
            // Releasing capture and then sending WM_NCLBUTTONDOWN (0xA1) with HTCAPTION (2) makes
            // Windows treat the press as a title-bar press, so the system moves the window.
            ReleaseCapture();
            SendMessage(Handle, 0xA1, 0x2, 0);
        }
        catch
        {
            // Without user32 (Mono on Linux) the window follows the mouse until the button is up.
            FollowMouseUntilUp(sender as Control);
        }
    }

    #endregion
}
