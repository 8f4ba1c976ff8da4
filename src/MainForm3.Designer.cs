using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

public sealed partial class MainForm3 : Form
{
    private IContainer components;
    private ThemeMode theme;
    private Color defaultForeColor;

    private Panel sidebarPanel;
    private FlowLayoutPanel headerFlowPanel;
    private Label brandLabel;
    private Label detailLabel;
    private Button accentButtonOne;
    private Button accentButtonTwo;
    private Button accentButtonThree;
    private FlowLayoutPanel entryListPanel;
    private Panel scrollBarPanel;
    private Panel listPanel;
    private Label listCaptionLabel;
    private PictureBox footerIcon;
    private Label versionLabel;

    private Panel bodyPanel;
    private PictureBox logoPicture;
    private Panel statsPanel;
    private Panel titleRowPanel;
    private Panel descriptionRowPanel;
    private Panel authorRowPanel;
    private Label titleLabel;
    private Label descriptionLabel;
    private Label authorLabel;
    private Label firstValueLabel;
    private Label fileCountLabel;
    private Label minutesLabel;
    private Panel ringPanel;
    private Label captionLabel;
    private Panel backdropPanel;

    /// <summary>The card of the selected course, or null.</summary>
    private Panel selectedCard;
    /// <summary>The course's LessonForm shown in backdropPanel.</summary>
    private Form openLessonForm;
    private int progressPercent;
    private List<CourseSession> licenses = new List<CourseSession>();
    private string cacheRoot;
    private bool isDragging;
    private int dragOffset;

    public MainForm3()
    {
        InitializeComponent();
        defaultForeColor = ForeColor;
        ApplyTheme(ThemeManager.GetTheme());
        ThemeManager.AddThemeChanged(ApplyTheme);
        RenderFooterImage();
        UpdateLogo();
        LayoutAll();
        Load += async (sender, e) => await RefreshAsync();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            ThemeManager.RemoveThemeChanged(ApplyTheme);
            components?.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new Container();
        sidebarPanel = new Panel();
        headerFlowPanel = new FlowLayoutPanel();
        brandLabel = new Label();
        accentButtonTwo = new Button();
        accentButtonThree = new Button();
        entryListPanel = new FlowLayoutPanel();
        scrollBarPanel = new Panel();
        footerIcon = new PictureBox();
        versionLabel = new Label();
        bodyPanel = new Panel();
        logoPicture = new PictureBox();
        statsPanel = new Panel();
        titleRowPanel = new Panel();
        descriptionRowPanel = new Panel();
        authorRowPanel = new Panel();
        titleLabel = new Label();
        descriptionLabel = new Label();
        authorLabel = new Label();
        firstValueLabel = new Label();
        fileCountLabel = new Label();
        minutesLabel = new Label();
        ringPanel = new Panel();
        captionLabel = new Label();
        backdropPanel = new Panel();
        SuspendLayout();

        headerFlowPanel.AutoSize = true;
        headerFlowPanel.FlowDirection = FlowDirection.TopDown;
        headerFlowPanel.WrapContents = false;
        headerFlowPanel.BackColor = Color.Transparent;
        brandLabel.AutoSize = true;
        brandLabel.Font = new Font(Font.FontFamily, 16f, FontStyle.Bold);
        brandLabel.Text = Application.ProductName;
        headerFlowPanel.Controls.Add(brandLabel);

        // The primary button takes a new licence, the footer button opens the settings.
        accentButtonTwo.Size = new Size(200, 40);
        accentButtonTwo.FlatStyle = FlatStyle.Flat;
        accentButtonTwo.FlatAppearance.BorderSize = 0;
        accentButtonTwo.Text = "+";
        accentButtonTwo.Click += (sender, e) => ConfirmAndRefresh();
        accentButtonThree.Size = new Size(200, 40);
        accentButtonThree.FlatStyle = FlatStyle.Flat;
        accentButtonThree.FlatAppearance.BorderSize = 0;
        accentButtonThree.Text = "\u2699";
        accentButtonThree.Click += (sender, e) =>
        {
            using (SettingsForm settings = new SettingsForm())
            {
                settings.ShowDialog(this);
            }
        };

        entryListPanel.FlowDirection = FlowDirection.TopDown;
        entryListPanel.WrapContents = false;
        entryListPanel.AutoScroll = true;
        entryListPanel.BackColor = Color.Transparent;
        entryListPanel.Scroll += OnPanelScroll;
        entryListPanel.MouseWheel += OnPanelMouseWheel;

        // The custom scroll bar drawn over the list's native one.
        scrollBarPanel.Width = 8;
        scrollBarPanel.Visible = false;
        scrollBarPanel.Paint += PaintScrollbar;
        scrollBarPanel.MouseDown += OnScrollThumbMouseDown;
        scrollBarPanel.MouseMove += OnScrollThumbMouseMove;
        scrollBarPanel.MouseUp += OnScrollThumbMouseUp;

        footerIcon.Size = new Size(32, 32);
        footerIcon.SizeMode = PictureBoxSizeMode.Zoom;
        footerIcon.BackColor = Color.Transparent;
        versionLabel.AutoSize = false;
        versionLabel.Height = 20;
        versionLabel.TextAlign = ContentAlignment.MiddleCenter;
        versionLabel.ForeColor = Color.Gray;
        versionLabel.Text = Application.ProductVersion;

        sidebarPanel.Dock = DockStyle.Right;
        sidebarPanel.Width = 270;
        sidebarPanel.Controls.Add(scrollBarPanel);
        sidebarPanel.Controls.Add(headerFlowPanel);
        sidebarPanel.Controls.Add(accentButtonTwo);
        sidebarPanel.Controls.Add(entryListPanel);
        sidebarPanel.Controls.Add(footerIcon);
        sidebarPanel.Controls.Add(accentButtonThree);
        sidebarPanel.Controls.Add(versionLabel);
        sidebarPanel.Resize += OnFormResize;

        logoPicture.Size = new Size(200, 100);
        logoPicture.SizeMode = PictureBoxSizeMode.Zoom;
        foreach (Label label in new[] { titleLabel, descriptionLabel, authorLabel, firstValueLabel, fileCountLabel, minutesLabel })
        {
            label.AutoSize = true;
        }
        firstValueLabel.AutoSize = false;
        fileCountLabel.AutoSize = false;
        minutesLabel.AutoSize = false;
        statsPanel.Controls.Add(titleRowPanel);
        statsPanel.Controls.Add(descriptionRowPanel);
        statsPanel.Controls.Add(authorRowPanel);
        ringPanel.Paint += PaintProgressRing;
        captionLabel.AutoSize = true;

        bodyPanel.Dock = DockStyle.Right;
        bodyPanel.Width = 300;
        bodyPanel.Controls.Add(logoPicture);
        bodyPanel.Controls.Add(statsPanel);
        bodyPanel.Controls.Add(ringPanel);
        bodyPanel.Controls.Add(captionLabel);
        bodyPanel.Resize += OnBodyPanelResize;

        backdropPanel.Dock = DockStyle.Fill;

        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(1200, 720);
        MinimumSize = new Size(900, 600);
        StartPosition = FormStartPosition.CenterScreen;
        Text = Application.ProductName;
        Controls.Add(backdropPanel);
        Controls.Add(bodyPanel);
        Controls.Add(sidebarPanel);
        Resize += OnFormResize;
        ResumeLayout(false);
    }
}
