/*
 * Shows one course's lessons as collapsible group cards in a scrolling panel with its own thumb
 * scrollbar, and starts play, download and attachment actions for each lesson. The constructor
 * works out the course folder, licence and note cache, builds the controls and subscribes to size
 * and theme changes. The Load event then calls ReloadAsync, which fetches and parses the list and
 * hands it to RenderDayGroups. Async work runs through explicit state-machine structs started on
 * AsyncTaskMethodBuilder. Rows are built per group by BuildRows, and RefreshSections recomputes
 * each group's counts and progress bar after downloads and when a player closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// The lesson list of one course: its constructor, fields and the methods the other parts call.
/// </summary>
public sealed partial class LessonForm : Form
{
    /// <summary>
    /// Shared by every instance; LoadPlaceholderImage fills it and returns the same image on later
    /// calls.
    /// </summary>
    private static Image placeholderImage;

    /// <summary>
    /// Never null, because the constructor turns a null title into an empty string; it is also the
    /// key for every licence lookup in the store.
    /// </summary>
    private readonly string courseSlug;
    private readonly string listUrl;
    /// <summary>
    /// The course's folder under the store root; lesson videos, the note-state JSON and the
    /// attachment subfolder all live here.
    /// </summary>
    private readonly string mediaFolder;
    private readonly HttpClient httpClient;
    /// <summary>
    /// One model per rendered group, in the order they were added; RenderDayGroups clears and
    /// refills it, and RefreshSections and ApplyTheme walk it.
    /// </summary>
    private readonly List<DayGroup> dayGroups = new List<DayGroup>();
    /// <summary>
    /// Holds each lesson's seen flag and note; BuildRows reads it by lesson index.
    /// </summary>
    private readonly JsonCache noteStates;
    /// <summary>
    /// Kept in a field so the same delegate instance can later be passed to RemoveLayoutChanged.
    /// </summary>
    private readonly EventHandler layoutChangedHandler;

    /// <summary>
    /// The course's licence; InitializeAsync replaces it on each check and downloads read their
    /// token from it, so it may be null.
    /// </summary>
    private CourseSession activeSearch;
    private List<Lesson> lessons;
    /// <summary>
    /// The one tracked player window; PlayerOpenContext.OnFormClosed clears it only while it is
    /// still the window that context opened.
    /// </summary>
    private MainForm playerWindow;
    private bool isLoading;
    private bool hasActiveFilter;
    /// <summary>
    /// isDragging is true only after a left-button press on the thumb; dragStartY is where inside
    /// the thumb it was pressed, so a drag keeps the same point of the thumb under the cursor.
    /// </summary>
    private bool isDragging;
    private int dragStartY;
    private ThemeMode currentTheme;
    /// <summary>
    /// Used for the thumb, the group chevrons and the message box button.
    /// </summary>
    private Color accentColor = Color.FromArgb(88, 48, 190);
    private Color durationColor = Color.FromArgb(120, 126, 150);
    private float chevronFontSize = 12f;
    private float captionFontSize = 9f;

    private Panel headerContainer;
    private Label headerBar;
    private Panel contentPanel;
    private Panel scrollThumb;

    /// <summary>
    /// TITLE is the course's slug (its licence and the folder of its lesson files under the store
    /// root); URL is the address of its lesson list.
    /// </summary>
    public LessonForm(string title, string url)
    {
        courseSlug = title ?? string.Empty;
        listUrl = url;
        // The folder name is the sanitized slug, so an empty slug yields the store root itself.
        mediaFolder = Path.Combine(CourseTokenStore.GetStoreRoot(), SanitizeFileName(courseSlug));
        activeSearch = CourseTokenStore.FindLicenseBySlug(courseSlug);
        httpClient = HttpClientFactory.CreateClient(null);
        // Note states sit beside the videos in a file named after the NoteState type,
        // NoteState.json.
        noteStates = new JsonCache(Path.Combine(mediaFolder, nameof(NoteState) + ".json"));
        // Must run before headerBar and the theme are touched, since it creates those controls.
        InitializeComponent();
        Text = courseSlug;
        headerBar.Text = courseSlug;
        layoutChangedHandler = OnLayoutChanged;
        // Each size change lays out the header again and decides again whether the thumb is
        // needed.
        AddLayoutChanged(layoutChangedHandler);
        ThemeManager.AddThemeChanged(OnThemeChanged);
        // Applied at once so the form opens in the current theme instead of waiting for a change
        // event.
        ApplyTheme(ThemeManager.GetTheme());
        // The list is requested only once the form loads, not in the constructor.
        Load += OnFormLoad;
        FormClosing += OnFormClosing;
        FormClosed += OnFormClosed;
    }

    /// <summary>
    /// Builds the header strip, the auto-scrolling content panel and the 8-pixel thumb panel. They
    /// are added fill first and header last: the last added docks first, so the header takes the
    /// top band, the thumb the right edge and the content the rest. Scrolling or wheeling the
    /// content repaints the thumb at its new position, and the header label's width is set to the
    /// container width minus 32 to match the 16-pixel side padding.
    /// </summary>
    private void InitializeComponent()
    {
        SuspendLayout();
        headerContainer = new Panel
        {
            Dock = DockStyle.Top,
            Height = 62,
            Padding = new Padding(16, 14, 16, 14)
        };
        headerBar = new Label
        {
            Left = 16,
            Top = 14,
            Width = 600,
            TextAlign = ContentAlignment.MiddleCenter,
            Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top
        };
        headerContainer.Controls.Add(headerBar);
        headerBar.Resize += (sender, e) => ApplyRoundedRegion();
        headerContainer.Resize += (sender, e) => UpdateHeaderLayout();
        contentPanel = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true
        };
        EnableDoubleBuffering(contentPanel);
        contentPanel.Scroll += (sender, e) => scrollThumb.Invalidate();
        contentPanel.MouseWheel += (sender, e) => scrollThumb.Invalidate();
        contentPanel.MouseDown += OnMouseClick;
        scrollThumb = new Panel
        {
            Dock = DockStyle.Right,
            Width = 8,
            Visible = false
        };
        EnableDoubleBuffering(scrollThumb);
        scrollThumb.Paint += PaintScrollThumb;
        scrollThumb.MouseDown += StartThumbDrag;
        scrollThumb.MouseMove += SyncListScrollFromThumb;
        scrollThumb.MouseUp += (sender, e) => isDragging = false;
        Controls.Add(contentPanel);
        Controls.Add(scrollThumb);
        Controls.Add(headerContainer);
        ClientSize = new Size(900, 600);
        ResumeLayout(false);
        headerBar.Width = headerContainer.ClientSize.Width - 32;
        UpdateHeaderLayout();
    }

    /// <summary>
    /// async void because it is an event handler; ReloadAsync catches failures of the list load
    /// itself.
    /// </summary>
    private async void OnFormLoad(object sender, EventArgs e)
    {
        await ReloadAsync();
    }

    /// <summary>
    /// Loads the list from listUrl and shows it; a failed request or a list that does not parse
    /// shows the failure in the form's message box and leaves the list as it was.
    /// </summary>
    internal async Task ReloadAsync()
    {
        List<Lesson> loaded;
        try
        {
            loaded = await LoadLessonsAsync(listUrl);
        }
        catch (Exception ex)
        {
            // The form may have closed while the request ran; the box is only shown while it still
            // exists.
            if (!IsDisposed)
            {
                ShowMessageBox(ex.Message, Text, StringTable.czn(-1881680834));
            }
            return;
        }
        // Checked again on success so a late response never renders into a closed form.
        if (IsDisposed)
        {
            return;
        }
        lessons = loaded;
        RenderDayGroups(lessons);
    }

    /// <summary>
    /// Starts the LessonLoader machine; state -1 marks it as not yet started, and the returned task
    /// completes when the machine sets its result or exception.
    /// </summary>
    private Task<List<Lesson>> LoadLessonsAsync(string url)
    {
        var machine = new LessonLoader
        {
            builder = AsyncTaskMethodBuilder<List<Lesson>>.Create(),
            owner = this,
            url = url,
            state = -1
        };
        machine.builder.Start(ref machine);
        return machine.builder.Task;
    }

    /// <summary>
    /// Same pattern for fetching the list response, with the cancellation token carried into the
    /// machine.
    /// </summary>
    private Task<LessonPayload> FetchTextAsync(string url, CancellationToken cancellation)
    {
        var machine = new FetchTextStateMachine
        {
            builder = AsyncTaskMethodBuilder<LessonPayload>.Create(),
            owner = this,
            url = url,
            cancellation = cancellation,
            state = -1
        };
        machine.builder.Start(ref machine);
        return machine.builder.Task;
    }

    /// <summary>Whether the course's licence (read again from the store) can fetch lessons.</summary>
    private Task<bool> InitializeAsync()
    {
        // ResponseCheckStateMachine never awaits, so once it runs it completes in a single step.
        var machine = new ResponseCheckStateMachine
        {
            builder = AsyncTaskMethodBuilder<bool>.Create(),
            owner = this,
            state = -1
        };
        StartRunner(ref machine);
        return machine.builder.Task;
    }

    /// <summary>
    /// The row's control travels with the machine so the download can update that row.
    /// </summary>
    private Task DownloadLessonAsync(Lesson lesson, PlaybackControl panel)
    {
        var machine = new LessonDownloader
        {
            builder = AsyncTaskMethodBuilder.Create(),
            owner = this,
            lesson = lesson,
            panel = panel,
            state = -1
        };
        machine.builder.Start(ref machine);
        return machine.builder.Task;
    }

    /// <summary>Play: opens the lesson in the player.</summary>
    private Task PlayItemAsync(Lesson lesson)
    {
        return OpenLessonPlayerAsync(lesson);
    }

    /// <summary>Download: fetches the lesson's file in the job window.</summary>
    private Task DownloadItemAsync(Lesson lesson, PlaybackControl panel)
    {
        return DownloadLessonAsync(lesson, panel);
    }

    /// <summary>
    /// Attachment: opens the lesson's first attachment when it is in the course folder, otherwise
    /// downloads it there in the job window.
    /// </summary>
    private async Task OpenAttachmentAsync(PlaybackControl panel, Lesson lesson)
    {
        // A file already in the attachment folder is opened with the shell's default program; a
        // start failure is ignored and nothing is downloaded.
        string path = GetAttachmentPath(lesson);
        if (path != null)
        {
            try
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch
            {
            }
            return;
        }
        // Only the first attachment is considered, as in GetAttachmentPath.
        UpdateSource attachment = lesson.Attachments.FirstOrDefault();
        if (attachment == null || string.IsNullOrWhiteSpace(attachment.Url))
        {
            return;
        }
        // The licence is read again from the store and must hold a valid session before anything
        // is downloaded.
        if (!await InitializeAsync())
        {
            ShowMessageBox(StringTable.czn(-1881683156), StringTable.czn(-1881680665), StringTable.czn(-1881680834));
            return;
        }
        string url = ResolveUrl(attachment.Url);
        // Saved in the course's attachment subfolder under the sanitized last segment of the
        // resolved address; the folder is created if needed.
        string target = Path.Combine(mediaFolder, StringTable.czn(-1881683042), SanitizeFileName(Path.GetFileName(url)));
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        // Read after InitializeAsync has refreshed activeSearch, so the current licence's token is
        // used.
        string token = activeSearch?.Token;
        Form parent = TopLevelControl as Form ?? this;
        // Passes DownloadStallSeconds and a segment count of 1, where lesson fetches pass
        // DownloadSegments (4).
        TaskRunnerForm.ShowJob(parent, attachment.Name, (progress, cancel) => FileDownloader.DownloadFileAsync(url, target, token, null, progress, cancel, DownloadStallSeconds, 1, null));
        // The row looks at the folder again so its icon shows whether the file is now there; a
        // disposed row is skipped.
        if (!panel.IsDisposed)
        {
            panel.SetAttachmentState(true, GetAttachmentPath(lesson) != null);
        }
    }

    /// <summary>
    /// Passed to FileDownloader for both attachment and lesson downloads.
    /// </summary>
    private const int DownloadStallSeconds = 60;

    /// <summary>
    /// Segment count for lesson video downloads; attachments use one.
    /// </summary>
    private const int DownloadSegments = 4;

    /// <summary>
    /// Rebuilds a group's rows when it has none (or always, with rebuild), then shows each group's
    /// seen count, total duration and progress.
    /// </summary>
    private void RefreshSections(bool rebuild)
    {
        // Carries whether a player window is open into AccumulateProgress for every group.
        var owner = new OwnerInfo
        {
            IsPlayerOpen = playerWindow != null && !playerWindow.IsDisposed,
            Owner = this
        };
        foreach (DayGroup group in dayGroups)
        {
            // Groups without a rows panel are skipped.
            if (group.RowsPanel == null)
            {
                continue;
            }
            // Rows are built the first time; RenderDayGroups passes rebuild false, so rows that
            // exist keep their state.
            if (rebuild || group.RowsPanel.Controls.Count == 0)
            {
                BuildRows(group);
            }
            var metrics = new LayoutMetrics();
            AccumulateProgress(group.RowsPanel, ref owner, ref metrics);
            group.CountLabel.Text = metrics.SeenCount + "/" + metrics.LessonCount;
            group.DurationLabel.Text = FormatDuration(metrics.TotalSeconds);
            // Progress is the seen fraction, raised to the watched-time fraction when that is
            // larger, and capped at 1; e.g. 3 of 4 seen gives 0.75 and a fill of 75% of the track
            // width.
            double ratio = metrics.LessonCount > 0 ? (double)metrics.SeenCount / metrics.LessonCount : 0d;
            if (metrics.TotalSeconds > 0)
            {
                ratio = Math.Max(ratio, metrics.WatchedSeconds / metrics.TotalSeconds);
            }
            // The ratio is kept in the fill's Tag so the track's resize handler can apply it again
            // at a new width.
            group.ProgressFill.Tag = Math.Min(1d, ratio);
            group.ProgressFill.Width = (int)(group.ProgressTrack.ClientSize.Width * Math.Min(1d, ratio));
        }
    }

    /// <summary>
    /// Disposes a group's rows and creates one PlaybackControl row per lesson. Each row gets its
    /// seen flag and note from noteStates and its downloaded and attachment state from the course
    /// folder, and its five events go to handlers that share one DayGroupPanelBuilder context for
    /// the group.
    /// </summary>
    private void BuildRows(DayGroup group)
    {
        var context = new DayGroupPanelBuilder
        {
            Owner = this,
            Model = group,
            ContentPanel = group.RowsPanel,
            ContainerPanel = group.CardPanel,
            HeaderPanel = group.HeaderPanel
        };
        Panel rows = group.RowsPanel;
        rows.SuspendLayout();
        // ToList copies the collection first, since disposing a control removes it from the
        // collection being looped over.
        foreach (Control old in rows.Controls.Cast<Control>().ToList())
        {
            old.Dispose();
        }
        float scale = ComputeDpiScale();
        // Rows are docked Top, so they are added last lesson first to show in lesson order.
        for (int i = group.Items.Count - 1; i >= 0; i--)
        {
            Lesson lesson = group.Items[i];
            // A lesson without a duration shows an empty duration text.
            var playback = new PlaybackControl(lesson.Title, lesson.DurationSeconds.HasValue ? FormatDuration(lesson.DurationSeconds.Value) : string.Empty, scale)
            {
                Dock = DockStyle.Fill,
                Tag = lesson
            };
            playback.SetDuration(lesson.DurationSeconds);
            // A lesson with no stored state keeps the control's defaults.
            NoteState state = noteStates.Get(lesson.Index);
            if (state != null)
            {
                playback.SetSeen(state.Seen);
                playback.SetNote(state.Note);
            }
            // Downloaded means the expected video path exists, whether that path came from the
            // video address or from the index fallback.
            playback.SetDownloaded(File.Exists(GetLocalVideoPath(lesson)));
            playback.SetAttachmentState(lesson.Attachments.Count > 0, GetAttachmentPath(lesson) != null);
            playback.ApplyTheme(currentTheme);
            var handlers = new ItemMenuHandlers
            {
                Button = playback,
                Row = lesson,
                Context = context
            };
            playback.PlayClicked += handlers.OnPlayClicked;
            playback.DownloadClicked += handlers.OnDownloadClicked;
            playback.AttachmentClicked += handlers.OnAttachmentClicked;
            playback.SeenChanged += handlers.OnSeenChanged;
            playback.NoteChanged += handlers.OnNoteChanged;
            // Row height scales with DPI: 52 pixels at 96 dpi, 78 at 144 dpi.
            var row = new Panel
            {
                Dock = DockStyle.Top,
                Height = (int)(52 * scale),
                Padding = new Padding(6, 3, 6, 3)
            };
            row.Controls.Add(playback);
            rows.Controls.Add(row);
        }
        rows.ResumeLayout();
    }

    /// <summary>
    /// A non-object element gives null; otherwise ReadFirstString is asked for a list holding just
    /// this key. GetJsonInt does the same with ReadFirstInt.
    /// </summary>
    private static string GetJsonString(JsonElement element, string key)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        var payload = new RawPayload { Json = element };
        return ReadFirstString(new[] { key }, ref payload);
    }

    private static int? GetJsonInt(JsonElement element, string key)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        var payload = new RawPayload { Json = element };
        return ReadFirstInt(new[] { key }, ref payload);
    }

    /// <summary>An absolute address stays; another is taken relative to the list's address.</summary>
    private string ResolveUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }
        // A relative 'v/1.mp4' against a list address ending in '/course/list.json' resolves in
        // the same folder, to '/course/v/1.mp4'.
        if (Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri absolute))
        {
            return absolute.ToString();
        }
        if (Uri.TryCreate(listUrl, UriKind.Absolute, out Uri baseUri) && Uri.TryCreate(baseUri, url.Trim(), out Uri resolved))
        {
            return resolved.ToString();
        }
        // Also null when the list address itself is not absolute.
        return null;
    }

    /// <summary>
    /// Trims, then replaces each character not allowed in a file name with an underscore: 'Day 1:
    /// intro?' becomes 'Day 1_ intro_'. Null or blank input comes back unchanged and untrimmed.
    /// </summary>
    private string SanitizeFileName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return name;
        }
        char[] invalid = Path.GetInvalidFileNameChars();
        return new string(name.Trim().Select(c => Array.IndexOf(invalid, c) >= 0 ? '_' : c).ToArray());
    }

    /// <summary>The course's licence token as the store holds it now.</summary>
    private string ResolveStoredToken()
    {
        try
        {
            // A store error gives null instead of an exception.
            return CourseTokenStore.FindLicenseBySlug(courseSlug)?.Token;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The form's own message: a small modal box with TEXT, CAPTION and one BUTTON.</summary>
    private void ShowMessageBox(string text, string caption, string button)
    {
        // The box takes this form's colours and the accent colour for its button. It is modal over
        // the top-level form when that form is visible, otherwise it has no owner, and the using
        // block disposes it after it closes.
        using (var box = new Form())
        {
            box.Text = caption ?? string.Empty;
            box.FormBorderStyle = FormBorderStyle.FixedDialog;
            box.StartPosition = FormStartPosition.CenterParent;
            box.MinimizeBox = false;
            box.MaximizeBox = false;
            box.ShowInTaskbar = false;
            box.ClientSize = new Size(380, 150);
            box.BackColor = BackColor;
            box.ForeColor = ForeColor;
            var label = new Label
            {
                Text = text ?? string.Empty,
                Dock = DockStyle.Fill,
                Padding = new Padding(14),
                TextAlign = ContentAlignment.MiddleCenter
            };
            var ok = new Button
            {
                Text = button,
                DialogResult = DialogResult.OK,
                Dock = DockStyle.Bottom,
                Height = 32,
                FlatStyle = FlatStyle.Flat,
                BackColor = accentColor,
                ForeColor = Color.White
            };
            // The button is added last, so it docks to the bottom first and the label fills what
            // is left.
            box.Controls.Add(label);
            box.Controls.Add(ok);
            box.AcceptButton = ok;
            Form owner = TopLevelControl as Form;
            if (owner != null && owner.Visible)
            {
                box.ShowDialog(owner);
            }
            else
            {
                box.ShowDialog();
            }
        }
    }

    /// <summary>The wait window shown while the player opens.</summary>
    private Form CreateWaitDialog()
    {
        // The manual start position leaves placement to whoever shows the window.
        var window = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.Manual,
            ShowInTaskbar = false,
            Size = new Size(300, 60),
            BackColor = BackColor
        };
        window.Controls.Add(new ProgressBar
        {
            Style = ProgressBarStyle.Marquee,
            Dock = DockStyle.Fill,
            MarqueeAnimationSpeed = 30
        });
        return window;
    }

    private float ComputeDpiScale()
    {
        // 96 dpi is the 100% baseline: 120 dpi gives 1.25, 144 gives 1.5.
        return DpiHelper.GetDeviceDpi(this) / 96f;
    }

    /// <summary>Keeps PANEL's corners rounded with RADIUS as it resizes.</summary>
    private void AttachResizeHandler(Panel panel, int radius)
    {
        panel.Resize += (sender, e) =>
        {
            // Sizes of 0 or 1 are skipped, where a rounded region would have no useful shape.
            if (panel.Width <= 1 || panel.Height <= 1)
            {
                return;
            }
            using (GraphicsPath path = CreateRoundedPath(new Rectangle(0, 0, panel.Width, panel.Height), radius))
            {
                // The old region is disposed before it is replaced so that each resize does not
                // leave a GDI region behind.
                panel.Region?.Dispose();
                panel.Region = new Region(path);
            }
        };
    }

    /// <summary>
    /// Four quarter arcs clockwise from the top left. The diameter is twice the radius, at least 1
    /// and at most the shorter side: radius 10 on a 300×12 rectangle gives diameter 12, so the ends
    /// become half-circles. The caller disposes the path.
    /// </summary>
    internal static GraphicsPath CreateRoundedPath(Rectangle bounds, int radius)
    {
        var path = new GraphicsPath();
        int diameter = Math.Max(1, radius * 2);
        diameter = Math.Min(diameter, Math.Max(1, Math.Min(bounds.Width, bounds.Height)));
        path.AddArc(bounds.X, bounds.Y, diameter, diameter, 180f, 90f);
        path.AddArc(bounds.Right - diameter, bounds.Y, diameter, diameter, 270f, 90f);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0f, 90f);
        path.AddArc(bounds.X, bounds.Bottom - diameter, diameter, diameter, 90f, 90f);
        path.CloseFigure();
        return path;
    }

    private int GetContentHeight()
    {
        // At least 1 so GetThumbBounds can divide by it.
        return Math.Max(1, contentPanel.DisplayRectangle.Height);
    }

    private int GetMaxScrollOffset()
    {
        // How far the content can scroll: content 1500 high in a 600-pixel viewport gives 900; 0
        // when everything fits.
        return Math.Max(0, GetContentHeight() - contentPanel.ClientSize.Height);
    }

    private void UpdateScrollThumbVisibility()
    {
        if (scrollThumb == null || scrollThumb.IsDisposed)
        {
            return;
        }
        // The thumb is shown only when the content can scroll.
        scrollThumb.Visible = GetMaxScrollOffset() > 0;
        scrollThumb.Invalidate();
    }

    private void StartThumbDrag(object sender, MouseEventArgs e)
    {
        GetThumbBounds(out int top, out int height);
        isDragging = e.Button == MouseButtons.Left;
        // A press on the thumb keeps its offset inside it; a press elsewhere on the track uses
        // half the thumb height, so the next move centres the thumb under the cursor.
        dragStartY = e.Y >= top && e.Y < top + height ? e.Y - top : height / 2;
    }

    private void GetThumbBounds(out int top, out int height)
    {
        int maxOffset = GetMaxScrollOffset();
        // Thumb height is the viewport's share of the content applied to the track, at least 54. A
        // 600 viewport over 1500 content on a 600-pixel track gives 240; top maps the scroll
        // offset onto the other 360 pixels, so 450 of 900 puts it at 180.
        height = Math.Max(54, (int)((float)contentPanel.ClientSize.Height / GetContentHeight() * scrollThumb.Height));
        int track = Math.Max(0, scrollThumb.Height - height);
        top = maxOffset > 0 ? (int)((float)-contentPanel.AutoScrollPosition.Y / maxOffset * track) : 0;
    }

    private void PaintScrollThumb(object sender, PaintEventArgs e)
    {
        if (GetMaxScrollOffset() <= 0)
        {
            return;
        }
        GetThumbBounds(out int top, out int height);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Drawn 1 pixel in from the left and 3 pixels narrower than the panel, with radius-3
        // corners.
        using (GraphicsPath path = CreateRoundedPath(new Rectangle(1, top, scrollThumb.Width - 3, height), 3))
        using (var brush = new SolidBrush(accentColor))
        {
            e.Graphics.FillPath(brush, path);
        }
    }

    private void AddLayoutChanged(EventHandler handler)
    {
        SizeChanged += handler;
    }

    private void RemoveLayoutChanged(EventHandler handler)
    {
        SizeChanged -= handler;
    }

    private void OnLayoutChanged(object sender, EventArgs e)
    {
        UpdateHeaderLayout();
        UpdateScrollThumbVisibility();
    }

    private void OnThemeChanged(ThemeMode theme)
    {
        if (IsDisposed)
        {
            return;
        }
        // Theme events may arrive on another thread; the call is posted to the UI thread, where it
        // runs again and applies the theme.
        if (InvokeRequired)
        {
            BeginInvoke(new Action<ThemeMode>(OnThemeChanged), theme);
            return;
        }
        ApplyTheme(theme);
    }

    /// <summary>
    /// Any theme other than Dark gets the light colours. Each group header's base colour is also
    /// stored in its Tag for ResetHeaderColor, and every row's PlaybackControl is themed again.
    /// </summary>
    private void ApplyTheme(ThemeMode theme)
    {
        currentTheme = theme;
        bool dark = theme == ThemeMode.Dark;
        BackColor = dark ? Color.FromArgb(18, 23, 43) : Color.FromArgb(247, 248, 253);
        ForeColor = dark ? Color.FromArgb(248, 250, 252) : Color.FromArgb(31, 32, 66);
        headerContainer.BackColor = BackColor;
        headerBar.BackColor = dark ? Color.FromArgb(31, 32, 66) : Color.White;
        headerBar.ForeColor = ForeColor;
        contentPanel.BackColor = BackColor;
        scrollThumb.BackColor = BackColor;
        foreach (DayGroup group in dayGroups)
        {
            Color header = dark ? Color.FromArgb(31, 32, 66) : Color.FromArgb(243, 244, 252);
            group.HeaderPanel.BackColor = header;
            group.HeaderPanel.Tag = header;
            group.TitleLabel.ForeColor = ForeColor;
            group.CountLabel.ForeColor = ForeColor;
            group.HeaderPanel.Invalidate();
            foreach (Control row in group.RowsPanel.Controls)
            {
                // Rows are panels whose first child is the PlaybackControl, as BuildRows makes
                // them.
                if (row.Controls.Count > 0 && row.Controls[0] is PlaybackControl playback)
                {
                    playback.ApplyTheme(theme);
                }
            }
        }
        Invalidate(true);
    }

    private void ReleaseResources()
    {
        // Disposes the HttpClient the constructor created and unhooks the load handler.
        httpClient.Dispose();
        Load -= OnFormLoad;
    }

    /// <summary>
    /// Backs InitializeAsync. In one step it reads the licence again into owner.activeSearch and
    /// reports whether a licence exists with a valid session; a store exception faults the task
    /// instead. State -2 marks it finished.
    /// </summary>
    private struct ResponseCheckStateMachine : IAsyncStateMachine
    {
        public int state;
        public AsyncTaskMethodBuilder<bool> builder;
        public LessonForm owner;

        void IAsyncStateMachine.MoveNext()
        {
            bool result;
            try
            {
                owner.activeSearch = CourseTokenStore.FindLicenseBySlug(owner.courseSlug);
                result = owner.activeSearch != null && owner.activeSearch.IsSessionValid();
            }
            catch (Exception ex)
            {
                state = -2;
                builder.SetException(ex);
                return;
            }
            state = -2;
            builder.SetResult(result);
        }

        void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
        {
            builder.SetStateMachine(stateMachine);
        }
    }

    /// <summary>What a lesson download in the job window needs.</summary>
    private sealed class FetchContext
    {
        public LessonForm Owner;
        public PlaybackControl Host;
        public string SourceUrl;
        public string TargetPath;

        /// <summary>Segmented and resumable (FileDownloader's part files) into TargetPath.</summary>
        internal async Task FetchAsync(IProgress<CachedEntry> progress, CancellationToken cancel)
        {
            // A row closed during the download is left alone; the sections are refreshed either
            // way so counts and progress take in the new file.
            await FileDownloader.DownloadFileAsync(SourceUrl, TargetPath, Owner.activeSearch?.Token, null, progress, cancel, DownloadStallSeconds, DownloadSegments, null);
            if (!Host.IsDisposed)
            {
                Host.SetDownloaded(true);
            }
            Owner.RefreshSections(false);
        }
    }

    /// <summary>What opening the player needs, and its two handlers.</summary>
    private sealed class PlayerOpenContext
    {
        public LessonForm Owner;
        public Form Window;
        public MainForm CurrentWindow;

        internal void CloseIfOpen(object sender, EventArgs e)
        {
            // A window that was never set or is already disposed is ignored.
            if (Window != null && !Window.IsDisposed)
            {
                Window.Close();
            }
        }

        internal void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            // Cleared only if it is still this context's window, so a player opened since then
            // stays tracked; the refresh then builds OwnerInfo with no open player.
            if (Owner.playerWindow == CurrentWindow)
            {
                Owner.playerWindow = null;
            }
            if (!Owner.IsDisposed)
            {
                Owner.RefreshSections(false);
            }
        }
    }

    private sealed class LambdaCache
    {
        public static readonly LambdaCache Instance = new LambdaCache();

        /// <summary>Closes the open player windows (one at most is tracked).</summary>
        internal void CloseMainWindow()
        {
            // ToList copies the open forms first, since closing one removes it from
            // Application.OpenForms during the loop.
            foreach (MainForm window in Application.OpenForms.OfType<MainForm>().ToList())
            {
                window.Close();
            }
        }
    }

    private sealed partial class DayGroupPanelBuilder
    {
        /// <summary>Shows or hides the rows and sizes the card to them.</summary>
        internal void UpdateLayout()
        {
            UpdateContentHeight();
            // 'v' marks an open group, '>' a closed one.
            ToggleLabel.Text = IsExpanded ? "v" : ">";
            // The card's new height changes the content length, so the thumb's visibility is
            // decided again.
            Owner.UpdateScrollThumbVisibility();
        }

        internal void UpdateContentHeight()
        {
            // Open height is the sum of row heights plus vertical padding: three 52-pixel rows
            // with padding 4 and 12 give 172. Closed height is 0.
            int rowsHeight = 0;
            foreach (Control row in ContentPanel.Controls)
            {
                rowsHeight += row.Height;
            }
            ContentPanel.Visible = IsExpanded;
            ContentPanel.Height = IsExpanded ? rowsHeight + ContentPanel.Padding.Vertical : 0;
            SyncCardHeight(this, EventArgs.Empty);
        }

        private void Toggle()
        {
            // The model keeps the open state too; Changed is UpdateLayout as RenderDayGroups wires
            // it.
            IsExpanded = !IsExpanded;
            Model.IsExpanded = IsExpanded;
            Changed?.Invoke();
        }

        /// <summary>
        /// Every header part sends its click to Toggle, so the whole header works as one button.
        /// </summary>
        internal void OnHeaderClick(object sender, EventArgs e) => Toggle();

        internal void OnTitleClick(object sender, EventArgs e) => Toggle();

        internal void OnToggleHostClick(object sender, EventArgs e) => Toggle();

        internal void OnToggleLabelClick(object sender, EventArgs e) => Toggle();

        internal void OnIconClick(object sender, EventArgs e) => Toggle();

        internal void OnCountClick(object sender, EventArgs e) => Toggle();

        internal void OnDurationClick(object sender, EventArgs e) => Toggle();

        internal void ApplyHoverColor(object sender, EventArgs e)
        {
            HeaderPanel.BackColor = Owner.currentTheme == ThemeMode.Dark ? Color.FromArgb(49, 52, 77) : Color.FromArgb(233, 235, 250);
        }

        internal void ResetHeaderColor(object sender, EventArgs e)
        {
            // Tag holds the base header colour set by RenderDayGroups or ApplyTheme.
            if (HeaderPanel.Tag is Color color)
            {
                HeaderPanel.BackColor = color;
            }
        }

        /// <summary>The card is its header, its progress strip and, when open, its rows.</summary>
        internal void SyncCardHeight(object sender, EventArgs e)
        {
            if (ContainerPanel == null || HeaderPanel == null)
            {
                return;
            }
            // 3 is the progress strip's height: a 50-pixel header over 172 pixels of rows gives
            // 225 when open and 53 when closed.
            ContainerPanel.Height = HeaderPanel.Height + 3 + (IsExpanded ? ContentPanel.Height : 0);
        }
    }
}
