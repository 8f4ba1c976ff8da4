/*
 * Keeps the current light or dark theme in a static field, loads it from user settings, and on a
 * change saves it back and notifies handlers registered through AddThemeChanged.
 */
using System;

public static class ThemeManager
{
    private static ThemeMode currentTheme;

    private static event Action<ThemeMode>? ThemeChanged;

    public static ThemeMode GetTheme()
    {
        return currentTheme;
    }

    private static void SetTheme(ThemeMode theme)
    {
        currentTheme = theme;
    }

    public static void AddThemeChanged(Action<ThemeMode> handler)
    {
        ThemeChanged += handler;
    }

    public static void RemoveThemeChanged(Action<ThemeMode> handler)
    {
        ThemeChanged -= handler;
    }

    public static void LoadSavedTheme()
    {
        try
        {
            // Dark only when the saved setting equals a table string, ignoring case; any other
            // value, or a failure reading settings, gives Light, and no handlers are notified
            // here.
            if (string.Equals(
                    PririRel.Properties.Settings.Default.UserTheme,
                    StringTable.Get(-1881717030),
                    StringComparison.OrdinalIgnoreCase))
            {
                SetTheme(ThemeMode.Dark);
                return;
            }

            SetTheme(ThemeMode.Light);
        }
        catch
        {
            SetTheme(ThemeMode.Light);
        }
    }

    public static void ApplyTheme(ThemeMode theme)
    {
        if (GetTheme() == theme)
        {
            return;
        }

        SetTheme(theme);

        try
        {
            PririRel.Properties.Settings.Default.UserTheme = theme == ThemeMode.Dark
                ? StringTable.Get(-1881717053)
                : StringTable.Get(-1881717033);
            PririRel.Properties.Settings.Default.Save();
        }
        catch
        {
        }

        try
        {
            // Handlers run after the setting is saved; an exception from one is swallowed, and
            // handlers after it in the list are not called.
            ThemeChanged?.Invoke(GetTheme());
        }
        catch
        {
        }
    }
}
