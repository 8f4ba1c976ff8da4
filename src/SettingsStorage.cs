using Microsoft.Win32;

/// <summary>
/// The per-user flags kept for each interstitial ad, under its dismiss id in the user's registry
/// (Mono keeps that registry in files).
/// </summary>
public static class SettingsStorage
{
    private const string RootKey = @"Software\PririRel\Ads";

    /// <summary>Removes everything stored under the key.</summary>
    public static void DeleteKey(string key)
    {
        using RegistryKey root = Registry.CurrentUser.CreateSubKey(RootKey);
        root.DeleteSubKeyTree(key, false);
    }

    /// <summary>
    /// Stores the ad's flags and the time it closed; a blank key has nowhere to go and stores
    /// nothing.
    /// </summary>
    public static void SaveFlags(string key, bool dismissed, bool countsDaily)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }
        using RegistryKey entry = Registry.CurrentUser.CreateSubKey(RootKey + "\\" + key);
        entry.SetValue("Dismissed", dismissed ? 1 : 0, RegistryValueKind.DWord);
        entry.SetValue("CountsDaily", countsDaily ? 1 : 0, RegistryValueKind.DWord);
        entry.SetValue("LastShownUtc", DateTime.UtcNow.Ticks, RegistryValueKind.QWord);
    }
}
