/*
 * Builds the group cards from a parsed lesson list and supplies helpers the other parts share:
 * thumb dragging, JSON parsing into Lesson objects, duration text, local file paths, playlist
 * order and header layout. RenderDayGroups empties the content panel and groups lessons by trimmed
 * group title. For each group it builds a header, a progress strip and a hidden rows panel that
 * RefreshSections then fills. GetLocalVideoPath and GetAttachmentPath decide where files live in
 * the course folder, and BuildRows and BuildPlaylist use them to find what is on disk.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Newtonsoft.Json;

public sealed partial class LessonForm : Form
{
    /// <summary>
    /// Reverses GetThumbBounds: with a 600-pixel track, a 240-pixel thumb and 900 of possible
    /// scroll, a thumb offset of 180 scrolls to 450.
    /// </summary>
    private void SyncListScrollFromThumb(object sender, MouseEventArgs e)
    {
        if (!this.isDragging || this.contentPanel == null || this.scrollThumb == null)
        {
            return;
        }
        int contentHeight = this.GetContentHeight();
        int viewportHeight = this.contentPanel.ClientSize.Height;
        int maxOffset = this.GetMaxScrollOffset();
        if (maxOffset <= 0)
        {
            return;
        }
        int thumbHeight = Math.Max(54, (int)((float)viewportHeight / contentHeight * this.scrollThumb.Height));
        int trackLength = this.scrollThumb.Height - thumbHeight;
        if (trackLength <= 0)
        {
            return;
        }
        int thumbOffset = e.Y - this.dragStartY;
        // Clamped to the track so the content never scrolls past either end.
        thumbOffset = Math.Max(0, Math.Min(trackLength, thumbOffset));
        int scrollY = (int)((float)thumbOffset / trackLength * maxOffset);
        // AutoScrollPosition is set with a positive offset but reads back negative, which is why
        // GetThumbBounds negates it.
        this.contentPanel.AutoScrollPosition = new Point(0, scrollY);
        this.scrollThumb.Visible = true;
        this.scrollThumb.Invalidate();
    }

    /// <summary>
    /// Each session becomes one Lesson. A missing sessions list gives an empty list, and any parse
    /// error gives null, which LoadLessonsAsync's callers receive.
    /// </summary>
    private List<Lesson> ParseLessons(string json)
    {
        try
        {
            List<LessonDto> dtos = JsonConvert.DeserializeObject<CourseSessionsResponse>(json)?.Sessions;
            if (dtos == null)
            {
                dtos = new List<LessonDto>();
            }
            List<Lesson> lessons = new List<Lesson>();
            foreach (LessonDto dto in dtos)
            {
                Lesson lesson = new Lesson();
                // The index takes hiw and falls back to hip when that is null.
                lesson.Index = dto.hiw ?? dto.hip;
                lesson.Title = dto.hiq;
                lesson.Description = dto.his;
                lesson.VideoUrl = dto.hir;
                lesson.DurationSeconds = dto.hit;
                lesson.GroupTitle = dto.hiu;
                if (dto.hiv != null)
                {
                    lesson.Attachments.AddRange(dto.hiv);
                }
                lessons.Add(lesson);
            }
            return lessons;
        }
        catch
        {
        }
        return null;
    }

    private static string FormatDuration(int totalSeconds)
    {
        // Negative input shows as zero; 3725 seconds gives 01:02:05, and hours do not wrap at 24,
        // so 90000 gives 25:00:00.
        if (totalSeconds < 0)
        {
            totalSeconds = 0;
        }
        int hours = totalSeconds / 3600;
        int minutes = totalSeconds % 3600 / 60;
        int seconds = totalSeconds % 60;
        return string.Format("{0:00}:{1:00}:{2:00}", hours, minutes, seconds);
    }

    private static void EnableDoubleBuffering(Control control)
    {
        if (control == null)
        {
            return;
        }
        // DoubleBuffered is protected on Control, so it is set through reflection on any control
        // type to cut flicker when panels repaint.
        PropertyInfo property = control.GetType().GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic);
        if (property != null)
        {
            property.SetValue(control, true, null);
        }
    }

    private static Image LoadPlaceholderImage()
    {
        // The resource is cloned and cached; after a failure null is returned and the next call
        // tries again.
        if (placeholderImage != null)
        {
            return placeholderImage;
        }
        try
        {
            placeholderImage = (Image)ImageResources.ResourceBitmap37().Clone();
        }
        catch
        {
            placeholderImage = null;
        }
        return placeholderImage;
    }

    private void RenderDayGroups(List<Lesson> lessons)
    {
        this.contentPanel.SuspendLayout();
        // The right padding leaves room for the system scrollbar width plus 16 pixels.
        this.contentPanel.Padding = new Padding(8, 14, SystemInformation.VerticalScrollBarWidth + 16, 14);
        MainForm3.ClearAndDispose(this.contentPanel);
        this.dayGroups.Clear();
        float scale = this.ComputeDpiScale();
        Dictionary<string, List<Lesson>> groups = new Dictionary<string, List<Lesson>>();
        foreach (Lesson lesson in lessons)
        {
            // Lessons without a group title share one fixed heading; titles are trimmed, so 'Day
            // 1' and ' Day 1 ' land in the same group. Lessons keep list order inside a group.
            string key = (string.IsNullOrWhiteSpace(lesson.GroupTitle) ? "未命名" : lesson.GroupTitle.Trim());
            List<Lesson> list;
            if (!groups.TryGetValue(key, out list))
            {
                list = new List<Lesson>();
                groups[key] = list;
            }
            list.Add(lesson);
        }
        MouseEventHandler rowClickHandler = new MouseEventHandler(this.OnMouseClick);
        // Ordered by ParseLeadingNumber of the heading, descending, with ties broken by the
        // heading, descending.
        foreach (KeyValuePair<string, List<Lesson>> entry in from g in groups
                                                             orderby ParseLeadingNumber(g.Key) descending, g.Key descending
                                                             select g)
        {
            // Each group gets its own builder, which holds the card, header and rows panel and
            // carries the toggle and hover handlers.
            DayGroupPanelBuilder builder = new DayGroupPanelBuilder();
            builder.Owner = this;
            builder.Model = new DayGroup
            {
                Heading = entry.Key,
                Items = entry.Value,
                IsExpanded = false
            };
            builder.ContainerPanel = new Panel
            {
                Dock = DockStyle.Top
            };
            builder.Model.CardPanel = builder.ContainerPanel;
            this.AttachResizeHandler(builder.ContainerPanel, 10);
            EnableDoubleBuffering(builder.ContainerPanel);
            builder.HeaderPanel = new Panel
            {
                Height = 50,
                Dock = DockStyle.Top,
                BackColor = Color.FromArgb(243, 244, 252),
                Padding = new Padding(12, 8, 16, 8)
            };
            builder.HeaderPanel.Resize += builder.ApplyRoundedRegion;
            builder.HeaderPanel.Paint += builder.PaintBorder;
            builder.Model.HeaderPanel = builder.HeaderPanel;
            // The base colour kept here is restored by ResetHeaderColor after hover.
            builder.HeaderPanel.Tag = Color.FromArgb(243, 244, 252);
            Panel toggleHost = new Panel
            {
                Dock = DockStyle.Right,
                Width = 24,
                Padding = new Padding(0)
            };
            builder.ToggleLabel = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                Text = ">",
                TextAlign = ContentAlignment.TopCenter,
                ForeColor = this.accentColor,
                Tag = "chevron",
                Font = new Font("微软雅黑", this.chevronFontSize * scale, FontStyle.Regular)
            };
            toggleHost.Controls.Add(builder.ToggleLabel);
            Panel gap = new Panel
            {
                Dock = DockStyle.Right,
                Width = 8
            };
            Label titleLabel = new Label
            {
                Text = entry.Key,
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                RightToLeft = RightToLeft.Yes,
                Font = new Font("微软雅黑", 11f * scale)
            };
            builder.Model.TitleLabel = titleLabel;
            PictureBox icon = new PictureBox
            {
                AutoSize = false,
                Dock = DockStyle.Left,
                Width = 20,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent,
                Margin = new Padding(8, 0, 30, 0)
            };
            icon.Image = LoadPlaceholderImage();
            Label durationLabel = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Left,
                Width = 90,
                TextAlign = ContentAlignment.MiddleLeft,
                RightToLeft = RightToLeft.Yes,
                ForeColor = this.durationColor,
                Font = new Font("微软雅黑", this.captionFontSize * scale, FontStyle.Regular)
            };
            builder.Model.DurationLabel = durationLabel;
            Label countLabel = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Left,
                Width = 70,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("微软雅黑", 10f * scale),
                Margin = new Padding(20, 0, 30, 0)
            };
            builder.Model.CountLabel = countLabel;
            builder.HeaderPanel.Controls.Add(durationLabel);
            builder.HeaderPanel.Controls.Add(countLabel);
            builder.HeaderPanel.Controls.Add(icon);
            builder.HeaderPanel.Controls.Add(titleLabel);
            builder.HeaderPanel.Controls.Add(gap);
            builder.HeaderPanel.Controls.Add(toggleHost);
            // A mouse press on any header part goes to OnMouseClick, as on the content panel.
            builder.HeaderPanel.MouseDown += rowClickHandler;
            titleLabel.MouseDown += rowClickHandler;
            toggleHost.MouseDown += rowClickHandler;
            builder.ToggleLabel.MouseDown += rowClickHandler;
            icon.MouseDown += rowClickHandler;
            countLabel.MouseDown += rowClickHandler;
            durationLabel.MouseDown += rowClickHandler;
            gap.MouseDown += rowClickHandler;
            builder.ContentPanel = new Panel
            {
                Dock = DockStyle.Top,
                BackColor = Color.Transparent,
                Padding = new Padding(0, 4, 0, 12),
                AutoSize = false,
                Height = 0,
                Visible = false
            };
            builder.Model.RowsPanel = builder.ContentPanel;
            EnableDoubleBuffering(builder.ContentPanel);
            builder.IsExpanded = false;
            // Changed runs UpdateLayout after each toggle.
            builder.Changed = new Action(builder.UpdateLayout);
            builder.HeaderPanel.Click += new EventHandler(builder.OnHeaderClick);
            titleLabel.Click += new EventHandler(builder.OnTitleClick);
            toggleHost.Click += new EventHandler(builder.OnToggleHostClick);
            builder.ToggleLabel.Click += new EventHandler(builder.OnToggleLabelClick);
            icon.Click += new EventHandler(builder.OnIconClick);
            countLabel.Click += new EventHandler(builder.OnCountClick);
            durationLabel.Click += new EventHandler(builder.OnDurationClick);
            builder.HeaderPanel.MouseEnter += new EventHandler(builder.ApplyHoverColor);
            builder.HeaderPanel.MouseLeave += new EventHandler(builder.ResetHeaderColor);
            titleLabel.MouseEnter += new EventHandler(builder.ApplyHoverColor);
            titleLabel.MouseLeave += new EventHandler(builder.ResetHeaderColor);
            toggleHost.MouseEnter += new EventHandler(builder.ApplyHoverColor);
            toggleHost.MouseLeave += new EventHandler(builder.ResetHeaderColor);
            icon.MouseEnter += new EventHandler(builder.ApplyHoverColor);
            icon.MouseLeave += new EventHandler(builder.ResetHeaderColor);
            durationLabel.MouseEnter += new EventHandler(builder.ApplyHoverColor);
            durationLabel.MouseLeave += new EventHandler(builder.ResetHeaderColor);
            countLabel.MouseEnter += new EventHandler(builder.ApplyHoverColor);
            countLabel.MouseLeave += new EventHandler(builder.ResetHeaderColor);
            gap.MouseEnter += new EventHandler(builder.ApplyHoverColor);
            gap.MouseLeave += new EventHandler(builder.ResetHeaderColor);
            // The rows panel is added first and the header last, so the header docks at the top,
            // the strip below it and the rows beneath.
            builder.ContainerPanel.Controls.Add(builder.ContentPanel);
            Panel progressTrack = new Panel
            {
                Dock = DockStyle.Top,
                Height = 3,
                BackColor = Color.FromArgb(230, 233, 240)
            };
            Panel progressFill = new Panel
            {
                Dock = DockStyle.Right,
                Width = 0,
                BackColor = Color.FromArgb(88, 48, 190)
            };
            progressTrack.Controls.Add(progressFill);
            // The fill docks right, so progress grows from the right edge; the ratio in its Tag is
            // applied again on each track resize.
            progressTrack.Resize += (s, e) => progressFill.Width = (int)(progressTrack.ClientSize.Width * (progressFill.Tag as double? ?? 0d));
            builder.Model.ProgressTrack = progressTrack;
            builder.Model.ProgressFill = progressFill;
            builder.ContainerPanel.Controls.Add(progressTrack);
            builder.ContainerPanel.Controls.Add(builder.HeaderPanel);
            // A card starts closed at header plus strip, 50 + 3 = 53 pixels.
            builder.ContainerPanel.Height = builder.HeaderPanel.Height + progressTrack.Height;
            builder.HeaderPanel.Resize += new EventHandler(builder.SyncCardHeight);
            // Top-docked controls stack with the last added on top, so the group added last shows
            // first, with its 11-pixel spacer above its card.
            this.contentPanel.Controls.Add(builder.ContainerPanel);
            Panel spacer = new Panel
            {
                Dock = DockStyle.Top,
                Height = 11,
                BackColor = Color.Transparent
            };
            this.contentPanel.Controls.Add(spacer);
            this.dayGroups.Add(builder.Model);
        }
        // Builds the rows and computes progress for the new groups.
        this.RefreshSections(false);
        this.contentPanel.ResumeLayout();
        // Posted so the thumb's visibility is decided after pending layout, once DisplayRectangle
        // covers the new cards.
        base.BeginInvoke(new Action(this.UpdateScrollThumbVisibility));
    }

    /// <summary>
    /// Lists every lesson whose local video exists, titled by the lesson title or a fixed prefix
    /// with the two-digit index. The list is then rotated to start at the item NameMatcher matches:
    /// with files A B C D and a match at C the order becomes C D A B. No match, or a match at 0,
    /// keeps the order.
    /// </summary>
    private List<MainForm.FileItem> BuildPlaylist(string filePath)
    {
        NameMatcher matcher = new NameMatcher();
        matcher.ExpectedPath = filePath;
        List<MainForm.FileItem> items = new List<MainForm.FileItem>();
        if (this.lessons != null)
        {
            foreach (Lesson lesson in this.lessons)
            {
                // A lesson whose path cannot be worked out is skipped.
                try
                {
                    string path = this.GetLocalVideoPath(lesson);
                    if (File.Exists(path))
                    {
                        items.Add(new MainForm.FileItem(path, lesson.Title ?? ("章节 " + lesson.Index.ToString("00"))));
                    }
                }
                catch
                {
                }
            }
        }
        if (!string.IsNullOrWhiteSpace(matcher.ExpectedPath) && items.Count > 0)
        {
            int startIndex = 0;
            int found = items.FindIndex(matcher.Matches);
            if (found >= 0)
            {
                startIndex = found;
            }
            if (startIndex > 0)
            {
                List<MainForm.FileItem> rotated = new List<MainForm.FileItem>();
                rotated.AddRange(items.GetRange(startIndex, items.Count - startIndex));
                rotated.AddRange(items.GetRange(0, startIndex));
                items = rotated;
            }
        }
        return items;
    }

    /// <summary>
    /// Fixes the header label at 34 pixels scaled by DPI and clips it to a rectangle inset by 1
    /// pixel with 15-pixel corners; it runs on each resize of the label.
    /// </summary>
    private void ApplyRoundedRegion()
    {
        if (this.headerBar == null || this.headerBar.IsDisposed)
        {
            return;
        }
        this.headerBar.BorderStyle = BorderStyle.None;
        this.headerBar.AutoSize = false;
        float scale = DpiHelper.GetDeviceDpi(this) / 96f;
        this.headerBar.Height = (int)(34f * scale);
        GraphicsPath path = new GraphicsPath();
        try
        {
            int diameter = 15;
            Rectangle bounds = this.headerBar.ClientRectangle;
            // A label with no size yet gets no region; the finally block still disposes the path.
            if (bounds.Width <= 0 || bounds.Height <= 0)
            {
                return;
            }
            bounds.Inflate(-1, -1);
            path.AddArc(bounds.X, bounds.Y, diameter, diameter, 180f, 90f);
            path.AddArc(bounds.Right - diameter, bounds.Y, diameter, diameter, 270f, 90f);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0f, 90f);
            path.AddArc(bounds.X, bounds.Bottom - diameter, diameter, diameter, 90f, 90f);
            path.CloseFigure();
            this.headerBar.Region?.Dispose();
            this.headerBar.Region = new Region(path);
        }
        finally
        {
            path.Dispose();
        }
    }

    /// <summary>
    /// Container height follows the label: a 34-pixel label gives 34 + 14 + 14 = 62, and the label
    /// sits at the top padding because the inner height equals its own.
    /// </summary>
    private void UpdateHeaderLayout()
    {
        if (this.headerContainer == null || this.headerBar == null || this.headerBar.IsDisposed)
        {
            return;
        }
        int topPadding = 14;
        int bottomPadding = 14;
        Padding padding = this.headerContainer.Padding;
        this.headerContainer.Padding = new Padding(padding.Left, topPadding, padding.Right, bottomPadding);
        int containerHeight = this.headerBar.Height + topPadding + bottomPadding;
        this.headerContainer.Height = containerHeight;
        int innerHeight = containerHeight - topPadding - bottomPadding;
        this.headerBar.Top = topPadding + (innerHeight - this.headerBar.Height) / 2;
    }

    /// <summary>
    /// Moves focus to the content panel, or clears the active control when that panel is gone;
    /// errors are ignored.
    /// </summary>
    private void FocusList()
    {
        try
        {
            if (this.headerBar != null && !this.headerBar.IsDisposed)
            {
                if (this.contentPanel != null && !this.contentPanel.IsDisposed)
                {
                    this.contentPanel.Focus();
                }
                else
                {
                    this.ActiveControl = null;
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The file name is the sanitized last segment of the resolved video address's path, so a query
    /// string does not change it. Without a usable address, the name is the index padded to two
    /// digits between two fixed strings.
    /// </summary>
    private string GetLocalVideoPath(Lesson lesson)
    {
        try
        {
            string url = this.ResolveUrl(lesson.VideoUrl);
            if (!string.IsNullOrWhiteSpace(url))
            {
                Uri uri = new Uri(url);
                string fileName = this.SanitizeFileName(Path.GetFileName(uri.LocalPath));
                if (!string.IsNullOrWhiteSpace(fileName))
                {
                    return Path.Combine(this.mediaFolder, fileName);
                }
            }
        }
        catch
        {
        }
        // Index 3, for example, appears as '03' between the two fixed parts.
        string fallbackName = StringTable.czn(-1881678319) + lesson.Index.ToString("00") + StringTable.czn(-1881678321);
        return Path.Combine(this.mediaFolder, fallbackName);
    }

    /// <summary>
    /// Looks in the course's attachment subfolder for a file with the first attachment's sanitized
    /// name. Returns null when there is no attachment, no folder, no match or any error.
    /// </summary>
    private string GetAttachmentPath(Lesson lesson)
    {
        try
        {
            UpdateSource attachment = lesson.Attachments?.FirstOrDefault();
            if (attachment == null || string.IsNullOrWhiteSpace(attachment.Url))
            {
                return null;
            }
            string folder = Path.Combine(this.mediaFolder, StringTable.czn(-1881683042));
            string fileName = this.SanitizeFileName(Path.GetFileName(attachment.Url));
            if (string.IsNullOrWhiteSpace(fileName) || !Directory.Exists(folder))
            {
                return null;
            }
            // The folder is scanned so the match ignores case and returns the file name as stored
            // on disk.
            foreach (string file in Directory.GetFiles(folder))
            {
                if (string.Equals(Path.GetFileName(file), fileName, StringComparison.OrdinalIgnoreCase))
                {
                    return file;
                }
            }
            return null;
        }
        catch
        {
            return null;
        }
    }
}
