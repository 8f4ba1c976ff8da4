using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Enters fullscreen; isFullscreen is the fullscreen flag. The fields saved below are what
    /// ExitFullscreen restores, so a saved field must be restored there.
    /// </summary>
    private void EnterFullscreen()
    {
        // اگر قبلاً Fullscreen هستیم، دیگه کارت رو تکرار نکن
        if (isFullscreen)
            return;

        // اگر IMAX فعال بوده؛ قبل از ورود به FullScreen خاموشش کن تا حالت‌ها تداخل نکنند.
        if (isImaxMode)
        {
            // Leaves IMAX mode first so the two layouts are never active together; a failure
            // in the toggle is ignored and fullscreen continues.
            try { ToggleImaxMode(); } catch { }
        }

        // حالت قبل از فول‌اسکرین را نگه می‌داریم تا بعد از خروج دقیقاً برگردیم
        isFullscreen = true;
        // The snapshot must be taken before any property below changes, or Exit would restore the
        // fullscreen values.
        normalBounds = base.Bounds;
        // wasTopMost holds the TopMost value, not the window state, and Exit writes it back to
        // TopMost.
        wasTopMost = base.TopMost;
        controlsWereVisible = controlsPanel.Visible;
        titleBarWasVisible = titleBarPanel.Visible;
        normalMinimumSize = this.MinimumSize;
        titleBarHeight = titleBarPanel.Height;
        videoDock = videoView.Dock;
        videoBounds = videoView.Bounds;

        // Forces Normal so ClientSize and Bounds can be set; a maximized window would ignore them.
        base.WindowState = FormWindowState.Normal;
        base.TopMost = true;

        // پنجره را کمی بزرگ‌تر کن و مطمئن شو هدر دیده میشه و از روی ویدئو نیست
        const int minClientW = 480;
        const int minClientH = 270;
        int extraH = controlsPanel.Height;
        // Client area is the 16:9 video block plus the playlist panel and the header. For example,
        // a 60px panel and a 40px header give 480x370.
        base.ClientSize = new Size(minClientW, minClientH + extraH + headerPanel.Height);

        // جلوگیری از resize شدن، بعد از ورود به فول‌اسکرین
        this.MinimumSize = base.ClientSize;

        // ویدئو را در فضای بالای Controls قرار بده
        videoView.Dock = DockStyle.None;
        int headerBottom = headerPanel.Height;

        // ویدئو را بدون نوار کنترل، ولی زیر هدر قرار بده
        videoView.Bounds = new Rectangle(0, headerBottom, minClientW, minClientH);

        // نوار پایین فعلی را جمع کن
        titleBarPanel.Visible = false;
        // Undocking and zero height keep the hidden bar from taking space when the layout runs.
        titleBarPanel.Dock = DockStyle.None;
        titleBarPanel.Height = 0;

        // هدر را نشان بده
        headerPanel.Visible = true;
        headerPanel.BringToFront();

        // عنوان فایل فعلی
        headerLabel.Text = sourceName;

        // Panel Playlist را نشان بده
        controlsPanel.Visible = true;
        if (bottomStripPanel != null) bottomStripPanel.Visible = false; // پنل قدیمی مخفی می‌شود

        titleBarLabel.Visible = false;
        minimizeButton.Visible = false;
        // نوار ابزار جدید (پایین) در FullScreen نباید نمایش داده شود
        if (settingsButton != null) settingsButton.Visible = false;
        if (leftButtonFlow != null)
        {
            // Hides every button in the flow, then shows only the ones meant for fullscreen.
            foreach (System.Windows.Forms.Control c in leftButtonFlow.Controls) c.Visible = false;
            if (fullscreenPlayPauseButton != null) fullscreenPlayPauseButton.Visible = true;
        }

        if (rightButtonFlow != null)
        {
            foreach (System.Windows.Forms.Control c in rightButtonFlow.Controls) c.Visible = false;
            if (fullscreenExitButton != null) fullscreenExitButton.Visible = true;
            if (fullscreenCloseButton != null) fullscreenCloseButton.Visible = true;
            // در FullScreen نباید نوار ابزار پایین نمایش داده شود
            if (settingsButton != null) settingsButton.Visible = false;
        }

        // مطمئن شو Resize مجدد بعد از قرارگیری کنترل‌ها انجام شده
        try { LayoutVideo(); } catch { }
    }

    /// <summary>
    /// Does nothing unless fullscreen is active, so a repeated exit call cannot restore stale
    /// bounds.
    /// </summary>
    private void ExitFullscreen()
    {
        if (!isFullscreen)
            return;

        isFullscreen = false;

        // هدر را دوباره مخفی کن
        headerPanel.Visible = false;

        // چیزی که قبل از فول‌اسکرین بود را برگردان
        base.TopMost = wasTopMost;
        // WindowState را همیشه Normal می‌گذاریم تا هرگز maximize یا minimize نماند
        base.WindowState = FormWindowState.Normal;
        // Bounds را مستقیماً برگردان
        base.Bounds = normalBounds;

        // حداقل اندازه
        if (normalMinimumSize != Size.Empty) this.MinimumSize = normalMinimumSize;

        // کنترل‌های ویدئو و پایین را برگردان
        videoView.Dock = videoDock;
        videoView.Bounds = videoBounds;

        controlsPanel.Visible = controlsWereVisible;

        // نوار بالا
        titleBarPanel.Dock = DockStyle.Top;
        // Falls back to 40px when the saved height was zero, so the bar is never restored
        // invisible.
        titleBarPanel.Height = titleBarHeight > 0 ? titleBarHeight : 40;
        titleBarPanel.Visible = titleBarWasVisible;

        if (bottomStripPanel != null) bottomStripPanel.Visible = false;
        if (leftButtonFlow != null) foreach (System.Windows.Forms.Control c in leftButtonFlow.Controls) c.Visible = true;
        if (rightButtonFlow != null) foreach (System.Windows.Forms.Control c in rightButtonFlow.Controls) c.Visible = true;
        if (fullscreenPlayPauseButton != null) fullscreenPlayPauseButton.Visible = false;
        if (fullscreenExitButton != null) fullscreenExitButton.Visible = false;
        if (fullscreenCloseButton != null) fullscreenCloseButton.Visible = false;
        titleBarLabel.Visible = true;
        minimizeButton.Visible = true;
        // نوار ابزار پایین را در حالت عادی دوباره مخفی نگه دار
        if (settingsButton != null) settingsButton.Visible = false;

        try { LayoutVideo(); } catch { }
    }

    private void OnExitFullscreenClick(object sender, System.EventArgs e)
    {
        ExitFullscreen();
    }

    /// <summary>
    /// Turns the client area's outer 8px into resize handles. The result is replaced only when the
    /// default hit test returns 1 (client area); every other result passes through unchanged.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        const int WM_NCHITTEST = 0x0084;

        if (m.Msg == WM_NCHITTEST)
        {
            base.WndProc(ref m);
            if ((int)m.Result == 1)
            {
                const int border = 8;
                // The low and high words of LParam are the cursor's screen X and Y; the Point(int)
                // constructor splits them that way. Only the low 32 bits are taken: a negative Y
                // makes the value too large for ToInt32 in a 64-bit process.
                var cursorPos = new Point((int)m.LParam.ToInt64()); // LParam contains cursor position
                var client = PointToClient(new Point(cursorPos.X, cursorPos.Y));

                bool left = client.X <= border;
                bool right = client.X >= ClientSize.Width - border;
                bool top = client.Y <= border;
                bool bottom = client.Y >= ClientSize.Height - border;

                // Corners first
                if (left && top)
                {
                    m.Result = (IntPtr)13; // HTTOPLEFT
                    return;
                }
                if (right && top)
                {
                    m.Result = (IntPtr)14; // HTTOPRIGHT
                    return;
                }
                if (left && bottom)
                {
                    m.Result = (IntPtr)16; // HTBOTTOMLEFT
                    return;
                }
                if (right && bottom)
                {
                    m.Result = (IntPtr)17; // HTBOTTOMRIGHT
                    return;
                }

                // Edges
                if (left) { m.Result = (IntPtr)10; return; } // HTLEFT
                if (right) { m.Result = (IntPtr)11; return; } // HTRIGHT
                if (top) { m.Result = (IntPtr)12; return; } // HTTOP
                if (bottom) { m.Result = (IntPtr)15; return; } // HTBOTTOM
            }
            // Returns here so the message is not processed a second time below.
            return;
        }

        base.WndProc(ref m);
    }

    /// <summary>
    /// Form-level key handling. Unlike ProcessCmdKey it has no Up/Down volume keys and no reconnect
    /// check.
    /// </summary>
    private void HandleKeyDown(object sender, KeyEventArgs e)
    {
        // فاصله (Space) = Play/Pause (بدون وابستگی به Button.Focus)
        if (e.KeyCode == Keys.Space)
        {
            TogglePlayPause();
            e.Handled = true;
            return;
        }
        // Right = جلو 10 ثانیه
        if (e.KeyCode == Keys.Right)
        {
            SeekBy(10);
            e.Handled = true;
        }
        // Left = عقب 10 ثانیه
        else if (e.KeyCode == Keys.Left)
        {
            SeekBy(-10);
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.F || e.KeyCode == Keys.Enter)
        {
            // F and Enter both toggle the IMAX layout.
            ToggleImaxMode();
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Escape && isImaxMode)
        {
            ToggleImaxMode();
            e.Handled = true;
        }
    }

    /// <summary>
    /// پشتیبانی از میانبرها در حالت‌هایی که فوکوس روی کنترل‌های داخلی است و KeyDown فرم دریافت نمی‌شود.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        try
        {
            // While reconnecting, every key gets default handling and no shortcut fires.
            if (isErrorShown) return base.ProcessCmdKey(ref msg, keyData);
            // Masking to the low 16 bits drops the modifier flags, so Shift+Space or Ctrl+Right
            // fire the same shortcut.
            var key = keyData & Keys.KeyCode;

            if (key == Keys.Space) { TogglePlayPause(); return true; }
            if (key == Keys.Right) { SeekBy(10); return true; }
            if (key == Keys.Left) { SeekBy(-10); return true; }
            if (key == Keys.Up) { ChangeVolume(5); return true; }
            if (key == Keys.Down) { ChangeVolume(-5); return true; }
            if (key == Keys.F || key == Keys.Enter) { ToggleImaxMode(); return true; }
            if (key == Keys.Escape && isImaxMode) { ToggleImaxMode(); return true; }
        }
        catch { }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Seeks relative to the current time, in seconds.
    /// </summary>
    private void SeekBy(double seconds)
    {
        try
        {
            double current = GetTimeSeconds();
            double duration = GetDurationSeconds();
            // Without a known duration the target could not be clamped, so the seek is skipped.
            if (duration <= 0) return; // اگر duration نداریم، seek بی‌معناست
            // Keeps the target within [0, duration]. At 5s, seeking -10 goes to 0; at 95s of 100s,
            // +10 goes to 100.
            double target = Math.Max(0, Math.Min(duration, current + seconds));
            SeekTo(target);
        }
        catch { }
    }

    // Vol -+ کلید

    private void ChangeVolume(int delta)
    {
        try
        {
            // Current Vol (اگر موجود نبود، پیش‌فرض 50)
            int current = 50;
            try
            {
                if (mediaPlayer != null)
                    current = mediaPlayer.Volume;
            }
            catch { }

            // Clamps volume to 0..100. From 98, +5 gives 100.
            int volume = Math.Max(0, Math.Min(100, current + delta));

            try
            {
                if (mediaPlayer != null)
                    mediaPlayer.Volume = volume;
            }
            catch { }

            // Clamps again to the track bar's own range, because setting Value outside
            // Minimum..Maximum throws.
            try { volumeTrackBar.Value = Math.Max(volumeTrackBar.Minimum, Math.Min(volumeTrackBar.Maximum, volume)); } catch { }

            // Icon 5-state را نیز هماهنگ کن
            volumeButton.SetIcon((volume == 0) ? IconButton.ButtonIcon.Muted : IconButton.ButtonIcon.Volume);
            volumeButton.Invalidate();
        }
        catch { }
    }

    /// <summary>
    /// Rounds to whole seconds. NaN, infinity and negative input give 00:00. For example, 3725
    /// gives "1:02:05" and 65 gives "01:05".
    /// </summary>
    internal static string FormatTime(double time)
    {
        if (double.IsNaN(time) || double.IsInfinity(time))
            return "00:00";

        int wholeSeconds = Math.Max(0, (int)Math.Round(time));

        int hours = wholeSeconds / 3600;
        int minutes = (wholeSeconds % 3600) / 60;
        int seconds = wholeSeconds % 60;

        if (hours > 0)
            return $"{hours}:{minutes:00}:{seconds:00}";
        else
            return $"{minutes:00}:{seconds:00}";
    }

    private void LayoutOverlay()
    {
        // Positions the playback panel along the bottom edge; it is only done in IMAX mode.
        if (controlsPanel == null || controlsPanel.IsDisposed) return;

        // فقط وقتی در IMAX فعال باشد نمایش داده می‌شود
        if (!isImaxMode)
            return;

        controlsPanel.Dock = DockStyle.None;
        controlsPanel.Anchor = AnchorStyles.Left | AnchorStyles.Bottom | AnchorStyles.Right;
        controlsPanel.Left = 0;
        controlsPanel.Width = this.ClientSize.Width;
        controlsPanel.Top = this.ClientSize.Height - controlsPanel.Height;

        controlsPanel.BringToFront();
        // نوار ابزار IMAX همیشه روی نوار پخش باشد
        if (volumePopup != null) volumePopup.BringToFront();
        titleBarPanel?.BringToFront();
    }

    /// <summary>
    /// Exactly one layout runs: fullscreen takes priority over IMAX, and windowed is the
    /// fallback. The overlay and quick controls are updated afterwards in every mode.
    /// </summary>
    private void LayoutVideo()
    {
        if (videoView == null || videoView.IsDisposed) return;

        if (isFullscreen)
            LayoutFullscreen();
        else if (isImaxMode)
            LayoutImaxMode();
        else
            LayoutWindowed();

        // نمایش یا مخفی کردن نوار پخش IMAX
        LayoutOverlay();

        // نمایش یا مخفی کردن کنترل‌های سریع بر اساس حالت نمایش
        LayoutVideoLayers();
    }

    private void LayoutWindowed()
    {
        if (videoView == null || videoView.IsDisposed || controlsPanel == null || titleBarPanel == null) return;

        // Video را دقیقاً فضای بین Header و نوارهای کنترل قرار بده
        int headerBottom = (titleBarPanel != null && titleBarPanel.Visible) ? titleBarPanel.Bottom : 0;

        int effectiveBottom = base.ClientSize.Height;

        if (controlsPanel != null)
            if (controlsPanel.Visible)
                effectiveBottom = Math.Min(effectiveBottom, controlsPanel.Top);

        if (bottomStripPanel != null && bottomStripPanel.Visible)
            effectiveBottom = Math.Min(effectiveBottom, bottomStripPanel.Top);

        int availableH = effectiveBottom - headerBottom;
        int availableW = base.ClientSize.Width;

        // Returns when no space is left, such as a minimized window, so no zero or negative size
        // is applied.
        if (availableW <= 0 || availableH <= 0) return;

        // پهنا را ثابت می‌گیریم و ارتفاع را طبق 16:9 محاسبه می‌کنیم.
        int w = availableW;
        // Fits 16:9 by width first. At 1280 wide the height is 720; if only 600 is available, the
        // height becomes 600 and the width round(600*16/9) = 1067.
        int h = (int)Math.Round(w / (16f / 9f));

        // اگر ارتفاع کل فضا از حالت 16:9 کوتاه‌تر بود، متناسب با فضای موجود محدود کن
        if (h > availableH)
        {
            h = availableH;
            w = (int)Math.Round(h * (16f / 9f));
        }

        // مرکزینگ کامل
        int x = (availableW - w) / 2;
        // Centers the video in the free space below the header offset.
        int y = headerBottom + (availableH - h) / 2;

        videoView.Bounds = new Rectangle(x, y, w, h);
    }

    private void LayoutImaxMode()
    {
        if (videoView == null || videoView.IsDisposed) return;

        int effectiveBottom = base.ClientSize.Height;

        if (bottomStripPanel != null)
            if (bottomStripPanel.Visible)
                effectiveBottom = Math.Min(effectiveBottom, bottomStripPanel.Top);

        // In IMAX mode the video starts at the top of the client area; only a visible bottom
        // strip limits the bottom.
        int headerBottom = 0;
        int availableH = effectiveBottom - headerBottom;
        int availableW = base.ClientSize.Width;

        if (availableW <= 0 || availableH <= 0) return;

        int w = availableW;
        int h = (int)Math.Round(w / (16f / 9f));

        if (h > availableH)
        {
            h = availableH;
            w = (int)Math.Round(h * (16f / 9f));
        }

        int x = (availableW - w) / 2;
        int y = headerBottom + (availableH - h) / 2;

        videoView.Bounds = new Rectangle(x, y, w, h);
    }

    private void LayoutFullscreen()
    {
        if (videoView == null || videoView.IsDisposed || controlsPanel == null) return;

        int headerBottom = (headerPanel != null && headerPanel.Visible) ? headerPanel.Bottom : 0;

        int effectiveBottom = base.ClientSize.Height;

        if (controlsPanel != null && controlsPanel.Visible)
            effectiveBottom = Math.Min(effectiveBottom, controlsPanel.Top);

        if (bottomStripPanel != null && bottomStripPanel.Visible)
            effectiveBottom = Math.Min(effectiveBottom, bottomStripPanel.Top);

        int clientW = base.ClientSize.Width;
        int availableH = effectiveBottom - headerBottom;
        if (clientW <= 0 || availableH <= 0)
            return;

        // pick a safe width = client width
        int w = clientW;
        // compute height from 16:9
        int h = (int)Math.Round(w / (16f / 9f));
        // if height bigger than available, scale down by height
        if (h > availableH)
        {
            h = availableH;
            w = (int)Math.Round(h * (16f / 9f));
        }

        // حداقل اندازه پنجره 480×270 برای حالت 16:9
        if (w < 480 || h < 270)
        {
            w = 480;
            h = 270;
        }

        w = Math.Min(w, clientW);
        h = Math.Min(h, availableH);

        int x = (base.ClientSize.Width - w) / 2; if (x < 0) x = 0;
        // The video sits directly under the header and is not centered vertically.
        int y = headerBottom;

        videoView.Bounds = new Rectangle(x, y, w, h);

        // اطمینان از حداقل اندازه پنجره تا کنترل‌ها از ارتفاع پنجره رد نشوند.
        int min_w = w;
        int min_h = h + controlsPanel.Height;
        {
            // Every layout pass rewrites MinimumSize, so the window cannot shrink below the video
            // plus the playlist panel.
            MinimumSize = new Size(min_w, min_h);
        }
    }

    private static string BuildNumberKey(int a)
    {
        return "garvizo-spr-v1:" + a.ToString();
    }

    private static string ResolveMediaKey(CourseSession a)
    {
        if (a == null) return null;
        if (a.CourseId <= 0) return null;
        // The key is looked up by a prefixed form of the course id, such as "garvizo-spr-v1:42". A
        // missing session or an id of zero or less returns null.
        return CourseTokenStore.dsz(BuildNumberKey(a.CourseId));
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. The result is true only when the licence,
    /// the key and the record check all pass.
    /// </summary>
    private Task<bool> OpenMediaFileAsync(string a)
    {
        CourseSession sprite = null;
        try
        {
            Logger.LogEvent("garvizo.sprite.set.open_start", new Dictionary<string, object>
            {
                ["file_name"] = Path.GetFileName(a ?? string.Empty)
            });

            if (string.IsNullOrWhiteSpace(a) || !File.Exists(a))
            {
                Logger.LogWarning("garvizo.sprite.set.open_fail", null, new Dictionary<string, object>
                {
                    ["file_name"] = Path.GetFileName(a ?? string.Empty)
                }, null);
                return Task.FromResult(false);
            }

            string title = null;
            try
            {
                // The licence is matched by the name of the folder that holds the file.
                title = new DirectoryInfo(Path.GetDirectoryName(a) ?? string.Empty).Name;
            }
            catch { }

            sprite = CourseTokenStore.FindLicenseBySlug(title);
            // A licence needs a valid session and a token; otherwise opening fails.
            if (sprite == null || !sprite.IsSessionValid() || string.IsNullOrWhiteSpace(sprite.Token))
            {
                Logger.LogWarning("garvizo.sprite.set.open_fail", null, new Dictionary<string, object>
                {
                    ["folder_title"] = title ?? string.Empty
                }, null);
                return Task.FromResult(false);
            }

            string sec = ResolveMediaKey(sprite);
            if (string.IsNullOrWhiteSpace(sec))
            {
                MessageBox.Show("کلید Sprite معتبر نیست یا داخل واسط نصب وجود ندارد.", "Sprite", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return Task.FromResult(false);
            }

            if (!TimeRecordHelper.BuildRecord().cxe())
            {
                MessageBox.Show("ابتدا فایل PublicKey.pem در کنار برنامه قرار بگیرد.", "کلید عمومی", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return Task.FromResult(false);
            }

            // The title gets a fresh random name on every open, and the resolved key travels in
            // the subtitle text.
            SetTitleText("Sprite_" + Guid.NewGuid().ToString("N"));
            SetSubtitleText(sec);

            Logger.LogEvent("garvizo.sprite.set.ready", new Dictionary<string, object>
            {
                ["file_name"] = Path.GetFileName(a)
            });
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            Logger.LogError("garvizo.sprite.set.open_fail_exc", ex, null, new Dictionary<string, object>
            {
                ["file_name"] = Path.GetFileName(a ?? string.Empty)
            });
            return Task.FromResult(false);
        }
        finally
        {
            // Clears the session on every exit path, including failures and exceptions.
            sprite?.ClearSession();
        }
    }

    private void LoadMediaFolder(string a, byte[] b)
    {
        try
        {
            // Requires a 32-byte buffer; any other length returns without changing the list.
            if (string.IsNullOrWhiteSpace(a) || b == null || b.Length != 32) return;

            string c = Path.GetDirectoryName(a);
            if (c == null) c = string.Empty;

            if (!Directory.Exists(c)) return;

            // title فولدر را استخراج کرده و در حافظه نگهداری کن
            try
            {
                folderName = new DirectoryInfo(c).Name;
            }
            catch
            {
                folderName = null;
            }

            // اگر نقشه پوشه قبلاً موجود است فقط index را صحیح کن
            if (playlistItems != null && playlistItems.Count > 0) {
                int idx = playlistItems.FindIndex(m => string.Equals(m.GetPath(), a, StringComparison.OrdinalIgnoreCase));
                if (idx < 0) {
                    // Falls back to a normalized name comparison, then to index 0, so the index is
                    // always valid.
                    string target = NormalizeForMatch(Path.GetFileNameWithoutExtension(a));
                    for (int k = 0; k < playlistItems.Count; k++) {
                        if (string.Equals(NormalizeForMatch(Path.GetFileNameWithoutExtension(playlistItems[k].GetPath())), target, StringComparison.OrdinalIgnoreCase)) {
                            idx = k;
                            break;
                        }
                    }
                    if (idx < 0) idx = 0;
                }
                playlistIndex = idx;
                return;
            }

            // نقشه فایل‌های پوشه را یک‌بار بساز و فایل جاری را در ایندکس نقشه مشخص کن.
            string[] files = Directory.GetFiles(c, "*.mp4", SearchOption.TopDirectoryOnly);
            // Ordinal, case-insensitive name sort; "10.mp4" sorts before "2.mp4".
            Array.Sort(files, static (x, y) => string.Compare(Path.GetFileName(x), Path.GetFileName(y), StringComparison.OrdinalIgnoreCase));
            var map = files.Select(static x => new FileItem(x)).ToList();

            // An empty folder leaves the previous list and index untouched.
            if (map == null || map.Count == 0) return;
            playlistItems = map;
            int i = playlistItems.FindIndex(m => string.Equals(m.GetPath(), a, StringComparison.OrdinalIgnoreCase));
            if (i < 0)
            {
                string target = NormalizeForMatch(Path.GetFileNameWithoutExtension(a));
                for (int k = 0; k < playlistItems.Count; k++)
                {
                    if (string.Equals(NormalizeForMatch(Path.GetFileNameWithoutExtension(playlistItems[k].GetPath())), target, StringComparison.OrdinalIgnoreCase))
                    {
                        i = k;
                        break;
                    }
                }
                if (i < 0) i = 0;
            }
            playlistIndex = i;
        }
        catch { }
    }

    private static string CleanDisplayName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return string.Empty;
        string x = name.Trim();

        // یکسان‌سازی حروف ایران برای جستجو
        x = x.Replace('ي', 'ی').Replace('ك', 'ک');

        try
        {
            // Removes zero-width and bidirectional control characters, which are invisible but
            // break comparisons.
            x = Regex.Replace(x, @"[\u200B-\u200F\u202A-\u202E\u2066-\u2069]", string.Empty);
        }
        catch { }

        // جداکننده‌ها/نویزها
        x = x.Replace('_', ' ').Replace('-', ' ').Replace('.', ' ').Trim();

        // If cleaning leaves nothing, the original text is returned so the name is never blank.
        return string.IsNullOrWhiteSpace(x) ? name : x;
    }

    private static string NormalizeForMatch(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return string.Empty;

        string x = name.Trim();
        x = x.Replace('ي', 'ی').Replace('ك', 'ک');

        // حذف جداکننده/نمادهای نویزی
        try
        {
            x = Regex.Replace(x, @"[\u200B-\u200F\u202A-\u202E\u2066-\u2069]", string.Empty);
        }
        catch { }

        try
        {
            // Drops whitespace, dashes, dots and underscores, so "Lesson_01" and "lesson 01" match
            // under a case-insensitive comparison.
            x = Regex.Replace(x, @"[\s\-\._]+", string.Empty);
        }
        catch { }

        return x;
    }

    private static (int Num, string NormName) ParseSortKey(string name)
    {
        // Names without digits get 10,000,000 so they sort after numbered ones. If the digits
        // overflow an int, TryParse sets 0.
        int num = 10_000_000;
        string norm = name ?? string.Empty;
        try
        {
            var m = Regex.Match(norm, @"(\d+)");
            if (m.Success)
            {
                if (m.Groups.Count > 1)
                    int.TryParse(m.Groups[1].Value, out num);
            }
        }
        catch { }
        return (num, norm.ToLowerInvariant());
    }

    private int GetItemHeight(Rectangle bounds)
    {
        return 28; // ثابت: دیگر وابسته به رزولوشن ویدیو نیست
    }

    private Size MeasureLabel(string text, int fontSize)
    {
        // Measures ".." for blank text so the label still gets a real height.
        if (string.IsNullOrWhiteSpace(text)) text = "..";
        using var font = new Font("Tahoma", fontSize, FontStyle.Regular, GraphicsUnit.Pixel);
        var measured = TextRenderer.MeasureText(text, font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoClipping | TextFormatFlags.NoPadding);
        // Adds 8px width and 6px height of padding around the measured text.
        return new Size(measured.Width + 8, measured.Height + 6);
    }

    public void InitializeView()
    {
        ShowMarquee();
        if (string.IsNullOrWhiteSpace(startPath))
            SetRandomMarqueeText();
        else
            SetMarqueeText(startPath);

        // The 2-second timer is created only once, even if this is called again.
        if (marqueeTimer == null)
        {
            marqueeTimer = new System.Windows.Forms.Timer();
            marqueeTimer.Interval = 2000;
            marqueeTimer.Tick += MoveMarquee;
            marqueeTimer.Start();
        }

        try
        {
            if (mediaPlayer != null)
            {
                // Unsubscribing first keeps repeated calls from attaching the handler twice.
                mediaPlayer.Playing -= MoveMarqueeWhenPlaying;
                mediaPlayer.Playing += MoveMarqueeWhenPlaying;
            }
        }
        catch { }
    }
}
