/*
 * Plays media in a LibVLC view inside a WinForms form, either straight from a file path or through
 * a stream built over the file with a copy of a key byte array. Both open paths call
 * PrepareForMediaChange and ReleaseMedia before building a new Media, then reset the tick state,
 * load a saved resume point and start the progress timer. The progress tick reads the player's
 * time and length to update the labels and slider, add up watched seconds and save progress.
 * Slider seeking, play/pause, fullscreen with an auto-hiding control bar, background pausing and
 * the volume popup all share the player, media and flag fields.
 */
using LibVLCSharp.Shared;
using LibVLCSharp.WinForms;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Represents the main video player form for PririRel.
/// </summary>
public sealed partial class VideoPlayerForm : Form
{
    /// <summary>
    /// Releases the current media, its stream input and the stream behind it.
    /// </summary>
    private void ReleaseMedia()
    {
        // Stop the current media presentation to release the file.
        try { mediaPlayer?.Stop(); } catch { }

        // Detach the media from the player so the file can be fully released.
        try
        {
            if (mediaPlayer != null)
            {
                mediaPlayer.Media = null;
            }
        }
        catch { }

        // Dispose of the existing media instance if one exists.
        Media existingMedia = currentMedia;
        // The field is cleared before Dispose is called, so it no longer refers to the old media
        // even if disposal throws. Teardown runs from the consumer inward: the media, then the
        // input that wraps the stream, then the stream.
        currentMedia = null;

        try
        {
            if (existingMedia != null)
            {
                existingMedia.Dispose();
            }
        }
        catch { }

        // Dispose of the existing stream media input.
        var existingInput = streamInput;
        // Same pattern as the media: detach the field first, then dispose, swallowing any error.
        streamInput = null;

        try { existingInput?.Dispose(); } catch { }

        // Close and dispose of the stream that feeds data to VLC.
        Stream oldStream = decryptingStream;
        // The stream is disposed last because the input disposed just above wraps it. It is null
        // after opening by path, and the null-conditional call then does nothing.
        decryptingStream = null;

        try { oldStream?.Dispose(); } catch { }
    }

