using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using static MainFormTests;

public class ScreensTests
{
    [Fact]
    public void EachScreenOpensWhenCreated()
    {
        Form[] forms =
        {
            new MainForm4(),
            new MainForm5(),
            new FileSizeDialog(3221225472L, 12),
            new LinkChoiceForm("m", "t"),
            new DateInputDialog(),
            new InterstitialForm(null, new Bitmap(64, 36)),
        };
        foreach (Form form in forms)
        {
            using (form)
            {
                form.Show();
                Application.DoEvents();
                Assert.True(form.Visible, form.GetType().Name);
            }
        }

        // Under Mono gdi32 is missing: the dialog still opens, its buttons square.
        using FileSizeDialog dialog = new FileSizeDialog(0, 0);
        Assert.Null(Get<Button>(dialog, "okButton").Region);

        // Each form finds its blank icon under the name it asks for (for MainForm5, a token).
        Assert.IsType<Icon>(new ComponentResourceManager(typeof(MainForm5)).GetObject(StringTable.czn(-1881689679)));

        // The browser form's engine does not run here; its icon comes from its own resources.
        using WebViewForm web = new WebViewForm("http://127.0.0.1:1/", "t");
        Assert.IsType<Icon>(new ComponentResourceManager(typeof(WebViewForm)).GetObject("$this.Icon"));
    }

    [Fact]
    public void PlaceholderTextBox_ShowsItsHintAgainWhenTheKeyboardLeavesItEmpty()
    {
        using Form form = new Form();
        PlaceholderTextBox box = new PlaceholderTextBox();
        box.SetPlaceholder("hint");
        form.Controls.Add(box);
        form.Controls.Add(new TextBox());
        form.Show();
        Get<TextBox>(box, "_input").Focus();
        Application.DoEvents();
        form.SelectNextControl(form.ActiveControl, true, true, true, true);
        Application.DoEvents();
        Assert.True(Get<Label>(box, "_hint").Visible);
    }

    [Fact]
    public void WebViewForm_ShowsWhyItsBrowserDoesNotStart()
    {
        System.Threading.SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        using WebViewForm web = new WebViewForm(string.Empty, "t");
        string caption = null;
        using System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
            caption ??= box?.Text;
            box?.Close();
        };
        timer.Start();
        typeof(Form).GetMethod("OnLoad", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(web, new object[] { EventArgs.Empty });
        PumpUntil(() => caption != null, 3000);
        Assert.Equal("t", caption);
    }

    [Fact]
    public void DateInputDialog_StaysOpenWhenTheHiddenCheckRefuses()
    {
        using DateInputDialog dialog = new DateInputDialog();
        dialog.Show();
        Get<TextBox>(dialog, "valueTextBox").Text = "2030-01-01";
        Get<Button>(dialog, "applyButton").PerformClick();
        Assert.NotEqual(DialogResult.OK, dialog.DialogResult);
        Assert.Equal(default(DateTime), dialog.GetSelectedDate());
        Assert.True(Get<Label>(dialog, "errorLabel").Visible);
    }

    [Fact]
    public void InterstitialForm_SkipClearsTheAdsStoredFlagsAndSavesNewOnes()
    {
        string id = "test-" + Guid.NewGuid().ToString("N");
        string path = @"Software\PririRel\Ads\" + id;
        using (RegistryKey stale = Registry.CurrentUser.CreateSubKey(path))
        {
            stale.SetValue("Stale", 1);
        }
        try
        {
            InterstitialAd ad = new InterstitialAd { DismissId = id, MaxDaily = 3 };
            using InterstitialForm form = new InterstitialForm(ad, new Bitmap(64, 36));
            form.Show();
            Get<Button>(form, "skipButton").PerformClick();

            Assert.Equal(DialogResult.OK, form.DialogResult);
            using RegistryKey saved = Registry.CurrentUser.OpenSubKey(path);
            Assert.Null(saved.GetValue("Stale"));
            Assert.Equal(0, saved.GetValue("Dismissed"));
            Assert.Equal(1, saved.GetValue("CountsDaily"));
        }
        finally
        {
            Registry.CurrentUser.DeleteSubKeyTree(path, false);
        }
    }
}
