using System;
using System.IO;

/// <summary>Finds the playlist item of one file: ExpectedPath is its path.</summary>
public sealed class NameMatcher
{
    public string ExpectedPath;

    public bool Matches(MainForm.FileItem item)
    {
        try
        {
            return string.Equals(Path.GetFullPath(item.GetPath()), Path.GetFullPath(ExpectedPath), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