    /// <summary>
    /// Starts playback of a file through a cached stream input.
    /// </summary>
    /// <param name="sourcePath">Full path of the media file.</param>
    /// <param name="streamKey">Bytes passed, as a copy, to the stream that reads the file.</param>
    /// <param name="displayTitle">Title shown in the title bar.</param>
    /// <returns>True when playback was started successfully.</returns>
    private bool StartStreamPlayback(string sourcePath, byte[] streamKey, string displayTitle)
    {
        // Pre-read buffer, cleared once the stream has been primed.
        byte[] prefetchBuffer = null;
        MainForm.VerifyProcessIdentity();
        // A null title falls back to a string-table entry. Unlike OpenLocalFile, the title is set
        // before any validation of the path.
        titleLabel.Text = displayTitle ?? StringTable.Get(-879823076);

        try
        {
            // The previous media must be torn down before the fields below are overwritten;
            // otherwise the old media, input and stream would be left undisposed.
            PrepareForMediaChange();
            ReleaseMedia();

            // The stream gets its own clone of the key, so the stream never shares the caller's
            // array.
            decryptingStream = new EncryptedFileStream(sourcePath, (byte[])streamKey.Clone());

            // Pre-read the first portion of the stream, then rewind it.
            try
            {
                // Reads up to 262144 bytes (256 KiB) once to prime the stream, then rewinds so VLC
                // starts from offset 0. The count actually read is not used.
                prefetchBuffer = new byte[262144];
                decryptingStream.Read(prefetchBuffer, 0, prefetchBuffer.Length);
                decryptingStream.Position = 0;
            }
            catch
            {
                // If priming fails, the rewind is still attempted and playback setup continues.
                try { decryptingStream.Position = 0; } catch { }
            }
            finally
            {
                if (prefetchBuffer != null)
                {
                    // Runs whether or not the read succeeded, so the primed bytes never stay in
                    // the buffer.
                    CryptographicOperations.ZeroMemory(prefetchBuffer);
                }
            }

            // The input wraps the stream and the Media reads through the input. Both are kept in
            // fields so ReleaseMedia can dispose them later.
            streamInput = new StreamMediaInput(decryptingStream);
            currentMedia = new Media(libVlc, streamInput, Array.Empty<string>());
            mediaPlayer.Media = currentMedia;

            currentSourcePath = sourcePath;

            // Reset the playback timeline and statistics.
            lastTickMediaSeconds = -1.0;
            lastTickTime = DateTime.MinValue;
            watchedSeconds = 0.0;
            lastSeekTime = DateTime.UtcNow;
            // Loads the saved position for this path; a null result means there is no resume
            // point.
            pendingSeekPosition = UsageHistory.GetSavedValue(currentSourcePath);
            isStopped = false;

            // Start playback.
            TracePlayback(StringTable.Get(-879826145), sourcePath);
            // A false return from Play is turned into an exception so the catch block below does
            // all the cleanup.
            if (!mediaPlayer.Play()) { TracePlaybackFailure(StringTable.Get(-879826155)); throw new InvalidOperationException(StringTable.Get(-879826055)); }

            // Seek to a pending resume point if one was set before playback started.
            if (pendingSeekPosition.HasValue)
            {
                // The pending value is cleared before seeking so it is applied once. A saved point
                // under one second counts as the start: 0.6 becomes 0.0.
                double seekSeconds = pendingSeekPosition.Value;
                pendingSeekPosition = null;
                if (seekSeconds < 1.0) { seekSeconds = 0.0; }
                // The returned task is not awaited; setup continues while the seek runs.
                SeekToAsync(seekSeconds);
            }

            // Apply current volume.
            try { mediaPlayer.Volume = volumeBar.Value; } catch { }

            // Reset and start the progress timer.
            progressSlider.Value = 0;
            // Both time labels show a placeholder until the first tick with a known duration
            // replaces them.
            elapsedLabel.Text = StringTable.Get(-879823439);
            durationLabel.Text = StringTable.Get(-879823439);
            progressTimer.Start();
            UpdatePlayPauseButtons(true);

            controlBar.BringToFront();
            topBar.BringToFront();

            // Defer the refresh so it applies after window activation.
            if (IsHandleCreated && !IsDisposed)
            {
                // BeginInvoke queues OnResizeRefresh behind the current message, while
                // RefreshLayout below also runs right away.
                BeginInvoke(new Action(OnResizeRefresh));
            }

            RefreshLayout();

            return true;
        }
        catch (Exception ex)
        {
            // On failure the timer is stopped, the half-built media is released and the path and
            // resume state are cleared, leaving the form idle. Only the file name, not the full
            // path, goes into the log.
            this.TracePlaybackFailure(StringTable.Get(-879826083));
            try { progressTimer?.Stop(); } catch { }
            this.ReleaseMedia();
            currentSourcePath = null;
            pendingSeekPosition = null;
            isStopped = false;
            try { this.UpdatePlayPauseButtons(false); } catch { }
            this.ShowIdleState();

            Logger.LogError(StringTable.Get(-879826107), ex, null, new Dictionary<string, object>
            {
                [StringTable.Get(-879859469)] = Path.GetFileName(sourcePath ?? "")
            });

            // The exception message is appended to a localized prefix. The method then reports
            // false to its caller.
            MessageBox.Show(StringTable.Get(-879826013) + ex.Message, StringTable.Get(-879825922), MessageBoxButtons.OK, MessageBoxIcon.Error);

            return false;
        }
    }

