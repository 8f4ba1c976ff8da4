using PririRel.Properties;

public class ThemeManagerTests
{
    [Fact]
    public void ApplyTheme_SavesTheChoiceAndLoadSavedThemeReadsItBack()
    {
        ThemeMode? seen = null;
        Action<ThemeMode> handler = mode => seen = mode;
        ThemeManager.AddThemeChanged(handler);
        try
        {
            ThemeManager.ApplyTheme(ThemeMode.Light);
            ThemeManager.ApplyTheme(ThemeMode.Dark);
            Assert.Equal(ThemeMode.Dark, seen);
            Assert.Equal(StringTable.Get(-1881717053), Settings.Default.UserTheme);

            Settings.Default.Reload();
            Settings.Default.UserTheme = StringTable.Get(-1881717030);
            ThemeManager.LoadSavedTheme();
            Assert.Equal(ThemeMode.Dark, ThemeManager.GetTheme());

            Settings.Default.UserTheme = "other";
            ThemeManager.LoadSavedTheme();
            Assert.Equal(ThemeMode.Light, ThemeManager.GetTheme());
        }
        finally
        {
            ThemeManager.RemoveThemeChanged(handler);
        }
    }
}
