using System;
using System.IO;

/// <summary>Finds the playlist item of one file: ExpectedName is its path.</summary>
public sealed class NameMatcher
{
    public string ExpectedName;

    public bool Matches(MainForm.FileItem item)
    {
        try
        {
            return string.Equals(Path.GetFullPath(item.GetPath()), Path.GetFullPath(ExpectedName), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
