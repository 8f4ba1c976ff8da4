using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

/// <summary>
/// The local store of course licences: one JSON file per licence under the store root, which the
/// user can move in settings (kept in the user's settings).
/// </summary>
public static class CourseTokenStore
{
    private const string LicenseFolderName = "licenses";
    private static readonly object sync = new object();

    public static string GetStoreRoot()
    {
        string root = PririRel.Properties.Settings.Default.StoreRoot;
        if (string.IsNullOrWhiteSpace(root))
        {
            root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.czn(-1881692366));
        }

        return root;
    }

    /// <summary>Moves the stored licences to a new root and keeps that root for later runs.</summary>
    public static void SetStoreRoot(string root)
    {
        if (string.IsNullOrWhiteSpace(root))
        {
            throw new ArgumentNullException(nameof(root));
        }

        lock (sync)
        {
            string oldFolder = GetLicenseFolder();
            string newFolder = Path.Combine(root, LicenseFolderName);
            Directory.CreateDirectory(newFolder);
            if (Directory.Exists(oldFolder) && !string.Equals(Path.GetFullPath(oldFolder), Path.GetFullPath(newFolder), StringComparison.OrdinalIgnoreCase))
            {
                foreach (string file in Directory.GetFiles(oldFolder))
                {
                    File.Copy(file, Path.Combine(newFolder, Path.GetFileName(file)), true);
                    File.Delete(file);
                }
            }

            PririRel.Properties.Settings.Default.StoreRoot = root;
            PririRel.Properties.Settings.Default.Save();
        }
    }

    public static IEnumerable<CourseSession> EnumerateLicenses()
    {
        var sessions = new List<CourseSession>();
        lock (sync)
        {
            string folder = GetLicenseFolder();
            if (!Directory.Exists(folder))
            {
                return sessions;
            }

            foreach (string file in Directory.GetFiles(folder, "*.json"))
            {
                try
                {
                    CourseSession session = JsonSerializer.Deserialize<CourseSession>(File.ReadAllText(file));
                    if (session != null)
                    {
                        sessions.Add(session);
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is JsonException)
                {
                }
            }
        }

        return sessions;
    }

    /// <summary>The newest licence of the course whose slug is given, ignoring case; null if none.</summary>
    public static CourseSession FindLicenseBySlug(string slug)
    {
        if (string.IsNullOrWhiteSpace(slug))
        {
            return null;
        }

        return EnumerateLicenses()
            .Where(s => string.Equals(s.CourseSlug, slug, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(s => s.ActivatedUtc)
            .FirstOrDefault();
    }

    public static void RemoveLicenseById(int licenseId)
    {
        lock (sync)
        {
            string file = GetLicenseFile(licenseId);
            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }
    }

    /// <summary>
    /// Stores a licence, with its course key protected for the current user when one is given.
    /// </summary>
    public static void SaveLicense(CourseSession session, byte[] courseKey)
    {
        if (session == null)
        {
            throw new ArgumentNullException(nameof(session));
        }

        if (courseKey != null)
        {
            session.ProtectedKey = Convert.ToBase64String(ProtectedData.Protect(courseKey, null, DataProtectionScope.CurrentUser));
        }

        lock (sync)
        {
            Directory.CreateDirectory(GetLicenseFolder());
            File.WriteAllText(GetLicenseFile(session.LicenseId), JsonSerializer.Serialize(session));
        }
    }

    /// <summary>
    /// A course's key by its name, whose last part after ':' is the course id: the key of that
    /// course's newest licence, as hex, or null when there is none.
    /// </summary>
    public static string dsz(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || !int.TryParse(name.Substring(name.LastIndexOf(':') + 1), out int courseId))
        {
            return null;
        }

        CourseSession session = EnumerateLicenses()
            .Where(s => s.CourseId == courseId && s.HasCourseKey())
            .OrderByDescending(s => s.ActivatedUtc)
            .FirstOrDefault();
        if (session == null)
        {
            return null;
        }

        byte[] key = session.GetCourseKey();
        try
        {
            return Convert.ToHexString(key);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    private static string GetLicenseFolder()
    {
        return Path.Combine(GetStoreRoot(), LicenseFolderName);
    }

    private static string GetLicenseFile(int licenseId)
    {
        return Path.Combine(GetLicenseFolder(), licenseId + ".json");
    }

    public static class StorePaths
    {
        /// <summary>The store's folder for lock and log files, created when missing.</summary>
        public static string GetLockFolder()
        {
            string folder = Path.Combine(GetStoreRoot(), "locks");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