    /// <summary>
    /// Opens a media file from its path and starts playback.
    /// </summary>
    /// <param name="path">Full path of the media file.</param>
    /// <param name="displayTitle">Title shown in the title bar.</param>
    private void OpenLocalFile(string path, string displayTitle)
    {
        MainForm.VerifyProcessIdentity();
        try
        {
            // A blank path returns before anything changes, so the current media keeps playing.
            if (string.IsNullOrWhiteSpace(path)) { return; }

            titleLabel.Text = displayTitle ?? StringTable.Get(-879823076);

            this.PrepareForMediaChange();
            this.ReleaseMedia();

            // Opens by path, with no stream input. ReleaseMedia has already set streamInput and
            // decryptingStream to null.
            currentMedia = new Media(libVlc, path, FromType.FromPath, Array.Empty<string>());
            mediaPlayer.Media = currentMedia;

            currentSourcePath = path;

            // Reset the playback timeline and statistics.
            lastTickMediaSeconds = -1.0;
            lastTickTime = DateTime.MinValue;
            watchedSeconds = 0.0;
            lastSeekTime = DateTime.UtcNow;
            // Same resume-point and tick-sentinel reset as in StartStreamPlayback.
            pendingSeekPosition = UsageHistory.GetSavedValue(currentSourcePath);
            isStopped = false;

            // Trace before starting playback.
            TracePlayback(StringTable.Get(-879859469), path);

            // Start playback.
            if (!mediaPlayer.Play()) { TracePlaybackFailure(StringTable.Get(-879826155)); throw new InvalidOperationException(StringTable.Get(-879826055)); }

            // Seek to a pending resume point if one exists.
            if (pendingSeekPosition.HasValue)
            {
                double seekSeconds = pendingSeekPosition.Value;
                pendingSeekPosition = null;
                // As in StartStreamPlayback, a resume point under one second is treated as the
                // start.
                if (seekSeconds < 1.0) { seekSeconds = 0.0; }
                SeekToAsync(seekSeconds);
            }

            // Apply current volume.
            try { mediaPlayer.Volume = volumeBar.Value; } catch { }

            // Reset the progress bar and start the timer.
            progressSlider.Value = 0;
            elapsedLabel.Text = StringTable.Get(-879823439);
            durationLabel.Text = StringTable.Get(-879823439);
            progressTimer.Start();

            // Show the playing state.
            UpdatePlayPauseButtons(true);

            if (IsHandleCreated && !IsDisposed)
            {
                // Queues OnSizeChangedRefresh, not OnResizeRefresh as the stream path does, and
                // also refreshes the layout immediately.
                BeginInvoke(new Action(OnSizeChangedRefresh));
            }

            RefreshLayout();
        }
        catch (Exception ex)
        {
            // This catch only traces, shows the idle state and displays the message. It does not
            // release media, stop the timer or clear currentSourcePath as StartStreamPlayback's
            // catch does.
            this.TracePlaybackFailure(StringTable.Get(-879826083));
            this.ShowIdleState();
            MessageBox.Show(StringTable.Get(-879825932) + ex.Message);
        }
    }
    /// <summary>
    /// The second button copies the icon from the first, so both always show the same state. True
    /// shows Pause, meaning playback is running.
    /// </summary>
    private void UpdatePlayPauseButtons(bool isPlaying)
    {
        playButton.SetIcon(isPlaying ? IconButton.ButtonIcon.Pause : IconButton.ButtonIcon.Play);
        playButton.Invalidate();

        if (secondPlayButton != null)
        {
            secondPlayButton.SetIcon(playButton.GetIcon());
            secondPlayButton.Invalidate();
        }
    }
    /// <summary>
    /// Converts the player's length from milliseconds to seconds, e.g. 90500 becomes 90.5. A null
    /// player, a non-positive length or any exception gives 0.0, which callers read as an unknown
    /// duration.
    /// </summary>
    private double GetDurationSeconds()
    {
        try
        {
            long ms = mediaPlayer?.Length ?? 0;

            if (ms <= 0) return 0.0;
            return (ms / 1000.0);
        }
        catch
        {
            return 0.0;
        }
    }
    /// <summary>
    /// Same conversion for the current position: 0.0 when the player is null, the time is
    /// non-positive or the call throws.
    /// </summary>
    private double GetCurrentSeconds()
    {
        try
        {
            long ms = mediaPlayer?.Time ?? 0;

            if (ms <= 0) return 0.0;
            return (ms / 1000.0);
        }
        catch
        {
            return 0.0;
        }
    }
    /// <summary>
    /// Negative targets are clamped to 0, with no upper clamp. The cast truncates, so 12.3456
    /// seconds becomes 12345 ms.
    /// </summary>
    private void SetPlaybackTime(double seconds)
    {
        try
        {
            if (mediaPlayer == null) return;

            if (seconds < 0) seconds = 0;

            mediaPlayer.Time = (long)(seconds * 1000.0);
        }
        catch { }
    }
    /// <summary>
    /// Each tick refreshes the time labels, adds to watchedSeconds, saves progress every five
    /// seconds and moves the slider. Nothing runs while the duration is unknown (0).
    /// </summary>
    private void OnProgressTimerTick(object sender, EventArgs e)
    {
        try
        {
            double total = GetDurationSeconds();
            double current = GetCurrentSeconds();

            if (total <= 0) return;

            elapsedLabel.Text = MainForm.FormatTime(current);
            durationLabel.Text = MainForm.FormatTime(total);

            try
            {
                DateTime now = DateTime.UtcNow;
                if (mediaPlayer != null)
                {
                    if (mediaPlayer.IsPlaying && !isDraggingSlider && !isInBackground)
                    {
                        // Time counts as watched only when both the wall-clock gap and the media
                        // gap lie strictly between 0 and 5 seconds. Example: one second later the
                        // media moved 0.98 s, so 0.98 is added; a 60-second seek is ignored.
                        if (lastTickTime != DateTime.MinValue && lastTickMediaSeconds >= 0)
                        {
                            TimeSpan wallDelta = now - lastTickTime;
                            double wallSeconds = wallDelta.TotalSeconds;
                            double mediaDelta = current - lastTickMediaSeconds;
                            if (wallSeconds > 0 && wallSeconds < 5.0 && mediaDelta > 0 && mediaDelta < 5.0)
                            {
                                watchedSeconds += mediaDelta;
                            }
                        }
                    }
                    // The baseline moves on every tick, even when nothing was counted. After a
                    // pause, drag or background spell, the next delta is measured from here rather
                    // than spanning the gap.
                    lastTickTime = now;
                    lastTickMediaSeconds = current;
                }
                else
                {
                    // Player invalid: reset so the next second does not count the gap as playback.
                    lastTickTime = now;
                    lastTickMediaSeconds = current;
                }
            }
            catch { }

            // Save the playback progress every 5 seconds of playback.
            try
            {
                // Saves only while playing, not dragging and past the first second, at most once
                // per five wall-clock seconds. A failed save is logged, and lastSaveTime still
                // advances so the next attempt waits another five seconds.
                if (mediaPlayer != null && mediaPlayer.IsPlaying)
                {
                    DateTime saveWall = DateTime.UtcNow;
                    var sinceLast = saveWall - lastSaveTime;
                    if (sinceLast.TotalSeconds >= 5.0
                        && !isDraggingSlider
                        && current > 1.0)
                    {
                        try { UsageHistory.SaveValue(currentSourcePath, current, total); }
                        catch (Exception exHist) { Logger.LogError(StringTable.Get(-879825963), exHist, null, null); }
                        lastSaveTime = saveWall;
                    }
                }
            }
            catch { }

            // Update progress bar (when not dragging)
            if (!isDraggingSlider)
            {
                // Maps position to slider units and clamps the result. Example: 30 s of 120 s with
                // Maximum 1000 gives 250.
                int value = (int)Math.Round((current / total) * progressSlider.Maximum);
                value = Math.Max(progressSlider.Minimum, Math.Min(progressSlider.Maximum, value));
                progressSlider.Value = value;
            }
        }
        catch { }
    }
    /// <summary>
    /// Updates the progress slider value from a client X coordinate.
    /// </summary>
    /// <param name="clientX">Mouse X coordinate relative to the progress slider.</param>
    private void SetSliderFromClientX(int clientX)
    {
        // An 8-pixel margin on each side is excluded from the track. Example: width 216 gives
        // inner 200; clientX 108 clamps to 100, a fraction of 0.5, so 500 on a 0–1000 slider.
        try
        {
            const int margin = 8;

            int trackWidth = Math.Max(1, progressSlider.ClientSize.Width);
            int inner = Math.Max(1, trackWidth - margin - margin);
            int clamped = Math.Max(0, Math.Min(inner, clientX - margin));
            double fraction = (double)clamped / (double)inner;

            int value = progressSlider.Minimum + (int)Math.Round(fraction * (progressSlider.Maximum - progressSlider.Minimum));
            value = Math.Max(progressSlider.Minimum, Math.Min(progressSlider.Maximum, value));
            // Skips the assignment when the value would not change.
            if (progressSlider.Value == value) return;
            progressSlider.Value = value;
        }
        catch
        {
            // Ignore transient paint/range errors.
        }
    }
    /// <summary>
    /// Performs seek request when the selected progress value changes.
    /// </summary>
    private void SeekToSliderValue()
    {
        try
        {
            double total = GetDurationSeconds();
            if (total <= 0) return;

            // Example: slider 250 of Maximum 1000 on a 120 s media gives 30 s.
            double targetSeconds = ((double)progressSlider.Value / (double)progressSlider.Maximum) * total;
            // When stopped or not playing, playback restarts and the seek runs on a pool thread
            // after Play. isStopped is cleared even if that branch is skipped, and the code then
            // falls through to a direct time set.
            if (isStopped || (mediaPlayer is not null && !mediaPlayer.IsPlaying))
            {
                isStopped = false;

                if ((mediaPlayer is not null)
                    && (currentMedia is not null)
                    && (!isInBackground))
                {
                    mediaPlayer.Play();

                    _ = Task.Run(() => SeekToAsync(targetSeconds));

                    return;
                }
            }

            SetPlaybackTime(targetSeconds);
        }
        catch { }
    }
    private void ShowSeekPreview()
    {
        try
        {
            // The preview exists only while the slider is being dragged.
            if (!isDraggingSlider) return;

            double total = GetDurationSeconds();
            if (total <= 0) return;

            double targetSeconds = ((double)progressSlider.Value / (double)progressSlider.Maximum) * total;

            if (seekPreviewLabel == null)
            {
                // The label is created once, lazily, and added to contentPanel. Later calls reuse
                // it.
                seekPreviewLabel = new Label
                {
                    AutoSize = true,
                    BackColor = Color.FromArgb(60, 60, 60),
                    ForeColor = Color.White,
                    Font = new Font(StringTable.Get(-879837255), 9F, FontStyle.Regular),
                    Padding = new Padding(4, 2, 4, 2),
                    Visible = false
                };
                contentPanel.Controls.Add(seekPreviewLabel);
            }

            seekPreviewLabel.Text = MainForm.FormatTime(targetSeconds);
            seekPreviewLabel.Visible = true;

            int margin = 8;
            int trackWidth = Math.Max(1, progressSlider.ClientSize.Width);
            int innerWidth = Math.Max(1, trackWidth - margin - margin);
            double frac = (double)(progressSlider.Value - progressSlider.Minimum) / (double)(progressSlider.Maximum - progressSlider.Minimum);
            // Uses the same 8-pixel margin as SetSliderFromClientX, so the label sits centred over
            // the knob.
            int knobContainerX = margin + (int)Math.Round(frac * innerWidth);

            // The label is kept inside contentPanel horizontally and placed 4 pixels above the
            // slider, never above the panel's top edge.
            int labelX = progressSlider.Left + knobContainerX - seekPreviewLabel.Width / 2;
            if (labelX < 0) labelX = 0;
            if (labelX + seekPreviewLabel.Width > contentPanel.Width)
                labelX = contentPanel.Width - seekPreviewLabel.Width;

            int labelY = progressSlider.Top - seekPreviewLabel.Height - 4;
            if (labelY < 0) labelY = 0;

            seekPreviewLabel.Location = new Point(labelX, labelY);
            seekPreviewLabel.BringToFront();
        }
        catch { }
    }
    private void HideSeekPreview()
    {
        try
        {
            if (seekPreviewLabel == null) return;

            // Only hides the label; it stays in contentPanel for the next drag.
            seekPreviewLabel.Visible = false;
        }
        catch { }
    }
    /// <summary>
    /// Toggles playback between play and pause states.
    /// </summary>
    private void TogglePlayPause()
    {
        try
        {
            // Play/pause is ignored while in background mode.
            if (isInBackground) return;

            if (mediaPlayer == null) return;

            if (mediaPlayer.IsPlaying)
            {
                mediaPlayer.Pause();
                // This flag records a pause the user chose, as distinct from
                // isPausedForBackground.
                isPausedByUser = true;
                try
                {
                    Logger.LogInfo(StringTable.Get(-879826381), null, null);
                }
                catch { }
                this.UpdatePlayPauseButtons(false);
            }
            else
            {
                // Reopen the media source if it was released.
                if ((currentMedia is null) && (!string.IsNullOrWhiteSpace(filePath)))
                {
                    if (Path.GetExtension(filePath).Equals(StringTable.Get(-879861363), StringComparison.OrdinalIgnoreCase))
                    {
                        BeginInvoke(new Action(async delegate {
                            await OpenDeferredFileAsync(filePath!, fileName);
                        }));

                        return;
                    }

                    this.OpenLocalFile(filePath!, fileName);
                }

                // Restart from the beginning when stopped or at the end.
                try
                {
                    double total = GetDurationSeconds();
                    double cur = GetCurrentSeconds();
                    // Restarts from zero when stopped or within the last second. Example: total
                    // 120, cur 119.3 ≥ 119, so the position goes to 0.
                    if (isStopped || (total > 0 && cur >= total - 1.0))
                    {
                        isStopped = false;
                        SetPlaybackTime(0.0);
                    }
                }
                catch { }

                // isPausedByUser is cleared only after Play is called.
                mediaPlayer.Play();
                isPausedByUser = false;
                try
                {
                    Logger.LogInfo(StringTable.Get(-879826407), null, null);
                }
                catch { }
                this.UpdatePlayPauseButtons(true);
            }
        }
        catch { }
    }
    /// <summary>
    /// Called with mouse coordinates. While the bar is visible, moves under one pixel in both axes
    /// return early so jitter does not restart the hide countdown.
    /// </summary>
    private void ShowControlBar(float x, float y)
    {
        // Guard against disposed or empty control-bar references.
        if ((controlBar is null)
            || (controlBar.IsDisposed))
        {
            return;
        }

        // Only show the bar in fullscreen.
        if (!isFullscreen) return;

        try
        {
            // Ignore sub-pixel jitter when control bar is already visible.
            if (!controlBar.Visible)
            {
                lastMouseX = x;
                lastMouseY = y;
            }
            else if ((Math.Abs(x - lastMouseX) < 1f)
                && (Math.Abs(y - lastMouseY) < 1f))
            {
                return;
            }
            else
            {
                lastMouseX = x;
                lastMouseY = y;
            }

            // Make the fullscreen control bar visible.
            controlBar.Visible = true;
            controlBar.BringToFront();
            this.Cursor = Cursors.Default;

            if (videoView is not null)
            {
                videoView.Cursor = Cursors.Default;
            }

            // Arm the auto-hide timer.
            if (controlBarHideTimer is null)
            {
                // The timer is created by whichever ShowControlBar overload runs first, and only
                // that overload's Tick handler is ever attached.
                controlBarHideTimer = new System.Windows.Forms.Timer
                {
                    Interval = hideDelayMs
                };

                controlBarHideTimer.Tick += OnControlBarHideTimerTick;
            }

            // Stop then Start restarts the countdown, so each call gives a full hideDelayMs before
            // the bar hides.
            controlBarHideTimer.Stop();
            controlBarHideTimer.Interval = hideDelayMs;
            controlBarHideTimer.Start();
        }
        catch
        {
        }
    }
    /// <summary>
    /// Same as the coordinate overload, minus the jitter check. Every call re-shows the bar and
    /// restarts the countdown.
    /// </summary>
    private void ShowControlBar()
    {
        // Guard against disposed or empty control-bar references.
        if ((controlBar is null)
            || (controlBar.IsDisposed))
        {
            return;
        }

        // Only show the bar in fullscreen.
        if (!isFullscreen) return;

        try
        {
            // Make the fullscreen control bar visible.
            controlBar.Visible = true;
            controlBar.BringToFront();
            this.Cursor = Cursors.Default;

            if (videoView is not null)
            {
                videoView.Cursor = Cursors.Default;
            }

            // Arm the auto-hide timer.
            if (controlBarHideTimer is null)
            {
                controlBarHideTimer = new System.Windows.Forms.Timer
                {
                    Interval = hideDelayMs
                };

                // The inline handler hides the bar only while still fullscreen and not dragging
                // the slider. Otherwise the bar stays until the next arm.
                controlBarHideTimer.Tick += delegate (object? sender, EventArgs e) {
                    try
                    {
                        // Ignore timer ticks after leaving fullscreen.
                        if (!isFullscreen) return;

                        // Keep the control bar visible while the progress slider is in use.
                        if (isDraggingSlider) return;

                        // Hide the control bar when inactivity remains.
                        controlBar.Visible = false;
                    }
                    catch
                    {
                    }
                };
            }

            controlBarHideTimer.Stop();
            controlBarHideTimer.Interval = hideDelayMs;
            controlBarHideTimer.Start();
        }
        catch
        {
        }
    }
    private void StartCursorPolling()
    {
        if (cursorPollTimer == null)
        {
            // The 50 ms timer is created once and reused by later fullscreen entries.
            cursorPollTimer = new System.Windows.Forms.Timer
            {
                Interval = 50
            };

            cursorPollTimer.Tick += PollCursorPosition;
        }
        // A sentinel no real cursor position matches, set each time polling starts.
        lastCursorPosition = new Point(int.MinValue, int.MinValue);
        cursorPollTimer.Start();
    }
    private void StopCursorPolling()
    {
        try
        {
            if (cursorPollTimer != null)
            {
                // Only stops the timer; it is kept for reuse.
                cursorPollTimer.Stop();
                return;
            }
        }
        catch
        {
        }
    }
    private void ToggleFullscreen()
    {
        if (!isFullscreen)
        {
            // Bounds and window state are saved before the form turns borderless and maximized, so
            // leaving fullscreen can restore them.
            normalBounds = base.Bounds;
            previousWindowState = base.WindowState;
            base.TopMost = true;
            base.FormBorderStyle = FormBorderStyle.None;
            base.WindowState = FormWindowState.Maximized;
            isFullscreen = true;

            StartCursorPolling();

            controlBar.Visible = true;
            controlBar.BringToFront();

            // Show the control bar and arm its auto-hide timer.
            ShowControlBar();
        }
        else
        {
            // The window state is restored before the saved bounds are applied. The border style
            // stays None in both branches.
            base.WindowState = previousWindowState;
            base.FormBorderStyle = FormBorderStyle.None;
            base.Bounds = normalBounds;
            if (controlBarHideTimer is not null)
            {
                try { controlBarHideTimer.Stop(); } catch { }
            }

            // In windowed mode the bar is always visible and docked at the bottom, and the hide
            // timer is stopped so it cannot hide the bar later.
            controlBar.Visible = true;
            if (controlBar is not null
                && (!controlBar.IsDisposed))
            {
                controlBar.Dock = DockStyle.Bottom;
                controlBar.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            }
            base.TopMost = false;
            isFullscreen = false;

            StopCursorPolling();

            // Keep the control bar docked at the bottom in windowed mode.
            controlBar.Visible = true;
            controlBar.Dock = DockStyle.Bottom;
            controlBar.BringToFront();
        }
        controlBar.BringToFront();
        popupPanel.BringToFront();
        // The popup was positioned against the old layout, so it is closed if open;
        // TogglePopupPanel hides a visible panel.
        if (popupPanel.Visible)
        {
            TogglePopupPanel();
        }
        // The top bar is shown only in windowed mode. Capture exclusion and layout are reapplied
        // after every switch.
        topBar.Visible = !isFullscreen;

        TryApplyCaptureExclusion();
        RefreshLayout();
    }
    /// <summary>
    /// Pauses playback and shows the overlay when the player is sent to the background.
    /// </summary>
    private void EnterBackgroundMode(string reason)
    {
        DateTime now;
        if ((base.IsDisposed)
            || (base.Disposing))
        {
            return;
        }

        // Calls from other threads are re-queued on the UI thread, and any failure to queue is
        // ignored.
        if (base.InvokeRequired)
        {
            try
            {
                base.BeginInvoke(new Action(() => EnterBackgroundMode(reason)));
            }
            catch
            {
            }

            return;
        }

        try
        {
            now = DateTime.Now;
            Logger.LogWarning(StringTable.Get(-879826432), null, new Dictionary<string, object>
            {
                [StringTable.Get(-879826334)] = reason ?? "",
                [StringTable.Get(-879826339)] = mediaPlayer?.IsPlaying ?? false,
                [StringTable.Get(-879866086)] = now.ToString(StringTable.Get(-879826355))
            }, null);
        }
        catch
        {
        }

        // isInBackground is set even when the player is not playing, which blocks
        // TogglePopupPanel's neighbours TogglePlayPause and the slider resume path.
        isInBackground = true;
        // Pauses only a playing player, and only once. The flag records that this pause came from
        // background mode.
        if (!isPausedForBackground)
        {
            try
            {
                if ((mediaPlayer is not null) && mediaPlayer.IsPlaying)
                {
                    mediaPlayer.SetPause(true);
                    isPausedForBackground = true;
                }
            }
            catch
            {
            }
        }

        try {
            overlayPanel?.ShowMessage(true, string.IsNullOrWhiteSpace(reason) ? StringTable.Get(-879826254) : reason);
        } catch { }

        // The 8-second timer is created once. Its handler keeps the reason from the first call, so
        // later calls restart the countdown but pass that first reason.
        if (backgroundTimer is null)
        {
            backgroundTimer = new System.Windows.Forms.Timer
            {
                Interval = 8000
            };
            backgroundTimer.Tick += delegate (object? sender, EventArgs e) {
                OnBackgroundTimerTick(reason);
            };
        }

        try
        {
            backgroundTimer?.Stop();
        }
        catch
        {
        }

        try
        {
            backgroundTimer?.Start();
        }
        catch
        {
        }
    }
    /// <summary>
    /// Returns true for a terminal-server session or when a string-table-named environment variable
    /// starts with a string-table prefix. Any exception gives false.
    /// </summary>
    private static bool IsRemoteSession()
    {
        try
        {
            if (SystemInformation.TerminalServerSession)
            {
                return true;
            }

            string env = Environment.GetEnvironmentVariable(StringTable.Get(-879826276));
            if (string.IsNullOrWhiteSpace(env)) env = "";
            if (env.StartsWith(StringTable.Get(-879826302), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        catch
        {
        }
        return false;
    }
    /// <summary>
    /// Toggles the popup panel above the volume button.
    /// </summary>
    private void TogglePopupPanel()
    {
        bool next = !popupPanel.Visible;
        popupPanel.Visible = next;
        if (next)
        {
            // The button's origin is converted to screen and then to form coordinates. The popup
            // is centred on it and placed 4 pixels above the control bar; a 40-pixel button and a
            // 60-pixel popup give Left = local.X − 10.
            Point btnScreen = volumeButton.PointToScreen(Point.Empty);
            Point local = this.PointToClient(btnScreen);
            popupPanel.Left = local.X + (volumeButton.Width - popupPanel.Width) / 2;
            popupPanel.Top = controlBar.Top - popupPanel.Height - 4;
            popupPanel.BringToFront();

            // Opening restarts the popup's timer from zero, and closing stops it.
            if (volumePopupTimer != null)
            {
                volumePopupTimer.Stop();
                volumePopupTimer.Start();
            }
        }
        else if (volumePopupTimer != null)
        {
            volumePopupTimer.Stop();
        }
    }
}
