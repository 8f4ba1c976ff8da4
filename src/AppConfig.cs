using System;
using System.Collections.Generic;

/// <summary>
/// Mutable static fields, so any code can change them at runtime and every reader sees the change.
/// </summary>
public static class AppConfig
{
    public static string primaryText = StringTable.czn(-1881696355);
    public static string secondaryText = StringTable.czn(-1881689795);
    public static string tertiaryText = StringTable.czn(-1881689831);
    public static int firstLimit = 180;
    public static int secondLimit = 300;
    public static string thirdText = StringTable.czn(-1881689851);
    /// <summary>
    /// Keys are looked up ignoring case, so two keys that differ only in case would collide.
    /// </summary>
    public static readonly Dictionary<string, string[]> aliasMap = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase) { [StringTable.czn(-1881689198)] = new string[1] { StringTable.czn(-1881689094) } };
}
