using System.Drawing;
using System.IO;
using System.Windows.Forms;
using PririRel.Properties;
using static MainFormTests;

public class MainWindowTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "main-" + Guid.NewGuid().ToString("N"));
    private readonly string previousRoot = Settings.Default.StoreRoot;
    private readonly string previousServer = AppConfig.primaryText;

    public MainWindowTests()
    {
        Settings.Default.StoreRoot = root;
        // Nothing listens there: the course list keeps each licence's own slug.
        AppConfig.primaryText = "http://127.0.0.1:" + new CourseServerProcess.FreePort().Port + "/c/";
    }

    public void Dispose()
    {
        AppConfig.primaryText = previousServer;
        Settings.Default.StoreRoot = previousRoot;
        Settings.Default.Save();
        if (Directory.Exists(root))
        {
            Directory.Delete(root, true);
        }
    }

    internal static void Store(int licenseId, int courseId, string slug)
    {
        CourseTokenStore.SaveLicense(new CourseSession { LicenseId = licenseId, CourseId = courseId, CourseSlug = slug, Token = "token-" + slug, ActivatedUtc = DateTime.UtcNow }, null);
    }

    private static string[] CardTexts(MainForm3 form)
    {
        return Get<FlowLayoutPanel>(form, "entryListPanel").Controls.Cast<Control>()
            .Select(card => card.Controls.OfType<Label>().Single().Text).ToArray();
    }

    [Fact]
    public void TheSidebarListsTheStoredLicencesSortedByName()
    {
        Store(1, 20, "zeta-course");
        Store(2, 10, "alpha-course");
        using MainForm3 form = new MainForm3();
        form.Show();
        PumpUntil(() => CardTexts(form).Length == 2, 15000);

        Assert.Equal(new[] { "alpha-course", "zeta-course" }, CardTexts(form));

        Store(3, 30, "mid-course");
        Task refresh = form.RefreshAsync();
        PumpUntil(() => refresh.IsCompleted, 15000);
        Assert.Equal(new[] { "alpha-course", "mid-course", "zeta-course" }, CardTexts(form));
    }

    [Fact]
    public void AnEmptyStoreOpensAnEmptyList()
    {
        using MainForm3 form = new MainForm3();
        form.Show();
        Task refresh = form.RefreshAsync();
        PumpUntil(() => refresh.IsCompleted, 15000);

        Assert.True(form.Visible);
        Assert.Empty(CardTexts(form));
        Assert.True(Get<FlowLayoutPanel>(form, "entryListPanel").Bottom <= Get<PictureBox>(form, "footerIcon").Top);
    }

    [Fact]
    public void SelectingACourseShowsItsDetailsAndLessonsAndAnotherReplacesThem()
    {
        using CourseServerProcess server = new CourseServerProcess();
        string second = Path.Combine(server.DataFolder, "basics-course");
        Directory.CreateDirectory(second);
        foreach (string file in Directory.GetFiles(Path.Combine(server.DataFolder, "demo-course")))
        {
            File.Copy(file, Path.Combine(second, Path.GetFileName(file)));
        }
        AppConfig.primaryText = server.BaseUrl + "c/";
        CourseTokenStore.SaveLicense(new CourseSession { LicenseId = 1, CourseId = 1, CourseSlug = "demo-course", Token = "t1", ActivatedUtc = DateTime.UtcNow }, server.CourseKey("demo-course"));
        CourseTokenStore.SaveLicense(new CourseSession { LicenseId = 2, CourseId = 2, CourseSlug = "basics-course", Token = "t2", ActivatedUtc = DateTime.UtcNow }, server.CourseKey("basics-course"));
        using MainForm3 form = new MainForm3();
        form.Show();
        FlowLayoutPanel list = Get<FlowLayoutPanel>(form, "entryListPanel");
        Panel backdrop = Get<Panel>(form, "backdropPanel");
        PumpUntil(() => list.Controls.Count == 2, 15000);

        Click(list.Controls[0]);
        PumpUntil(() => backdrop.Controls.OfType<LessonForm>().Any(), 15000);
        LessonForm first = backdrop.Controls.OfType<LessonForm>().Single();
        Assert.Equal("basics-course", first.Text);
        Assert.Equal("basics-course", Get<Label>(form, "titleLabel").Text);
        Assert.Equal("3", Get<Label>(form, "firstValueLabel").Text);
        Assert.Equal("1", Get<Label>(form, "fileCountLabel").Text);

        Click(list.Controls[1]);
        PumpUntil(() => first.IsDisposed && backdrop.Controls.OfType<LessonForm>().Any(), 15000);
        Assert.Equal("demo-course", backdrop.Controls.OfType<LessonForm>().Single().Text);
        Assert.Equal("demo-course", Get<Label>(form, "titleLabel").Text);
    }

    [Fact]
    public void SwitchingTheThemeRecoloursTheOpenWindow()
    {
        ThemeMode previous = ThemeManager.GetTheme();
        using MainForm3 form = new MainForm3();
        try
        {
            ThemeManager.ApplyTheme(ThemeMode.Light);
            ThemeManager.ApplyTheme(ThemeMode.Dark);
            Assert.Equal(Color.FromArgb(15, 23, 42).ToArgb(), Get<Panel>(form, "sidebarPanel").BackColor.ToArgb());
            ThemeManager.ApplyTheme(ThemeMode.Light);
            Assert.Equal(Color.FromArgb(250, 249, 254).ToArgb(), Get<Panel>(form, "sidebarPanel").BackColor.ToArgb());
        }
        finally
        {
            ThemeManager.ApplyTheme(previous);
        }
    }

    /// <summary>Clicks the primary button, types the key into its dialog, presses OK and reads what the dialog shows.</summary>
    private static string ActivateThroughThePrimaryButton(MainForm3 form, string key)
    {
        string shown = null;
        bool typed = false;
        using System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (sender, e) =>
        {
            PromptDialog dialog = Application.OpenForms.OfType<PromptDialog>().FirstOrDefault();
            if (dialog == null)
            {
                return;
            }
            Button ok = Get<Button>(dialog, "okButton");
            if (!typed)
            {
                typed = true;
                Get<TextBox>(dialog, "keyBox").Text = key;
                ok.PerformClick();
            }
            else if (ok.Enabled && Get<Label>(dialog, "messageLabel").Text.Length > 0)
            {
                timer.Stop();
                shown = Get<Label>(dialog, "messageLabel").Text;
                dialog.Close();
            }
        };
        timer.Start();
        Get<Button>(form, "accentButtonTwo").PerformClick();
        return shown;
    }

    [Fact]
    public void ThePrimaryButtonsDialogShowsTheRefusalAndStoresNothing()
    {
        using MainForm3 form = new MainForm3();
        form.Show();
        string shown = ActivateThroughThePrimaryButton(form, "SOME-LICENCE-KEY");

        Assert.False(string.IsNullOrEmpty(shown));
        Assert.Empty(CourseTokenStore.EnumerateLicenses());
        Assert.False(form.IsDisposed);
    }

    [Fact]
    public void AnEmptyKeyShowsTheRejectionWithoutACrash()
    {
        using MainForm3 form = new MainForm3();
        form.Show();
        string shown = ActivateThroughThePrimaryButton(form, "  ");

        Assert.Contains(StringTable.czn(-1881687034), shown);
        Assert.True(form.Visible);
    }
}
