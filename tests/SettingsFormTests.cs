using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using PririRel.Properties;

public class SettingsFormTests : IDisposable
{
    private readonly string previousRoot = Settings.Default.StoreRoot;
    private readonly string previousTheme = Settings.Default.UserTheme;
    private readonly ThemeMode previousMode = ThemeManager.GetTheme();
    private readonly bool previousStartup = AppPathRegistry.IsEnabled();
    private readonly string root = Path.Combine(Path.GetTempPath(), "settings-" + Guid.NewGuid().ToString("N"));
    private readonly SettingsForm form;

    public SettingsFormTests()
    {
        // The store the form starts from is a temporary one, so moving it never touches the user's.
        Settings.Default.StoreRoot = root + "-before";
        form = new SettingsForm();
    }

    public void Dispose()
    {
        form.Dispose();
        ThemeManager.ApplyTheme(previousMode);
        AppPathRegistry.SetEnabled(previousStartup);
        Settings.Default.StoreRoot = previousRoot;
        Settings.Default.UserTheme = previousTheme;
        Settings.Default.Save();
        if (Directory.Exists(root + "-before"))
        {
            Directory.Delete(root + "-before", true);
        }
        if (Directory.Exists(root))
        {
            Directory.Delete(root, true);
        }
    }

    private T Field<T>(string name)
    {
        return (T)typeof(SettingsForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
    }

    private bool SaveSettings()
    {
        return (bool)typeof(SettingsForm).GetMethod("SaveSettings", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
    }

    private static bool RunEntryExists()
    {
        using RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        return run?.GetValue(Path.GetFileNameWithoutExtension(Application.ExecutablePath)) != null;
    }

    [Fact]
    public void ThemeToggle_SwitchesTheThemeAndSavesItAtOnce()
    {
        form.Show();
        ToggleSwitch toggle = Field<ToggleSwitch>("themeToggle");
        toggle.Checked = !toggle.Checked;
        ThemeMode chosen = toggle.Checked ? ThemeMode.Dark : ThemeMode.Light;

        Assert.Equal(chosen, ThemeManager.GetTheme());
        Assert.Equal(chosen == ThemeMode.Dark ? System.Drawing.Color.FromArgb(14, 19, 37) : System.Drawing.Color.FromArgb(245, 248, 255), form.BackColor);
        Settings.Default.Reload();
        Assert.Equal(StringTable.Get(chosen == ThemeMode.Dark ? -1881717053 : -1881717033), Settings.Default.UserTheme);
    }

    [Fact]
    public void Save_MovesTheStoreToTheChosenFolder()
    {
        Field<TextBox>("pathTextBox").Text = root;

        Assert.True(SaveSettings());
        Assert.True(Field<bool>("restartRequired"));
        Assert.Equal(root, CourseTokenStore.GetStoreRoot());
        Assert.True(Directory.Exists(Path.Combine(root, "licenses")));
    }

    [Fact]
    public void Save_TogglesTheStartWithTheUserEntry()
    {
        ToggleSwitch toggle = Field<ToggleSwitch>("startupToggle");
        toggle.Checked = !previousStartup;
        Assert.True(SaveSettings());
        Assert.Equal(!previousStartup, RunEntryExists());

        toggle.Checked = previousStartup;
        Assert.True(SaveSettings());
        Assert.Equal(previousStartup, RunEntryExists());
    }

    [Fact]
    public void Cancel_ChangesNothing()
    {
        form.Show();
        string storeBefore = CourseTokenStore.GetStoreRoot();
        Field<TextBox>("pathTextBox").Text = root;
        Field<ToggleSwitch>("startupToggle").Checked = !previousStartup;

        Field<Button>("cancelButton").PerformClick();

        Assert.Equal(DialogResult.Cancel, form.DialogResult);
        Assert.Equal(storeBefore, CourseTokenStore.GetStoreRoot());
        Assert.Equal(previousStartup, RunEntryExists());
        Assert.False(Directory.Exists(root));
    }
}
