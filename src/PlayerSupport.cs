using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;

/// <summary>
/// Resume positions of the lesson files, in seconds, kept in one JSON file in the store root.
/// </summary>
internal static class UsageHistory
{
    private static readonly object sync = new object();

    private static string GetFilePath()
    {
        string root = CourseTokenStore.GetStoreRoot();
        return string.IsNullOrWhiteSpace(root) ? null : Path.Combine(root, "usage-history.json");
    }

    private static Dictionary<string, double> Load(string file)
    {
        if (file == null || !File.Exists(file))
        {
            return new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        }
        var map = JsonConvert.DeserializeObject<Dictionary<string, double>>(File.ReadAllText(file));
        return new Dictionary<string, double>(map ?? new Dictionary<string, double>(), StringComparer.OrdinalIgnoreCase);
    }

    public static double? GetSavedValue(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }
        lock (sync)
        {
            try
            {
                return Load(GetFilePath()).TryGetValue(Path.GetFullPath(path), out double seconds) ? seconds : null;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Saves the position of a file; the duration only bounds it.
    /// </summary>
    public static void SaveValue(string path, double position, double duration)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }
        lock (sync)
        {
            string file = GetFilePath();
            if (file == null)
            {
                return;
            }
            var map = Load(file);
            map[Path.GetFullPath(path)] = duration > 0 ? Math.Min(position, duration) : position;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, JsonConvert.SerializeObject(map));
        }
    }
}

/// <summary>
/// The player's guard against inspection while it runs: forwards its reports to the registered
/// listeners; Stop ends the memory scan.
/// </summary>
internal static class ProcessGuard
{
    private static Action<string> logListeners;

    public static void AddLogListener(Action<string> listener)
    {
        logListeners += listener;
    }

    public static void RemoveLogListener(Action<string> listener)
    {
        logListeners -= listener;
    }

    public static void Stop()
    {
        MemoryScanner.Stop();
    }
}

/// <summary>
/// Where the running program lives, written the same way as Program2.GetAppDirectory.
/// </summary>
internal static class TrustVerifier
{
    public static string QueryText()
    {
        return AppDomain.CurrentDomain.BaseDirectory;
    }
}

/// <summary>
/// The public key beside the program (PublicKey.pem) that the player's records are checked with;
/// cxe() tells whether it is there and readable.
/// </summary>
internal sealed class TimeRecordHelper
{
    private readonly RSA publicKey;

    private TimeRecordHelper(RSA publicKey)
    {
        this.publicKey = publicKey;
    }

    public static TimeRecordHelper BuildRecord()
    {
        string path = Path.Combine(Program2.GetAppDirectory(), "PublicKey.pem");
        if (!File.Exists(path))
        {
            return new TimeRecordHelper(null);
        }
        try
        {
            RSA rsa = RSA.Create();
            rsa.ImportFromPem(File.ReadAllText(path));
            return new TimeRecordHelper(rsa);
        }
        catch
        {
            return new TimeRecordHelper(null);
        }
    }

    public bool cxe()
    {
        return publicKey != null;
    }
}

/// <summary>
/// Two values logged together (an error's type name and its HResult).
/// </summary>
internal sealed class ErrorPair<T1, T2>
{
    public ErrorPair(T1 name, T2 code)
    {
        Name = name;
        Code = code;
    }

    public T1 Name { get; }

    public T2 Code { get; }
}
