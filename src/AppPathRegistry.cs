using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// The program's start-with-the-user entry: a value named after the program under the user's Run
/// key, holding the program's path.
/// </summary>
public static class AppPathRegistry
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private static string EntryName => Path.GetFileNameWithoutExtension(Application.ExecutablePath);

    public static bool IsEnabled()
    {
        using RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue(EntryName) != null;
    }

    public static void SetEnabled(bool enabled)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled)
        {
            key.SetValue(EntryName, "\"" + Application.ExecutablePath + "\"");
        }
        else
        {
            key.DeleteValue(EntryName, false);
        }
    }
}
