using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

public static class Logger
{
    private static string logDirectory;
    private static string currentDate;
    private static StreamWriter writer;
    private static readonly object sync = new object();
    private static int retentionDays = 30;
    private static System.Threading.Timer rollTimer;
    private static bool initialized;
    private static readonly JsonSerializerOptions jsonOptions = new JsonSerializerOptions
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private sealed class LogScope : IDisposable
    {
        private readonly string name;

        private readonly object state;

        private readonly Stopwatch stopwatch;

        private bool disposed;

        public LogScope(string scopeName, object scopeState)
        {
            name = scopeName;
            state = scopeState;
            stopwatch = Stopwatch.StartNew();
        }

        /// <summary>
        /// Idempotent: only the first Dispose writes the closing entry.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            stopwatch.Stop();
            // Logged at the same level string as LogInfo, with the elapsed milliseconds measured
            // from construction to the first Dispose.
            Logger.Write(StringTable.czn(-1881686509), name + StringTable.czn(-1881686516), null, null, new Dictionary<string, object>
            {
                [StringTable.czn(-1881686404)] = stopwatch.ElapsedMilliseconds,
                [StringTable.czn(-1881698579)] = state
            });
        }
    }

    /// <summary>
    /// Errors are swallowed. If anything throws before initialized is set, later writes call
    /// Initialize again on every call.
    /// </summary>
    public static void Initialize()
    {
        object lockObject = sync;
        bool lockTaken = false;
        try
        {
            Monitor.Enter(lockObject, ref lockTaken);
            logDirectory = ResolveLogDirectory();
            Directory.CreateDirectory(logDirectory);
            currentDate = DateTime.Now.ToString(StringTable.czn(-1881686418));
            OpenWriter();
            // Set before the timer and purge, so a failure in those still counts as initialized.
            initialized = true;
            ScheduleMidnightRoll();
            PurgeOldLogs();
        }
        catch
        {
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(lockObject);
            }
        }
    }

    /// <summary>
    /// Unlike Write, this flushes after every line and records the name in two fields, one of them
    /// with a prefix.
    /// </summary>
    public static void WriteEntry(string name, string detail, IReadOnlyDictionary<string, object> properties)
    {
        try
        {
            if (!initialized)
            {
                Initialize();
            }

            object lockObject = sync;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(lockObject, ref lockTaken);
                RollIfDateChanged();
                Dictionary<string, object> entry = new Dictionary<string, object>
                {
                    [StringTable.czn(-1881686447)] = DateTimeOffset.Now.ToString(StringTable.czn(-1881686456)),
                    [StringTable.czn(-1881686101)] = StringTable.czn(-1881686105),
                    [StringTable.czn(-1881686125)] = StringTable.czn(-1881686131),
                    [StringTable.czn(-1881686028)] = 2,
                    [StringTable.czn(-1881686053)] = name,
                    [StringTable.czn(-1881686060)] = StringTable.czn(-1881686066) + name,
                    [StringTable.czn(-1881686262)] = Process.GetCurrentProcess().Id
                };
                if (!string.IsNullOrWhiteSpace(detail))
                {
                    entry[StringTable.czn(-1881686268)] = detail;
                }

                if (properties != null && properties.Count > 0)
                {
                    entry[StringTable.czn(-1881686154)] = properties;
                }

                string line = JsonSerializer.Serialize(entry, jsonOptions);
                // If OpenWriter failed, writer is null and the line is silently dropped.
                writer?.WriteLine(line);
                writer?.Flush();
                writer?.BaseStream?.Flush();
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockObject);
                }
            }
        }
        catch
        {
        }
    }

    public static void UpdateLogDirectory()
    {
        object lockObject = sync;
        bool lockTaken = false;
        try
        {
            Monitor.Enter(lockObject, ref lockTaken);
            string directory = ResolveLogDirectory();
            // The comparison ignores case, so a path that differs only in case keeps the current
            // writer open.
            if (!string.Equals(directory, logDirectory, StringComparison.OrdinalIgnoreCase))
            {
                logDirectory = directory;
                Directory.CreateDirectory(logDirectory);
                CloseWriter();
                currentDate = DateTime.Now.ToString(StringTable.czn(-1881686418));
                OpenWriter();
                PurgeOldLogs();
            }
        }
        catch
        {
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(lockObject);
            }
        }
    }

    /// <summary>
    /// Clamped to the range 1 to 365; for example 0 becomes 1 and 1000 becomes 365. Takes effect at
    /// the next purge.
    /// </summary>
    public static void SetRetentionDays(int days)
    {
        if (days < 1)
        {
            days = 1;
        }

        if (days > 365)
        {
            days = 365;
        }

        retentionDays = days;
    }

    public static void LogInfo(string eventName, object data, string message)
    {
        Write(StringTable.czn(-1881686509), eventName, message, null, data);
    }

    public static void LogWarning(string eventName, string message, object data, Exception exception)
    {
        Write(StringTable.czn(-1881686184), eventName, message, exception, data);
    }

    public static void LogError(string eventName, Exception exception, string message, object data)
    {
        Write(StringTable.czn(-1881686187), eventName, message, exception, data);
    }

    /// <summary>
    /// Flushes right away so the entry reaches the disk even if the process ends soon after.
    /// </summary>
    public static void LogCritical(string eventName, Exception exception, string message, object data)
    {
        Write(StringTable.czn(-1881686207), eventName, message, exception, data);
        Flush();
    }

    public static void LogEvent(string eventName, object data)
    {
        Write(StringTable.czn(-1881687875), eventName, null, null, data);
    }

    /// <summary>
    /// Writes a start entry now; the matching end entry with the duration is written only when the
    /// returned object is disposed.
    /// </summary>
    public static IDisposable BeginScope(string name, object state)
    {
        LogInfo(name + StringTable.czn(-1881687882), state, null);
        return new LogScope(name, state);
    }

    public static void Flush()
    {
        object lockObject = sync;
        bool lockTaken = false;
        try
        {
            Monitor.Enter(lockObject, ref lockTaken);
            try
            {
                writer?.Flush();
            }
            catch
            {
            }

            try
            {
                writer?.BaseStream?.Flush();
            }
            catch
            {
            }
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(lockObject);
            }
        }
    }

    /// <summary>
    /// Fallback order is the store root plus a subfolder, then the lock folder, then Documents. A
    /// blank root goes straight to the second option.
    /// </summary>
    private static string ResolveLogDirectory()
    {
        try
        {
            string root = CourseTokenStore.GetStoreRoot();
            if (!string.IsNullOrWhiteSpace(root))
            {
                return Path.Combine(root, StringTable.czn(-1881687899));
            }
        }
        catch
        {
        }

        try
        {
            return CourseTokenStore.StorePaths.GetLockFolder();
        }
        catch
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), StringTable.czn(-1881692366), StringTable.czn(-1881687899));
        }
    }

    private static void OpenWriter()
    {
        try
        {
            // Append keeps earlier entries from the same day, and FileShare.ReadWrite lets other
            // processes read or write the file while it is open.
            writer = new StreamWriter(new FileStream(Path.Combine(logDirectory, currentDate + StringTable.czn(-1881687906)), FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            {
                AutoFlush = true
            };
        }
        catch
        {
        }
    }

    private static void CloseWriter()
    {
        try
        {
            writer?.Flush();
        }
        catch
        {
        }

        try
        {
            writer?.Dispose();
        }
        catch
        {
        }

        writer = null;
    }

    /// <summary>
    /// Callers must hold sync. This runs on each write, so a day change is caught even when the
    /// timer misses it.
    /// </summary>
    private static void RollIfDateChanged()
    {
        string today = DateTime.Now.ToString(StringTable.czn(-1881686418));
        if (!string.Equals(today, currentDate, StringComparison.Ordinal))
        {
            CloseWriter();
            currentDate = today;
            OpenWriter();
            PurgeOldLogs();
        }
    }

    private static void ScheduleMidnightRoll()
    {
        try
        {
            rollTimer?.Dispose();
            DateTime now = DateTime.Now;
            DateTime today = now.Date;
            // Milliseconds until the next local midnight. For example, at 23:59:59.500 it comes to
            // 500, which is then raised to 1000.
            int dueTime = (int)today.AddDays(1.0).Subtract(now).TotalMilliseconds;
            if (dueTime < 1000)
            {
                dueTime = 1000;
            }

            // A one-shot timer that never reschedules itself, so after the first midnight the roll
            // depends on RollIfDateChanged running during writes.
            rollTimer = new System.Threading.Timer(_ =>
            {
                lock (sync)
                {
                    RollIfDateChanged();
                }
            }, null, dueTime, -1);
        }
        catch
        {
        }
    }

    private static void PurgeOldLogs()
    {
        try
        {
            DateTime today = DateTime.Now.Date;
            // With 30 days on 31 March the cutoff is 1 March; files dated before it are deleted
            // and the 1 March file itself is kept.
            DateTime cutoff = today.AddDays(-retentionDays);
            string[] files = Directory.GetFiles(logDirectory, StringTable.czn(-1881687925));
            foreach (string file in files)
            {
                try
                {
                    DateTime fileDate;
                    // Only files whose name parses as a date are considered. Files that don't
                    // parse, or whose deletion fails, are skipped one by one.
                    if (DateTime.TryParse(Path.GetFileNameWithoutExtension(file), out fileDate) && fileDate.Date < cutoff)
                    {
                        File.Delete(file);
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    private static void Write(string level, string eventName, string message, Exception exception, object data)
    {
        try
        {
            if (!initialized)
            {
                Initialize();
            }

            object lockObject = sync;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(lockObject, ref lockTaken);
                RollIfDateChanged();
                Process process = Process.GetCurrentProcess();
                Dictionary<string, object> entry = new Dictionary<string, object>
                {
                    [StringTable.czn(-1881686447)] = DateTimeOffset.Now.ToString(StringTable.czn(-1881686456)),
                    [StringTable.czn(-1881686101)] = level,
                    [StringTable.czn(-1881686125)] = eventName,
                    [StringTable.czn(-1881686060)] = message,
                    [StringTable.czn(-1881698579)] = data
                };
                // These keys get a null value when there is no exception, and WhenWritingNull
                // leaves them out of the JSON.
                entry[StringTable.czn(-1881687929)] = exception?.GetType().FullName;
                entry[StringTable.czn(-1881687819)] = exception?.Message;
                entry[StringTable.czn(-1881687836)] = exception?.HResult;
                entry[StringTable.czn(-1881687849)] = exception?.ToString();
                entry[StringTable.czn(-1881686262)] = process.Id;
                entry[StringTable.czn(-1881687867)] = Environment.CurrentManagedThreadId;
                string line = JsonSerializer.Serialize(entry, jsonOptions);
                // No explicit flush here; the line reaches the stream through AutoFlush on the
                // writer.
                writer?.WriteLine(line);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockObject);
                }
            }
        }
        catch
        {
        }
    }
}
