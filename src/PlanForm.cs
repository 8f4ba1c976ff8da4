/*
 * Shows one course's study plan in an editable grid. Plan items come from an HTTP endpoint or from
 * a JSON cache file, and each item is merged by its Id with progress saved locally. Progress is
 * written back when a tracked cell changes and before refresh, export, print and closing. Shown
 * starts LoadPlanAsync, which fills the shared rows list; the grid is bound to that list through
 * bindingSource. UpdateTotal and UpdateProgress derive the footer total and the hero percentage
 * from the same rows. GetCellText feeds those rows, by column name, to both CSV export and paged
 * printing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

public sealed class PlanForm : Form {
    // Black/Purple theme palette.
    private static readonly Color AccentColor = Color.FromArgb(88, 48, 190);
    private static readonly Color AccentHoverColor = Color.FromArgb(145, 105, 248);
    /// <summary>
    /// The Dark and Light colors are picked per theme in ApplyTheme, GetHeroColors and the panel
    /// paint handlers; the accent colors are used in both themes.
    /// </summary>
    private static readonly Color DarkBackColor = Color.FromArgb(14, 19, 37);
    private static readonly Color DarkSurfaceColor = Color.FromArgb(22, 27, 46);
    private static readonly Color DarkAltRowColor = Color.FromArgb(30, 34, 59);
    private static readonly Color DarkBorderColor = Color.FromArgb(49, 52, 77);
    private static readonly Color LightBackColor = Color.FromArgb(245, 248, 255);
    private static readonly Color LightBorderColor = Color.FromArgb(225, 225, 244);
    /// <summary>
    /// Recorded by ApplyTheme and read later by GetHeroColors, the panel paint handlers and the
    /// note dialog, so repaints after a theme switch use the last applied theme.
    /// </summary>
    private ThemeMode currentTheme;
    /// <summary>
    /// Registered in the constructor and removed when the form closes. Invoke runs ApplyTheme on
    /// the form's UI thread and blocks the caller until it finishes, so the notification may be
    /// raised from any thread; once the form is disposed the call is skipped.
    /// </summary>
    private void OnThemeChanged(ThemeMode theme) {
        if (IsDisposed) {
            return;
        }
        Invoke(new Action(() => ApplyTheme(theme)));
    }
    /// <summary>
    /// JSON shape of a plan, used both for the remote response and for the cache file.
    /// LoadPlanAsync compares the Version and UpdatedUtc pair to decide whether a fetched plan
    /// replaces the cached one. Items starts as an empty list but becomes null when the JSON holds
    /// an explicit null, which the loader tolerates.
    /// </summary>
    public sealed class PlanPayload {
        [System.Text.Json.Serialization.JsonPropertyName("course_id")]
        public int CourseId { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("version")]
        public int Version { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("updated_utc")]
        public string? UpdatedUtc { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("items")]
        public List<PlanItem>? Items { get; set; } = new List<PlanItem>();
    }
    /// <summary>
    /// One plan entry as delivered. LoadPlanAsync skips entries whose Id is null or blank, because
    /// the Id is the key that links an entry to its saved progress.
    /// </summary>
    public sealed class PlanItem {
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public string? Id { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("session")]
        public string? Session { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("learn_min")]
        public int LearnMin { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("notes_min")]
        public int NotesMin { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("practice_min")]
        public int PracticeMin { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("teacher_note")]
        public string? TeacherNote { get; set; }
    }
    /// <summary>
    /// The row object bound to the grid. It mixes plan fields, shown in read-only columns, with the
    /// user's own fields: Done, Day, DateShamsi and UserNote. The class raises no property-change
    /// notifications, so code that changes a row outside the grid must repaint that row itself.
    /// </summary>
    public sealed class PlanRow {
        [System.ComponentModel.Browsable(false)]
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public string Id { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("done")]
        public bool Done { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("session")]
        public string Session { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("day")]
        public string Day { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("date_shamsi")]
        public string DateShamsi { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("learn_min")]
        public int LearnMin { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("notes_min")]
        public int NotesMin { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("practice_min")]
        public int PracticeMin { get; set; }
        /// <summary>
        /// Derived on every read and has no setter, so its column cannot write back. Example: 30
        /// learn + 15 notes + 20 practice gives 65.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("total_min")]
        public int TotalMin { get { return LearnMin + NotesMin + PracticeMin; } }
        [System.Text.Json.Serialization.JsonPropertyName("teacher_note")]
        public string TeacherNote { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("user_note")]
        public string UserNote { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("updated_utc")]
        public string UpdatedUtc { get; set; }
    }
    /// <summary>
    /// What is persisted per Id in the progress file: only the user-editable fields, plus the time
    /// of the save that wrote them.
    /// </summary>
    public sealed class ProgressRow {
        [System.Text.Json.Serialization.JsonPropertyName("done")]
        public bool Done { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("day")]
        public string Day { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("date_shamsi")]
        public string DateShamsi { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("user_note")]
        public string UserNote { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("updated_utc")]
        public string UpdatedUtc { get; set; }
    }
    /// <summary>
    /// Order matters here. bindingSource and rows must exist before SetupGrid binds them. The
    /// progress indicator is added only after InitializeComponent has built panelHeader. ApplyTheme
    /// comes last because it touches every control, including the indicator.
    /// </summary>
    public PlanForm(int courseId, string courseTitle, string planUrl, string dataDirectory) {
        bindingSource = new BindingSource();
        rows = new BindingList<PlanRow>();
        InitializeComponent();
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        panelHeader.Paint += PanelHeader_Paint;
        panelFooter.Paint += PanelFooter_Paint;
        panelHeader.Resize += PanelHeader_Resize;
        logoPictureBox.BackColor = Color.Transparent;
        // A missing or unreadable icon resource is ignored and the form keeps its default icon.
        try {
            Icon = ImageResources.ResourceIcon();
        }
        catch {
        }
        this.courseId = courseId;
        this.courseTitle = courseTitle ?? string.Empty;
        this.planUrl = planUrl ?? string.Empty;
        this.dataDirectory = dataDirectory ?? string.Empty;
        // The data directory is created up front so later cache and progress writes have a folder
        // to land in.
        if (!Directory.Exists(this.dataDirectory)) {
            Directory.CreateDirectory(this.dataDirectory);
        }
        planCachePath = Path.Combine(this.dataDirectory, "isatispace_plan.cache.json");
        progressPath = Path.Combine(this.dataDirectory, "isatispace_progress.json");
        Text = "برنامه روزانه باشگاه بصیرت";
        if (!string.IsNullOrWhiteSpace(this.courseTitle)) {
            Text = "باشگاه بصیرت - " + this.courseTitle;
        }
        // Loading waits for Shown, so the window is already visible while the status text reports
        // the fetch.
        Shown += PlanForm_Shown;
        // The last save happens on closing. The bitmap from MakeWhiteTransparent is owned by this
        // form and disposed here. The theme callback is removed so no further theme change calls
        // into a closed form.
        FormClosing += (object? closingSender, FormClosingEventArgs closingArgs) => {
            SaveProgress();
            if (logoImage != null) {
                try {
                    logoImage.Dispose();
                }
                catch {
                }
                logoImage = null;
            }
            ThemeManager.RemoveThemeChanged(OnThemeChanged);
        };
        SetupGrid();
        // Size and location set here are provisional; LayoutHero recomputes both a few lines below
        // and again on every header resize. BringToFront keeps the indicator above the logo inside
        // the header.
        progressIndicator = new ProgressIndicator();
        progressIndicator.Name = "isatispace_hero";
        progressIndicator.Size = new Size(720, 140);
        progressIndicator.Location = new Point(10, 6);
        progressIndicator.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        progressIndicator.BackColor = Color.Transparent;
        panelHeader.Controls.Add(progressIndicator);
        progressIndicator.BringToFront();
        // The loader looks an image up by name in the resource manager and yields null when the
        // object found is not an Image.
        progressIndicator.LoadImages((name) => ImageResources.GetResourceManager().GetObject(name) as Image);
        // The indicator shows 0 until a plan is loaded and UpdateProgress sets the real value.
        progressIndicator.SetTargetPercent(0f);
        LayoutHero();
        ThemeManager.AddThemeChanged(OnThemeChanged);
        ApplyTheme(ThemeManager.GetTheme());
    }
    /// <summary>
    /// Any theme other than Dark gets the light palette. Colors are assigned to the form, panels,
    /// grid styles, labels and buttons. The custom-painted header, footer and buttons are then
    /// invalidated so their paint handlers pick up the new currentTheme.
    /// </summary>
    public void ApplyTheme(ThemeMode theme) {
        currentTheme = theme;
        bool dark = theme == ThemeMode.Dark;
        Color formBack = dark ? DarkBackColor : LightBackColor;
        Color headerBack = dark ? DarkSurfaceColor : Color.White;
        Color gridBack = dark ? Color.FromArgb(18, 23, 43) : Color.White;
        Color altRowBack = dark ? DarkAltRowColor : Color.FromArgb(250, 251, 255);
        Color textColor = dark ? Color.FromArgb(248, 250, 252) : Color.FromArgb(31, 32, 66);
        Color statusColor = dark ? Color.FromArgb(185, 192, 210) : Color.FromArgb(86, 92, 120);
        Color gridLineColor = dark ? DarkBorderColor : Color.FromArgb(232, 236, 250);
        Color columnHeaderBack = dark ? DarkAltRowColor : Color.FromArgb(241, 244, 253);
        BackColor = formBack;
        panelHeader.BackColor = headerBack;
        panelFooter.BackColor = dark ? DarkSurfaceColor : Color.White;
        logoPictureBox.BackColor = Color.Transparent;
        // The null check keeps ApplyTheme usable on a form whose indicator has not been created
        // yet.
        if (progressIndicator != null) {
            progressIndicator.BackColor = Color.Transparent;
            ApplyHeroGradient();
        }
        ApplyLogo();
        dataGridView1.BackgroundColor = gridBack;
        dataGridView1.GridColor = gridLineColor;
        dataGridView1.DefaultCellStyle.BackColor = gridBack;
        dataGridView1.DefaultCellStyle.ForeColor = textColor;
        dataGridView1.DefaultCellStyle.SelectionBackColor = AccentColor;
        dataGridView1.DefaultCellStyle.SelectionForeColor = Color.White;
        // Cell text keeps the font that SetupGrid chose for the grid.
        dataGridView1.DefaultCellStyle.Font = dataGridView1.Font;
        dataGridView1.AlternatingRowsDefaultCellStyle.BackColor = altRowBack;
        dataGridView1.AlternatingRowsDefaultCellStyle.ForeColor = textColor;
        dataGridView1.AlternatingRowsDefaultCellStyle.SelectionBackColor = AccentColor;
        dataGridView1.AlternatingRowsDefaultCellStyle.SelectionForeColor = Color.White;
        dataGridView1.ColumnHeadersDefaultCellStyle.BackColor = columnHeaderBack;
        dataGridView1.ColumnHeadersDefaultCellStyle.ForeColor = (dark ? Color.FromArgb(226, 232, 240) : Color.FromArgb(58, 62, 92));
        // Header selection colors equal the normal header colors, so a selected header cell does
        // not look highlighted.
        dataGridView1.ColumnHeadersDefaultCellStyle.SelectionBackColor = columnHeaderBack;
        dataGridView1.ColumnHeadersDefaultCellStyle.SelectionForeColor = dataGridView1.ColumnHeadersDefaultCellStyle.ForeColor;
        dataGridView1.RowHeadersDefaultCellStyle.BackColor = gridBack;
        dataGridView1.RowHeadersDefaultCellStyle.ForeColor = textColor;
        dataGridView1.RowHeadersDefaultCellStyle.SelectionBackColor = AccentColor;
        dataGridView1.RowHeadersDefaultCellStyle.SelectionForeColor = Color.White;
        dataGridView1.AdvancedCellBorderStyle.Left = DataGridViewAdvancedCellBorderStyle.Single;
        dataGridView1.AdvancedCellBorderStyle.Right = DataGridViewAdvancedCellBorderStyle.Single;
        labelStatus.ForeColor = statusColor;
        labelTotalMin.ForeColor = textColor;
        labelStatus.BackColor = Color.Transparent;
        labelTotalMin.BackColor = Color.Transparent;
        // All three footer buttons share the accent colors; hover and press use the lighter
        // accent.
        foreach (Button button in new[] { refreshButton, exportButton, printButton }) {
            button.BackColor = AccentColor;
            button.ForeColor = Color.White;
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseDownBackColor = AccentHoverColor;
            button.FlatAppearance.MouseOverBackColor = AccentHoverColor;
            button.Invalidate();
        }
        panelHeader.Invalidate();
        progressIndicator?.Invalidate();
        logoPictureBox?.Invalidate();
        panelFooter.Invalidate();
        // Refresh repaints the grid immediately instead of waiting for the next invalidation pass.
        dataGridView1.Refresh();
    }
    /// <summary>
    /// Columns are built by hand, with AutoGenerateColumns off, and each binds to a PlanRow
    /// property through DataPropertyName. The column Name strings are the keys that GetCellText,
    /// AdjustColumnWidths, the edit handlers and the print code switch on, so renaming a column
    /// means updating every one of those strings.
    /// </summary>
    private void SetupGrid() {
        dataGridView1.AutoGenerateColumns = false;
        dataGridView1.AllowUserToAddRows = false;
        dataGridView1.AllowUserToDeleteRows = false;
        dataGridView1.MultiSelect = false;
        dataGridView1.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        dataGridView1.RowHeadersVisible = false;
        dataGridView1.RightToLeft = RightToLeft.Yes;
        dataGridView1.EnableHeadersVisualStyles = false;
        // With EditOnEnter a cell enters edit mode as soon as it becomes current, so one click
        // toggles the Done checkbox.
        dataGridView1.EditMode = DataGridViewEditMode.EditOnEnter;
        // If the fonts cannot be created, the grid and form keep their existing font.
        try {
            Font gridFont = new("Segoe UI", 9f);
            Font = gridFont;
            dataGridView1.Font = gridFont;
            dataGridView1.ColumnHeadersDefaultCellStyle.Font = new("Segoe UI", 9f, FontStyle.Bold);
        }
        catch {
        }
        // DoubleBuffered is a non-public Control property, so it is set through reflection to cut
        // flicker while scrolling. Any failure just leaves buffering off.
        try {
            typeof(DataGridView).InvokeMember("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.SetProperty, null, dataGridView1, new object[] { true });
        }
        catch {
        }
        dataGridView1.BorderStyle = BorderStyle.None;
        dataGridView1.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        dataGridView1.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        dataGridView1.RowTemplate.Height = 38;
        dataGridView1.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
        dataGridView1.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        dataGridView1.DefaultCellStyle.Padding = new(8, 4, 8, 4);
        dataGridView1.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
        dataGridView1.AlternatingRowsDefaultCellStyle.WrapMode = DataGridViewTriState.False;
        dataGridView1.ColumnHeadersDefaultCellStyle.Padding = new(8, 8, 8, 8);
        dataGridView1.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
        // These copy the header colors current at this point; ApplyTheme later overwrites them
        // with the theme's own header colors.
        dataGridView1.ColumnHeadersDefaultCellStyle.SelectionBackColor = dataGridView1.ColumnHeadersDefaultCellStyle.BackColor;
        dataGridView1.ColumnHeadersDefaultCellStyle.SelectionForeColor = dataGridView1.ColumnHeadersDefaultCellStyle.ForeColor;
        dataGridView1.ColumnHeadersHeight = 44;
        dataGridView1.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        dataGridView1.Columns.Clear();
        // Only Done, Day, the date and the user note are editable; every other column is ReadOnly.
        DataGridViewCheckBoxColumn doneColumn = new DataGridViewCheckBoxColumn() {
            Name = "isatispace_done",
            HeaderText = "انجام",
            DataPropertyName = nameof(PlanRow.Done),
            Width = 80
        };
        doneColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        DataGridViewTextBoxColumn sessionColumn = new DataGridViewTextBoxColumn() {
            Name = "isatispace_session",
            HeaderText = "جلسه",
            DataPropertyName = nameof(PlanRow.Session),
            ReadOnly = true,
            Width = 80
        };
        sessionColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        sessionColumn.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
        DataGridViewTextBoxColumn dayColumn = new DataGridViewTextBoxColumn() {
            Name = "isatispace_day",
            HeaderText = "روز",
            DataPropertyName = nameof(PlanRow.Day),
            Width = 100
        };
        dayColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        dayColumn.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
        // NullValue displays "-" for a null value, and DataSourceNullValue writes an empty string
        // back when the user clears the cell. LoadPlanAsync also seeds "-" for rows that have no
        // saved date.
        SeparatedTextColumn dateColumn = new SeparatedTextColumn() {
            Name = "isatispace_date",
            HeaderText = "تاریخ",
            DataPropertyName = nameof(PlanRow.DateShamsi),
            Width = 120
        };
        dateColumn.SetMask("HH:mm");
        dateColumn.SetPromptChar('-');
        dateColumn.DefaultCellStyle.NullValue = "-";
        dateColumn.DefaultCellStyle.DataSourceNullValue = string.Empty;
        dateColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        dateColumn.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
        DataGridViewTextBoxColumn learnColumn = new DataGridViewTextBoxColumn() {
            Name = "isatispace_learn",
            HeaderText = "آموزش (دقیقه)",
            DataPropertyName = nameof(PlanRow.LearnMin),
            ReadOnly = true,
            Width = 100
        };
        learnColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        DataGridViewTextBoxColumn notesColumn = new DataGridViewTextBoxColumn() {
            Name = "isatispace_notes",
            HeaderText = "نکات جزوه (دقیقه)",
            DataPropertyName = nameof(PlanRow.NotesMin),
            ReadOnly = true,
            Width = 130
        };
        notesColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        DataGridViewTextBoxColumn practiceColumn = new DataGridViewTextBoxColumn() {
            Name = "isatispace_practice",
            HeaderText = "تمرین(دقیقه)",
            DataPropertyName = nameof(PlanRow.PracticeMin),
            ReadOnly = true,
            Width = 100
        };
        practiceColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        // The header text is shown as is; this column displays TotalMin, the sum of the three
        // minute columns.
        DataGridViewTextBoxColumn totalColumn = new DataGridViewTextBoxColumn() {
            Name = "isatispace_min",
            HeaderText = "اسلات",
            DataPropertyName = nameof(PlanRow.TotalMin),
            ReadOnly = true,
            Width = 90
        };
        totalColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        totalColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
        DataGridViewTextBoxColumn teacherNoteColumn = new DataGridViewTextBoxColumn() {
            Name = "isatispace_teacher_note",
            HeaderText = "نکته استاد",
            DataPropertyName = nameof(PlanRow.TeacherNote),
            ReadOnly = true,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
            Width = 350
        };
        teacherNoteColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
        DataGridViewTextBoxColumn userNoteColumn = new DataGridViewTextBoxColumn() {
            Name = "isatispace_user_note",
            HeaderText = "یادداشت من",
            DataPropertyName = nameof(PlanRow.UserNote),
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            MinimumWidth = 150,
            SortMode = DataGridViewColumnSortMode.NotSortable
        };
        userNoteColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
        // Clicking this column opens the note dialog in Grid_CellContentClick. Export and printing
        // exclude it by name.
        DataGridViewButtonColumn noteActionColumn = new DataGridViewButtonColumn() {
            Name = "isatispace_note_action",
            HeaderText = string.Empty,
            Text = "✎",
            UseColumnTextForButtonValue = true,
            Width = 30,
            Resizable = DataGridViewTriState.False,
            FlatStyle = FlatStyle.Popup
        };
        // The AddRange order sets the initial DisplayIndex, and export and printing follow
        // DisplayIndex.
        dataGridView1.Columns.AddRange(new DataGridViewColumn[] { doneColumn, sessionColumn, dayColumn, dateColumn, learnColumn, notesColumn, practiceColumn, totalColumn, teacherNoteColumn, userNoteColumn, noteActionColumn });
        bindingSource.DataSource = rows;
        dataGridView1.DataSource = bindingSource;
        // A checkbox change is committed at once by the dirty-state handler, which in turn fires
        // CellValueChanged, which saves progress.
        dataGridView1.CurrentCellDirtyStateChanged += Grid_CurrentCellDirtyStateChanged;
        dataGridView1.CellValueChanged += Grid_CellValueChanged;
        dataGridView1.EditingControlShowing += Grid_EditingControlShowing;
        dataGridView1.CellBeginEdit += Grid_CellBeginEdit;
        dataGridView1.HandleCreated += Grid_HandleCreated;
        dataGridView1.CellContentClick += Grid_CellContentClick;
    }
    /// <summary>
    /// A negative index means a header cell. An empty date cell is set to the "-" placeholder
    /// before editing starts, so the editor opens with the same text the cell displayed.
    /// </summary>
    private void Grid_CellBeginEdit(object? sender, DataGridViewCellCancelEventArgs e) {
        if (e.RowIndex < 0 || e.ColumnIndex < 0) {
            return;
        }
        if (dataGridView1.Columns[e.ColumnIndex].Name == "isatispace_date") {
            DataGridViewCell cell = dataGridView1.Rows[e.RowIndex].Cells[e.ColumnIndex];
            if (string.IsNullOrWhiteSpace(Convert.ToString(cell.Value))) {
                cell.Value = "-";
            }
        }
    }
    /// <summary>
    /// The grid reuses its editing controls, so the Enter handler is first detached from the
    /// previous editor to keep handlers from stacking up on one TextBox. For both date and other
    /// text editors the caret is moved to the end. That move is posted with BeginInvoke so it runs
    /// after the grid has finished showing the control and applying its own selection. Editors that
    /// are not TextBoxes leave editingTextBox null.
    /// </summary>
    private void Grid_EditingControlShowing(object? sender, DataGridViewEditingControlShowingEventArgs e) {
        if (editingTextBox != null) {
            editingTextBox.Enter -= EditingTextBox_Enter;
            editingTextBox = null;
        }
        DataGridViewColumn? column = dataGridView1.CurrentCell?.OwningColumn;
        if (column == null) {
            return;
        }
        if (column.Name == "isatispace_date") {
            if (e.Control is TextBox dateTextBox) {
                editingTextBox = dateTextBox;
                editingTextBox.Enter += EditingTextBox_Enter;
                BeginInvoke(new Action(() => {
                    try {
                        dateTextBox.SelectionStart = dateTextBox.TextLength;
                        dateTextBox.SelectionLength = 0;
                    }
                    catch {
                    }
                }));
            }
            return;
        }
        if (e.Control is TextBox textBox) {
            editingTextBox = textBox;
            editingTextBox.Enter += EditingTextBox_Enter;
            BeginInvoke(new Action(() => {
                try {
                    textBox.SelectionStart = textBox.TextLength;
                    textBox.SelectionLength = 0;
                }
                catch {
                }
            }));
        }
    }
    /// <summary>
    /// Moves the caret to the end again whenever the editor regains focus. An exception from an
    /// editor that is already gone is ignored.
    /// </summary>
    private void EditingTextBox_Enter(object? sender, EventArgs e) {
        if (sender is TextBox textBox) {
            try {
                textBox.SelectionStart = textBox.TextLength;
                textBox.SelectionLength = 0;
            }
            catch {
            }
        }
    }
    /// <summary>
    /// Each width is the header text's measured width plus 28 px, raised to a per-column minimum;
    /// the note button column is fixed at 50. Example: a header measuring 60 px gives 88, so the
    /// date column becomes max(88, 120) = 120 and a minute column becomes max(88, 90) = 90. This
    /// replaces the widths given in SetupGrid.
    /// </summary>
    private void AdjustColumnWidths() {
        try {
            Font headerFont = dataGridView1.ColumnHeadersDefaultCellStyle.Font ?? dataGridView1.Font;
            foreach (DataGridViewColumn column in dataGridView1.Columns) {
                string headerText = column.HeaderText ?? string.Empty;
                int width = TextRenderer.MeasureText(headerText, headerFont).Width + 28;
                if (column.Name == "isatispace_teacher_note" || column.Name == "isatispace_user_note") {
                    width = Math.Max(width, 220);
                } else if (column.Name == "isatispace_notes") {
                    width = Math.Max(width, 130);
                } else if (column.Name == "isatispace_date") {
                    width = Math.Max(width, 120);
                } else if (column.Name == "isatispace_done") {
                    width = Math.Max(width, 80);
                } else if (column.Name == "isatispace_note_action") {
                    width = 50;
                } else {
                    width = Math.Max(width, 90);
                }
                column.Width = width;
            }
        }
        catch {
        }
    }
    /// <summary>
    /// The required width is the sum of column widths, plus 40 px of slack, plus the scrollbar
    /// width when the grid's vertical scrollbar is visible, plus the window frame, which is Size
    /// minus ClientSize. Example: columns 1200, scrollbar 17, frame 16 gives 1200 + 57 + 16 = 1273.
    /// That value becomes the minimum width, and the form only ever grows to meet it.
    /// </summary>
    private void AdjustFormWidth() {
        try {
            int columnsWidth = 0;
            foreach (DataGridViewColumn column in dataGridView1.Columns) {
                columnsWidth += column.Width;
            }
            int extraWidth = 40;
            // The grid's vertical scrollbar is found among its child controls.
            VScrollBar? scrollBar = dataGridView1.Controls.OfType<VScrollBar>().FirstOrDefault();
            if (scrollBar?.Visible == true) {
                extraWidth += SystemInformation.VerticalScrollBarWidth;
            }
            int contentWidth = columnsWidth + extraWidth;
            int frameWidth = Size.Width - ClientSize.Width;
            int requiredWidth = contentWidth + frameWidth;
            MinimumSize = new Size(requiredWidth, 520);
            if (Width < requiredWidth) {
                Width = requiredWidth;
            }
        }
        catch {
        }
    }
    /// <summary>
    /// Saved progress is read before the fetch, then plan items and progress are merged into new
    /// rows that replace the bound list. isLoading keeps Grid_CellValueChanged from saving while
    /// rows are swapped. The refresh button stays disabled until the finally block, so a second
    /// load cannot start mid-way.
    /// </summary>
    private async Task LoadPlanAsync() {
        try {
            isLoading = true;
            labelStatus.Text = "در حال دریافت برنامه...";
            refreshButton.Enabled = false;
            Dictionary<string, ProgressRow> progress = LoadProgress();
            PlanPayload? cachedPlan = LoadCachedPlan();
            PlanPayload? remotePlan = null;
            // Without a plan URL only the cache is used, and lastError keeps whatever value it
            // already had.
            if (!string.IsNullOrWhiteSpace(planUrl)) {
                remotePlan = await FetchPlanAsync();
            }
            // An error is shown only when neither source produced a plan. With a cached plan
            // available, a failed fetch falls back silently.
            if (remotePlan == null && cachedPlan == null && !string.IsNullOrWhiteSpace(lastError)) {
                labelStatus.Text = "خطا در دریافت برنامه: " + lastError;
            }
            PlanPayload? plan = cachedPlan;
            if (remotePlan != null) {
                // The remote plan wins, and is written to the cache, when there is no cache or
                // when either Version or UpdatedUtc differs; a null stamp counts as empty and case
                // is ignored. Example: cache at version 3 and remote at version 4 means remote is
                // used. Same version and same stamp means the cached copy is kept and nothing is
                // written.
                if (cachedPlan == null || remotePlan.Version != cachedPlan.Version || !string.Equals(remotePlan.UpdatedUtc ?? string.Empty, cachedPlan.UpdatedUtc ?? string.Empty, StringComparison.OrdinalIgnoreCase)) {
                    plan = remotePlan;
                    SaveCachedPlan(remotePlan);
                } else {
                    plan = cachedPlan;
                }
            }
            // With no plan the grid is emptied and both the total and the progress drop to zero.
            // The "no plan" text is skipped when an error message was already set.
            if (plan == null) {
                if (string.IsNullOrWhiteSpace(lastError)) {
                    labelStatus.Text = "برنامه‌ای یافت نشد.";
                }
                rows.Clear();
                UpdateTotal();
                UpdateProgress();
                return;
            }
            List<PlanRow> planRows = new List<PlanRow>();
            if (plan.Items != null) {
                foreach (PlanItem item in plan.Items) {
                    if (item == null || string.IsNullOrWhiteSpace(item.Id)) {
                        continue;
                    }
                    // DateShamsi starts as the "-" placeholder and is replaced only by a non-blank
                    // saved date.
                    PlanRow row = new PlanRow() {
                        Id = item.Id.Trim(),
                        Session = item.Session ?? string.Empty,
                        LearnMin = item.LearnMin,
                        NotesMin = item.NotesMin,
                        PracticeMin = item.PracticeMin,
                        TeacherNote = item.TeacherNote ?? string.Empty,
                        DateShamsi = "-"
                    };
                    // Saved fields are matched by the trimmed Id; an item with no saved entry
                    // keeps its defaults, not done and with an empty note.
                    if (progress.TryGetValue(row.Id, out ProgressRow? saved)) {
                        row.Done = saved.Done;
                        row.Day = saved.Day ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(saved.DateShamsi)) {
                            row.DateShamsi = saved.DateShamsi;
                        }
                        row.UserNote = saved.UserNote ?? string.Empty;
                    }
                    planRows.Add(row);
                }
            }
            // Sessions that parse as numbers come first in numeric order; the rest sort after them
            // as int.MaxValue. Ties are broken by the session text. Example: "10", "2", "x"
            // becomes 2, 10, x, where plain text order would put "10" before "2".
            planRows = planRows.OrderBy((PlanRow row) => TryParseSessionNumber(row.Session, out int number) ? number : int.MaxValue).ThenBy((PlanRow row) => row.Session ?? string.Empty).ToList();
            // List-change events are paused so the grid is not refreshed once per Add;
            // ResetBindings then refreshes it once for the whole list.
            rows.RaiseListChangedEvents = false;
            rows.Clear();
            foreach (PlanRow row in planRows) {
                rows.Add(row);
            }
            rows.RaiseListChangedEvents = true;
            bindingSource.ResetBindings(false);
            dataGridView1.Refresh();
            labelStatus.Text = $"نسخه برنامه: {plan.Version} - {plan.UpdatedUtc}";
            UpdateTotal();
            UpdateProgress();
            // Widths are recomputed after the data is in place, and the form is then widened to
            // fit them.
            AdjustColumnWidths();
            AdjustFormWidth();
        }
        catch (Exception ex) {
            labelStatus.Text = "خطا: " + ex.Message;
        }
        finally {
            refreshButton.Enabled = true;
            isLoading = false;
        }
    }
    /// <summary>
    /// The percentage is weighted by minutes, not by row count. Example: a done row of 60 min and
    /// an open row of 40 min gives 60 / 100 = 60%. Negative totals count as 0. When the total is
    /// effectively zero the result stays 0, which avoids a division by zero.
    /// </summary>
    private void UpdateProgress() {
        if (progressIndicator == null) {
            return;
        }
        if (rows == null || rows.Count == 0) {
            progressIndicator.SetTargetPercent(0f);
            return;
        }
        double totalMinutes = 0d;
        double minutes;
        double doneMinutes = 0d;
        foreach (PlanRow row in rows) {
            minutes = row.TotalMin;
            if (minutes < 0d) {
                minutes = 0d;
            }
            totalMinutes += minutes;
            if (row.Done) {
                doneMinutes += minutes;
            }
        }
        float percent = 0f;
        if (totalMinutes > 0.0001) {
            percent = (float)(doneMinutes / totalMinutes * 100d);
        }
        progressIndicator.SetTargetPercent(percent);
    }
    /// <summary>
    /// Any edit in progress is committed and saved before reloading, because the reload replaces
    /// every row object. The load is fire-and-forget; LoadPlanAsync catches its own exceptions.
    /// </summary>
    private void ButtonRefresh_Click(object? sender, EventArgs e) {
        try {
            dataGridView1.EndEdit();
            dataGridView1.CommitEdit(DataGridViewDataErrorContexts.Commit);
            SaveProgress();
        }
        catch {
        }
        _ = LoadPlanAsync();
    }
    /// <summary>
    /// The same commit and save runs first so the file reflects the latest edits. Output is UTF-8
    /// with a BOM. Columns are the visible ones except the note button, in DisplayIndex order. Rows
    /// follow the order of the bound list, and Done is written as YES or NO via GetCellText.
    /// </summary>
    private void ButtonExport_Click(object? sender, EventArgs e) {
        try {
            dataGridView1.EndEdit();
            dataGridView1.CommitEdit(DataGridViewDataErrorContexts.Commit);
            SaveProgress();
        }
        catch {
        }
        try {
            using (SaveFileDialog dialog = new()) {
                dialog.Title = "خروجی CSV";
                dialog.Filter = "CSV (*.csv)|*.csv";
                dialog.FileName = "isatispace_plan";
                if (dialog.ShowDialog(this) != DialogResult.OK) {
                    return;
                }
                using FileStream stream = new(dialog.FileName, FileMode.Create, FileAccess.Write, FileShare.Read);
                using StreamWriter writer = new(stream, new UTF8Encoding(true));
                List<DataGridViewColumn> columns = dataGridView1.Columns.Cast<DataGridViewColumn>().Where((DataGridViewColumn c) => c.Visible && c.Name != "isatispace_note_action").OrderBy((DataGridViewColumn c) => c.DisplayIndex).ToList();
                writer.WriteLine(string.Join(",", columns.Select((DataGridViewColumn c) => EscapeCsv(c.HeaderText))));
                foreach (PlanRow row in rows) {
                    List<string> values = new(columns.Count);
                    foreach (DataGridViewColumn c in columns) {
                        values.Add(EscapeCsv(GetCellText(row, c.Name)));
                    }
                    writer.WriteLine(string.Join(",", values));
                }
            }
            labelStatus.Text = "خروجی CSV ساخته شد.";
        }
        catch (Exception ex) {
            MessageBox.Show(this, "خروجی ناموفق بود: " + ex.Message, "برنامه باشگاه بصیرت", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
    /// <summary>
    /// The PrintDocument is created once and reused with its handlers attached. printRowIndex is
    /// reset before Print and again in BeginPrint, so every job starts from the first row.
    /// </summary>
    private void ButtonPrint_Click(object? sender, EventArgs e) {
        try {
            dataGridView1.EndEdit();
            dataGridView1.CommitEdit(DataGridViewDataErrorContexts.Commit);
            SaveProgress();
        }
        catch {
        }
        try {
            if (printDocument == null) {
                printDocument = new PrintDocument();
                printDocument.BeginPrint += PrintDocument_BeginPrint;
                printDocument.PrintPage += PrintDocument_PrintPage;
            }
            using PrintDialog dialog = new();
            dialog.AllowSomePages = true;
            dialog.AllowSelection = false;
            dialog.UseEXDialog = true;
            dialog.Document = printDocument;
            if (dialog.ShowDialog(this) != DialogResult.OK) {
                return;
            }
            printRowIndex = 0;
            printDocument.Print();
        }
        catch (Exception ex) {
            MessageBox.Show(this, "پرینت ناموفق بود: " + ex.Message, "برنامه باشگاه بصیرت", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
    /// <summary>
    /// The width is clamped to at least 10 so very narrow columns still measure, and the height is
    /// rounded up so wrapped text is not clipped.
    /// </summary>
    private static int MeasureTextHeight(Graphics graphics, Font font, string text, int width, StringFormat format) {
        text ??= string.Empty;
        if (width < 10) {
            width = 10;
        }
        SizeF size = graphics.MeasureString(text, font, width, format);
        return (int)Math.Ceiling(size.Height);
    }
    /// <summary>
    /// Called once per page, with printRowIndex carrying the next row across calls. The table is
    /// drawn in margin-relative coordinates scaled by the margin width divided by the total column
    /// width, where each column counts as at least 60, and the scale is limited to between 0.5 and
    /// 1. Example: 650 of margin width for 1300 of columns gives 0.5; columns totalling 500 print
    /// at 1.
    /// </summary>
    private void PrintDocument_PrintPage(object? sender, PrintPageEventArgs e) {
        Graphics graphics = e.Graphics!;
        Rectangle margin = e.MarginBounds;
        using Font titleFont = new(Font.FontFamily, 11f, FontStyle.Bold);
        using Font headerFont = new(Font.FontFamily, 9f, FontStyle.Bold);
        using Font bodyFont = new(Font.FontFamily, 9f, FontStyle.Regular);
        using Pen gridPen = new(Color.Gray, 1f);
        using StringFormat noteFormat = new();
        noteFormat.Alignment = StringAlignment.Near;
        noteFormat.LineAlignment = StringAlignment.Near;
        noteFormat.Trimming = StringTrimming.Word;
        noteFormat.FormatFlags = StringFormatFlags.DirectionRightToLeft;
        int y = 0;
        string title;
        if (string.IsNullOrWhiteSpace(courseTitle)) {
            title = "برنامه روزانه باشگاه بصیرت";
        } else {
            title = "باشگاه بصیرت - " + courseTitle;
        }
        using StringFormat titleFormat = new() {
            Alignment = StringAlignment.Far,
            LineAlignment = StringAlignment.Near,
            FormatFlags = StringFormatFlags.DirectionRightToLeft
        };
        // The title is drawn before the transform is applied. y then continues as the vertical
        // position inside the scaled, margin-relative table.
        graphics.DrawString(title, titleFont, Brushes.Black, new RectangleF(margin.Left, y, margin.Width, titleFont.Height), titleFormat);
        y += (int)(titleFont.GetHeight(graphics) + 10f);
        List<DataGridViewColumn> columns = dataGridView1.Columns.Cast<DataGridViewColumn>().Where((DataGridViewColumn c) => c.Visible && c.Name != "isatispace_note_action").OrderBy((DataGridViewColumn c) => c.DisplayIndex).ToList();
        int totalWidth = columns.Sum((DataGridViewColumn c) => Math.Max(60, c.Width));
        float scale = (float)margin.Width / (float)totalWidth;
        if (scale > 1f) {
            scale = 1f;
        }
        if (scale < 0.5f) {
            scale = 0.5f;
        }
        graphics.TranslateTransform(margin.Left, margin.Top);
        graphics.ScaleTransform(scale, scale);
        // These widths use the same 60 minimum as totalWidth, so the columns exactly fill the
        // scaled width.
        List<int> widths = columns.Select((DataGridViewColumn c) => Math.Max(60, c.Width)).ToList();
        int pageHeight = (int)(margin.Height / scale);
        int minRowHeight = (int)(bodyFont.GetHeight(graphics) + 10f);
        int headerHeight = (int)(headerFont.GetHeight(graphics) + 12f);
        int x = 0;
        Rectangle cellBounds;
        using StringFormat headerFormat = new() {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            FormatFlags = StringFormatFlags.DirectionRightToLeft
        };
        using StringFormat cellFormat = new() {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.EllipsisCharacter,
            FormatFlags = StringFormatFlags.DirectionRightToLeft
        };
        // The header row is drawn on every page, because each page starts a new call.
        for (int i = 0; i < columns.Count; i++) {
            cellBounds = new Rectangle(x, y, widths[i], headerHeight);
            graphics.DrawRectangle(gridPen, cellBounds);
            graphics.DrawString(columns[i].HeaderText, headerFont, Brushes.Black, cellBounds, headerFormat);
            x += widths[i];
        }
        y += headerHeight;
        int bodyTop = y;
        while (printRowIndex < rows.Count) {
            PlanRow row = rows[printRowIndex];
            int rowHeight = minRowHeight;
            // Only the two note columns can make a row taller. Their text is measured at the cell
            // width minus 8 px of inset, then 8 px is added, and the tallest note sets the row
            // height.
            for (int i = 0; i < columns.Count; i++) {
                string columnName = columns[i].Name;
                if (columnName == "isatispace_teacher_note" || columnName == "isatispace_user_note") {
                    string noteText = GetCellText(row, columnName);
                    int noteHeight = MeasureTextHeight(graphics, bodyFont, noteText, widths[i] - 8, noteFormat) + 8;
                    if (noteHeight > rowHeight) {
                        rowHeight = noteHeight;
                    }
                }
            }
            // A row that does not fit on the remaining page is deferred whole to the next page
            // rather than split; a row taller than a whole page is cut at the page's end instead.
            // pageHeight is in scaled units: with a 900-unit margin height and scale 0.75,
            // pageHeight is 1200.
            if (y + rowHeight > pageHeight && y > bodyTop) {
                e.HasMorePages = true;
                graphics.ResetTransform();
                return;
            }
            // This cut applies only to the first row on a page, since any later row that does not
            // fit has already returned above.
            rowHeight = Math.Min(rowHeight, pageHeight - y);
            x = 0;
            for (int i = 0; i < columns.Count; i++) {
                cellBounds = new Rectangle(x, y, widths[i], rowHeight);
                graphics.DrawRectangle(gridPen, cellBounds);
                string columnName = columns[i].Name;
                string cellText = GetCellText(row, columnName);
                if (columnName == "isatispace_teacher_note" || columnName == "isatispace_user_note") {
                    Rectangle textBounds = new(cellBounds.X + 4, cellBounds.Y + 4, cellBounds.Width - 8, cellBounds.Height - 8);
                    graphics.DrawString(cellText, bodyFont, Brushes.Black, textBounds, noteFormat);
                } else {
                    graphics.DrawString(cellText, bodyFont, Brushes.Black, cellBounds, cellFormat);
                }
                x += widths[i];
            }
            y += rowHeight;
            printRowIndex++;
        }
        // Once every row is printed the index returns to 0, so the next print starts at the top.
        e.HasMorePages = false;
        printRowIndex = 0;
        graphics.ResetTransform();
    }
    /// <summary>
    /// A value is quoted when it contains a quote, a comma or a line break, and inner quotes are
    /// doubled. Example: a"b,c becomes "a""b,c"; plain text passes through unchanged.
    /// </summary>
    private static string EscapeCsv(string value) {
        value ??= string.Empty;
        if (value.Contains("\"") || (value.Contains(",") || value.Contains("\r") || value.Contains("\n"))) {
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
        return value;
    }
    /// <summary>
    /// Export and printing share this, so both show the same text per column. A null row or an
    /// unknown column name yields an empty string. Numbers use the current culture's formatting.
    /// </summary>
    private static string GetCellText(PlanRow row, string columnName) {
        if (row == null) {
            return string.Empty;
        }
        switch (columnName) {
            case "isatispace_done":
                return row.Done ? "YES" : "NO";
            case "isatispace_session":
                return row.Session ?? string.Empty;
            case "isatispace_day":
                return row.Day ?? string.Empty;
            case "isatispace_date":
                return row.DateShamsi ?? string.Empty;
            case "isatispace_learn":
                return row.LearnMin.ToString();
            case "isatispace_notes":
                return row.NotesMin.ToString();
            case "isatispace_practice":
                return row.PracticeMin.ToString();
            case "isatispace_min":
                return row.TotalMin.ToString();
            case "isatispace_teacher_note":
                return row.TeacherNote ?? string.Empty;
            case "isatispace_user_note":
                return row.UserNote ?? string.Empty;
            default:
                return string.Empty;
        }
    }
    /// <summary>
    /// Two fixed marker strings are stripped and the rest is parsed as an invariant-culture
    /// integer. Example: "TT12" gives 12, while "12a" or blank text fails and sorts after the
    /// numbers.
    /// </summary>
    private static bool TryParseSessionNumber(string text, out int number) {
        number = 0;
        if (string.IsNullOrWhiteSpace(text)) {
            return false;
        }
        text = text.Trim();
        text = text.Replace("جلسه", string.Empty).Replace("TT", string.Empty).Trim();
        return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number);
    }
    /// <summary>
    /// A missing, blank, unreadable or unparsable cache file yields null and is treated exactly
    /// like having no cache.
    /// </summary>
    private PlanPayload? LoadCachedPlan() {
        try {
            if (!File.Exists(planCachePath)) {
                return null;
            }
            string json = File.ReadAllText(planCachePath);
            if (string.IsNullOrWhiteSpace(json)) {
                return null;
            }
            return System.Text.Json.JsonSerializer.Deserialize<PlanPayload>(json, CreateJsonOptions(false));
        }
        catch {
            return null;
        }
    }
    /// <summary>
    /// Failures to write the cache are ignored, so the fetched plan is still shown.
    /// </summary>
    private void SaveCachedPlan(PlanPayload plan) {
        try {
            string json = System.Text.Json.JsonSerializer.Serialize(plan, CreateJsonOptions(true));
            File.WriteAllText(planCachePath, json);
        }
        catch {
        }
    }
    /// <summary>
    /// lastError is cleared first so an earlier failure is not reported again. A new HttpClient
    /// with a 25-second timeout is built per call. On any exception the full exception text is
    /// stored in lastError, which LoadPlanAsync shows, and null is returned.
    /// </summary>
    private async Task<PlanPayload?> FetchPlanAsync() {
        lastError = null;
        try {
            using HttpClient client = new();
            client.Timeout = TimeSpan.FromSeconds(25d);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("PririRel");
            client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
            string json = await client.GetStringAsync(planUrl);
            if (string.IsNullOrWhiteSpace(json)) {
                return null;
            }
            // A leading byte-order-mark character is removed so the parser starts at the JSON
            // itself.
            if (json.Length >= 1 && json[0] == '\uFEFF') {
                json = json.TrimStart('\uFEFF');
            }
            PlanPayload? payload = System.Text.Json.JsonSerializer.Deserialize<PlanPayload>(json, CreateJsonOptions(false));
            if (payload == null) {
                return null;
            }
            // Ids are trimmed here so they match the trimmed Ids used as progress keys.
            if (payload.Items != null) {
                foreach (PlanItem? item in payload.Items) {
                    if (item?.Id != null) {
                        item.Id = item.Id.Trim();
                    }
                }
            }
            return payload;
        }
        catch (Exception ex) {
            lastError = ex.ToString();
            return null;
        }
    }
    /// <summary>
    /// A missing, blank or unreadable progress file yields an empty map, so every row starts as not
    /// done with no note.
    /// </summary>
    private Dictionary<string, ProgressRow> LoadProgress() {
        try {
            if (!File.Exists(progressPath)) {
                return new Dictionary<string, ProgressRow>(StringComparer.OrdinalIgnoreCase);
            }
            string json = File.ReadAllText(progressPath);
            if (string.IsNullOrWhiteSpace(json)) {
                return new Dictionary<string, ProgressRow>(StringComparer.OrdinalIgnoreCase);
            }
            return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, ProgressRow>>(json, CreateJsonOptions(false)) ?? new Dictionary<string, ProgressRow>(StringComparer.OrdinalIgnoreCase);
        }
        catch {
            return new Dictionary<string, ProgressRow>(StringComparer.OrdinalIgnoreCase);
        }
    }
    private void SaveProgress() {
        try {
            // The progress file is rebuilt from the rows currently shown, so saved entries for Ids
            // that are no longer in the plan are dropped on the next save. With no rows shown (no
            // plan, or not loaded yet) there is nothing to rebuild it from, and it is kept.
            if (rows.Count == 0) {
                return;
            }
            // Every entry is re-stamped with the current UTC time in round-trip format on each
            // save, including entries that did not change. When two rows share an Id, the later
            // row wins.
            Dictionary<string, ProgressRow> progress = new(StringComparer.OrdinalIgnoreCase);
            foreach (PlanRow row in rows) {
                if (row == null) {
                    continue;
                }
                if (string.IsNullOrWhiteSpace(row.Id)) {
                    continue;
                }
                progress[row.Id] = new ProgressRow() {
                    Done = row.Done,
                    Day = row.Day ?? string.Empty,
                    DateShamsi = row.DateShamsi ?? string.Empty,
                    UserNote = row.UserNote ?? string.Empty,
                    UpdatedUtc = DateTime.UtcNow.ToString("O")
                };
            }
            string json = System.Text.Json.JsonSerializer.Serialize(progress, CreateJsonOptions(true));
            File.WriteAllText(progressPath, json);
        }
        catch {
        }
    }
    /// <summary>
    /// The label shows the sum of every row's TotalMin. Example: rows of 65 and 40 show 105.
    /// </summary>
    private void UpdateTotal() {
        try {
            int total = 0;
            foreach (PlanRow row in rows) {
                total += row == null ? 0 : row.TotalMin;
            }
            labelTotalMin.Text = $"مجموع: {total} دقیقه";
        }
        catch {
            labelTotalMin.Text = "مجموع: -";
        }
    }
    /// <summary>
    /// The same options serve the cache, the remote plan and the progress file. Property names
    /// match case-insensitively and numbers may arrive quoted, so "30" reads as 30. Indentation is
    /// used only when writing.
    /// </summary>
    private static System.Text.Json.JsonSerializerOptions CreateJsonOptions(bool indented) {
        System.Text.Json.JsonSerializerOptions options = new System.Text.Json.JsonSerializerOptions {
            PropertyNameCaseInsensitive = true
        };
        options.WriteIndented = indented;
        options.NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString;
        return options;
    }
    /// <summary>
    /// The hero width is the header width minus room for the logo (the logo's width plus the
    /// header's right padding plus 28) minus 34, and never less than 420. Example: header 980, logo
    /// 304, padding 15 gives 980 - 347 - 34 = 599. The height is the header height minus 16, and
    /// never less than 110.
    /// </summary>
    private void LayoutHero() {
        if (progressIndicator == null || panelHeader == null || logoPictureBox == null) {
            return;
        }
        int reservedWidth;
        if (!logoPictureBox.Visible) {
            reservedWidth = 24;
        } else {
            reservedWidth = logoPictureBox.Width + panelHeader.Padding.Right + 28;
        }
        int heroWidth = Math.Max(420, panelHeader.ClientSize.Width - reservedWidth - 34);
        progressIndicator.Location = new Point(18, 8);
        progressIndicator.Size = new Size(heroWidth, Math.Max(110, panelHeader.ClientSize.Height - 16));
        ApplyHeroGradient();
    }
    /// <summary>
    /// PanelHeader_Paint and ApplyHeroGradient both use these three colors, so the header
    /// background and the indicator's gradient match.
    /// </summary>
    private void GetHeroColors(out Color start, out Color middle, out Color end) {
        start = currentTheme == ThemeMode.Dark ? Color.FromArgb(31, 32, 66) : LightBackColor;
        middle = currentTheme == ThemeMode.Dark ? Color.FromArgb(49, 40, 109) : Color.FromArgb(247, 249, 255);
        end = currentTheme == ThemeMode.Dark ? Color.FromArgb(88, 48, 190) : Color.FromArgb(238, 242, 255);
    }
    private void ApplyHeroGradient() {
        if (progressIndicator == null || panelHeader == null) {
            return;
        }
        GetHeroColors(out Color start, out Color middle, out Color end);
        // The indicator receives its own left offset and the header width along with the colors.
        progressIndicator.SetGradient(start, middle, end, progressIndicator.Left, panelHeader.ClientSize.Width);
    }
    /// <summary>
    /// The white-to-transparent conversion runs only once; the result is cached in logoImage,
    /// reused on every theme change and disposed when the form closes. The Image is reassigned only
    /// when it differs.
    /// </summary>
    private void ApplyLogo() {
        if (logoPictureBox == null || logoPictureBox.IsDisposed) {
            return;
        }
        try {
            if (logoImage == null) {
                logoImage = MakeWhiteTransparent(ImageResources.ResourceBitmap32());
            }
            if (logoPictureBox.Image != logoImage) {
                logoPictureBox.Image = logoImage;
            }
        }
        catch {
        }
    }
    /// <summary>
    /// The source is first drawn into a 32-bit ARGB copy so every pixel has an alpha channel. Any
    /// visible pixel whose R, G and B are all at least 245 gets alpha 0. Example: (250,250,250)
    /// becomes transparent while (240,250,250) stays. The source image is not changed.
    /// </summary>
    private static Bitmap MakeWhiteTransparent(Image source) {
        Bitmap bitmap = new Bitmap(source.Width, source.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (Graphics graphics = Graphics.FromImage(bitmap)) {
            graphics.Clear(Color.Transparent);
            graphics.DrawImage(source, 0, 0, source.Width, source.Height);
        }
        for (int y = 0; y < bitmap.Height; y++) {
            for (int x = 0; x < bitmap.Width; x++) {
                Color pixel = bitmap.GetPixel(x, y);
                if (pixel.A > 0 && pixel.R >= 245 && pixel.G >= 245 && pixel.B >= 245) {
                    bitmap.SetPixel(x, y, Color.FromArgb(0, pixel.R, pixel.G, pixel.B));
                }
            }
        }
        return bitmap;
    }
    /// <summary>
    /// The header is filled with a horizontal three-stop gradient whose middle color sits at 62% of
    /// the width, then a one-pixel border line is drawn along the bottom.
    /// </summary>
    private void PanelHeader_Paint(object? sender, PaintEventArgs e) {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        Rectangle bounds = panelHeader.ClientRectangle;
        if (bounds.Width <= 0 || bounds.Height <= 0) {
            return;
        }
        GetHeroColors(out Color start, out Color middle, out Color end);
        using (LinearGradientBrush brush = new LinearGradientBrush(bounds, start, end, LinearGradientMode.Horizontal)) {
            ColorBlend blend = new ColorBlend() {
                Positions = new float[] { 0f, 0.62f, 1f },
                Colors = new Color[] { start, middle, end }
            };
            brush.InterpolationColors = blend;
            e.Graphics.FillRectangle(brush, bounds);
        }
        using Pen borderPen = new(currentTheme == ThemeMode.Dark ? Color.FromArgb(70, 74, 110) : LightBorderColor);
        e.Graphics.DrawLine(borderPen, 0, bounds.Bottom - 1, bounds.Right, bounds.Bottom - 1);
    }
    /// <summary>
    /// Draws only a one-pixel line along the top edge, separating the footer from the grid.
    /// </summary>
    private void PanelFooter_Paint(object? sender, PaintEventArgs e) {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        Rectangle bounds = panelFooter.ClientRectangle;
        if (bounds.Width <= 0 || bounds.Height <= 0) {
            return;
        }
        using Pen borderPen = new(currentTheme == ThemeMode.Dark ? DarkBorderColor : LightBorderColor);
        e.Graphics.DrawLine(borderPen, 0, 0, bounds.Right, 0);
    }
    /// <summary>
    /// The button is fully custom-drawn. The parent's color is cleared in first so the rounded
    /// corners blend in. The Region is replaced on every paint with a clone of the path, because
    /// the path itself is disposed when the method returns; the old Region is disposed first. Hover
    /// state comes from the Tag set by the mouse handlers, and a disabled button uses gray colors.
    /// </summary>
    private void Button_Paint(object? sender, PaintEventArgs e) {
        Button button = (Button)sender!;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.Clear(button.Parent!.BackColor);
        Rectangle bounds = new Rectangle(0, 0, button.Width - 1, button.Height - 1);
        bool hover = Equals(button.Tag, "hover");
        bool disabled = !button.Enabled;
        Color topColor = disabled ? Color.FromArgb(142, 148, 172) : hover ? AccentHoverColor : Color.FromArgb(128, 87, 241);
        Color bottomColor = disabled ? Color.FromArgb(112, 118, 140) : hover ? Color.FromArgb(104, 64, 206) : AccentColor;
        using GraphicsPath path = CreateRoundedPath(bounds, 12);
        using LinearGradientBrush brush = new LinearGradientBrush(bounds, topColor, bottomColor, LinearGradientMode.Vertical);
        using Pen borderPen = new(Color.FromArgb(90, Color.White));
        button.Region?.Dispose();
        button.Region = new Region((GraphicsPath)path.Clone());
        e.Graphics.FillPath(brush, path);
        e.Graphics.DrawPath(borderPen, path);
        TextRenderer.DrawText(e.Graphics, button.Text, button.Font, bounds, disabled ? Color.FromArgb(235, 238, 246) : button.ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
    private void Button_MouseEnter(object? sender, EventArgs e) {
        if (sender is Button button) {
            button.Tag = "hover";
            button.Invalidate();
        }
    }
    private void Button_MouseLeave(object? sender, EventArgs e) {
        if (sender is Button button) {
            button.Tag = null;
            button.Invalidate();
        }
    }
    /// <summary>
    /// Adds four quarter arcs, clockwise from the top-left corner, and closes the figure so the
    /// straight edges join them. Example: radius 12 gives 24-px corner boxes. A radius of 0 or less
    /// gives a plain rectangle.
    /// </summary>
    private static GraphicsPath CreateRoundedPath(Rectangle bounds, int radius) {
        int diameter = radius * 2;
        GraphicsPath path = new GraphicsPath();
        if (radius <= 0) {
            path.AddRectangle(bounds);
            path.CloseFigure();
            return path;
        }
        Rectangle arc = new Rectangle(bounds.Location, new Size(diameter, diameter));
        path.AddArc(arc, 180f, 90f);
        arc.X = bounds.Right - diameter;
        path.AddArc(arc, 270f, 90f);
        arc.Y = bounds.Bottom - diameter;
        path.AddArc(arc, 0f, 90f);
        arc.X = bounds.Left;
        path.AddArc(arc, 90f, 90f);
        path.CloseFigure();
        return path;
    }
    protected override void Dispose(bool disposing) {
        if (disposing && components != null) {
            components.Dispose();
        }
        base.Dispose(disposing);
    }
    private readonly int courseId;
    private readonly string courseTitle;
    private readonly string planUrl;
    private readonly string dataDirectory;
    /// <summary>
    /// Set by FetchPlanAsync and read by LoadPlanAsync to choose which status message to show.
    /// </summary>
    private string? lastError;
    private readonly string planCachePath;
    private readonly string progressPath;
    private readonly BindingSource bindingSource;
    /// <summary>
    /// The single list shared by the grid binding, the totals, progress saving, export and
    /// printing.
    /// </summary>
    private BindingList<PlanRow> rows;
    /// <summary>
    /// True only while LoadPlanAsync runs; it suppresses the save-on-edit handler.
    /// </summary>
    private bool isLoading;
    private PrintDocument? printDocument;
    /// <summary>
    /// The next row to print, kept across PrintPage calls so a job can span several pages.
    /// </summary>
    private int printRowIndex;
    private Image? logoImage;

    /// <summary>
    /// The text editor that currently has the caret handler attached, so the handler can be
    /// detached when the grid switches editors.
    /// </summary>
    private TextBox? editingTextBox;
    private ProgressIndicator? progressIndicator;

    private IContainer components = null!;
    private DataGridView dataGridView1 = null!;
    private Panel panelHeader = null!;
    private Panel panelFooter = null!;
    private PictureBox logoPictureBox = null!;
    private Button refreshButton = null!;
    private Button exportButton = null!;
    private Button printButton = null!;
    private Label labelStatus = null!;
    private Label labelTotalMin = null!;

    /// <summary>
    /// The colors set here are overwritten by ApplyTheme, and the logo image is replaced by
    /// ApplyLogo. Docking follows reverse add order: the footer and header dock first, and the
    /// grid, added first, fills the space between them.
    /// </summary>
    private void InitializeComponent() {
        dataGridView1 = new DataGridView();
        panelHeader = new Panel();
        logoPictureBox = new PictureBox();
        refreshButton = new Button();
        exportButton = new Button();
        printButton = new Button();
        panelFooter = new Panel();
        labelStatus = new Label();
        labelTotalMin = new Label();
        ((System.ComponentModel.ISupportInitialize)dataGridView1).BeginInit();
        panelHeader.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)logoPictureBox).BeginInit();
        panelFooter.SuspendLayout();
        SuspendLayout();
        dataGridView1.BackgroundColor = Color.White;
        dataGridView1.BorderStyle = BorderStyle.None;
        dataGridView1.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        dataGridView1.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        dataGridView1.Dock = DockStyle.Fill;
        dataGridView1.EnableHeadersVisualStyles = false;
        dataGridView1.GridColor = Color.FromArgb(232, 238, 248);
        dataGridView1.Location = new Point(0, 146);
        dataGridView1.Name = "dataGridView1";
        dataGridView1.Size = new Size(980, 431);
        dataGridView1.TabIndex = 0;
        panelHeader.Controls.Add(logoPictureBox);
        panelHeader.Dock = DockStyle.Top;
        panelHeader.Location = new Point(0, 0);
        panelHeader.Name = "panelHeader";
        panelHeader.Padding = new Padding(15);
        panelHeader.Size = new Size(980, 146);
        panelHeader.TabIndex = 2;
        logoPictureBox.Dock = DockStyle.Right;
        logoPictureBox.Image = ImageResources.ResourceBitmap32();
        logoPictureBox.Location = new Point(661, 15);
        logoPictureBox.Name = "pictureBox1";
        logoPictureBox.Size = new Size(304, 116);
        logoPictureBox.SizeMode = PictureBoxSizeMode.Zoom;
        logoPictureBox.TabIndex = 0;
        logoPictureBox.TabStop = false;
        refreshButton.BackColor = Color.FromArgb(97, 130, 246);
        refreshButton.Cursor = Cursors.Hand;
        refreshButton.FlatAppearance.BorderSize = 0;
        refreshButton.FlatStyle = FlatStyle.Flat;
        refreshButton.ForeColor = Color.White;
        refreshButton.Location = new Point(12, 12);
        refreshButton.Name = "button1";
        refreshButton.Size = new Size(110, 36);
        refreshButton.TabIndex = 1;
        refreshButton.Text = "بروزرسانی";
        refreshButton.UseVisualStyleBackColor = false;
        refreshButton.Click += ButtonRefresh_Click;
        refreshButton.Paint += Button_Paint;
        refreshButton.MouseEnter += Button_MouseEnter;
        refreshButton.MouseLeave += Button_MouseLeave;
        exportButton.BackColor = Color.FromArgb(97, 130, 246);
        exportButton.Cursor = Cursors.Hand;
        exportButton.FlatAppearance.BorderSize = 0;
        exportButton.FlatStyle = FlatStyle.Flat;
        exportButton.ForeColor = Color.White;
        exportButton.Location = new Point(128, 12);
        exportButton.Name = "button2";
        exportButton.Size = new Size(110, 36);
        exportButton.TabIndex = 2;
        exportButton.Text = "خروجی CSV";
        exportButton.UseVisualStyleBackColor = false;
        exportButton.Click += ButtonExport_Click;
        exportButton.Paint += Button_Paint;
        exportButton.MouseEnter += Button_MouseEnter;
        exportButton.MouseLeave += Button_MouseLeave;
        printButton.BackColor = Color.FromArgb(97, 130, 246);
        printButton.Cursor = Cursors.Hand;
        printButton.FlatAppearance.BorderSize = 0;
        printButton.FlatStyle = FlatStyle.Flat;
        printButton.ForeColor = Color.White;
        printButton.Location = new Point(244, 12);
        printButton.Name = "button3";
        printButton.Size = new Size(110, 36);
        printButton.TabIndex = 3;
        printButton.Text = "پرینت";
        printButton.UseVisualStyleBackColor = false;
        printButton.Click += ButtonPrint_Click;
        printButton.Paint += Button_Paint;
        printButton.MouseEnter += Button_MouseEnter;
        printButton.MouseLeave += Button_MouseLeave;
        panelFooter.BackColor = Color.FromArgb(240, 246, 255);
        panelFooter.Controls.Add(refreshButton);
        panelFooter.Controls.Add(exportButton);
        panelFooter.Controls.Add(labelStatus);
        panelFooter.Controls.Add(printButton);
        panelFooter.Controls.Add(labelTotalMin);
        panelFooter.Dock = DockStyle.Bottom;
        panelFooter.Location = new Point(0, 577);
        panelFooter.Name = "panelFooter";
        panelFooter.Padding = new Padding(14, 10, 14, 10);
        panelFooter.Size = new Size(980, 59);
        panelFooter.TabIndex = 1;
        labelStatus.Dock = DockStyle.Right;
        labelStatus.ForeColor = Color.FromArgb(70, 92, 120);
        labelStatus.Location = new Point(489, 10);
        labelStatus.Name = "labelStatus";
        labelStatus.Size = new Size(317, 39);
        labelStatus.TabIndex = 0;
        labelStatus.TextAlign = ContentAlignment.MiddleRight;
        labelTotalMin.Dock = DockStyle.Right;
        labelTotalMin.ForeColor = Color.FromArgb(44, 64, 90);
        labelTotalMin.Location = new Point(806, 10);
        labelTotalMin.Name = "labelTotalMin";
        labelTotalMin.Size = new Size(160, 39);
        labelTotalMin.TabIndex = 1;
        labelTotalMin.Text = "مجموع: -";
        labelTotalMin.TextAlign = ContentAlignment.MiddleRight;
        AutoScaleDimensions = new SizeF(7f, 19f);
        AutoScaleMode = AutoScaleMode.Font;
        BackColor = Color.FromArgb(244, 248, 255);
        ClientSize = new Size(980, 636);
        Controls.Add(dataGridView1);
        Controls.Add(panelHeader);
        Controls.Add(panelFooter);
        Font = new Font("Segoe UI", 9f);
        MinimumSize = new Size(900, 520);
        Name = "FormPlan";
        RightToLeft = RightToLeft.No;
        StartPosition = FormStartPosition.CenterParent;
        Text = "برنامه روزانه باشگاه بصیرت";
        ((System.ComponentModel.ISupportInitialize)dataGridView1).EndInit();
        panelHeader.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)logoPictureBox).EndInit();
        panelFooter.ResumeLayout(false);
        ResumeLayout(false);
    }
    private void PanelHeader_Resize(object? sender, EventArgs e) {
        LayoutHero();
    }
    /// <summary>
    /// An async void method is needed to await inside an event handler; LoadPlanAsync catches its
    /// own exceptions.
    /// </summary>
    private async void PlanForm_Shown(object? sender, EventArgs e) {
        await LoadPlanAsync();
    }
    /// <summary>
    /// A checkbox change stays pending until committed, so it is committed at once;
    /// CellValueChanged then fires on the click rather than when the cell loses focus.
    /// </summary>
    private void Grid_CurrentCellDirtyStateChanged(object? sender, EventArgs e) {
        if (dataGridView1.IsCurrentCellDirty && dataGridView1.CurrentCell is DataGridViewCheckBoxCell) {
            dataGridView1.CommitEdit(DataGridViewDataErrorContexts.Commit);
        }
    }
    /// <summary>
    /// Any edited cell updates the progress bar and rewrites the whole progress file. Changes made
    /// while loading, and indices outside the list, are ignored.
    /// </summary>
    private void Grid_CellValueChanged(object? sender, DataGridViewCellEventArgs e) {
        if (isLoading) {
            return;
        }
        if (e.RowIndex < 0 || e.RowIndex >= rows.Count) {
            return;
        }
        UpdateProgress();
        SaveProgress();
    }
    /// <summary>
    /// Column and form widths are first sized once the grid's handle exists, so text measurement
    /// and scrollbar detection have a live control.
    /// </summary>
    private void Grid_HandleCreated(object? sender, EventArgs e) {
        AdjustColumnWidths();
        AdjustFormWidth();
    }
    /// <summary>
    /// The dialog opens with the row's current note. On OK the note is stored and the row is
    /// repainted by hand, because PlanRow raises no change event the grid could react to. The
    /// change is then saved.
    /// </summary>
    private void Grid_CellContentClick(object? sender, DataGridViewCellEventArgs e) {
        if (e.RowIndex >= 0 && dataGridView1.Columns[e.ColumnIndex].Name == "isatispace_note_action") {
            PlanRow row = rows[e.RowIndex];
            using (MessageDialog dialog = new(row.UserNote, $"جلسه {row.Session}", currentTheme)) {
                if (dialog.ShowDialog(this) == DialogResult.OK) {
                    row.UserNote = dialog.GetInputText();
                    dataGridView1.InvalidateRow(e.RowIndex);
                    SaveProgress();
                }
            }
        }
    }
    /// <summary>
    /// Resets the row cursor for every job, including one started without going through
    /// ButtonPrint_Click.
    /// </summary>
    private void PrintDocument_BeginPrint(object? sender, PrintEventArgs e) {
        printRowIndex = 0;
    }
}
