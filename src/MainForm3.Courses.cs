using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

public sealed partial class MainForm3 : Form
{
    private sealed partial class DelegateCache
    {
        internal static readonly DelegateCache Instance = new DelegateCache();
        internal static Func<CourseSession, DateTime> DateSelector;
    }

    private float GetDpiScale()
    {
        return DpiHelper.GetDeviceDpi(this) / 96f;
    }

    /// <summary>Places the logo, the stats and the ring in the middle of the body panel.</summary>
    private void CenterOverlay()
    {
        UpdateLogo();
    }

    /// <summary>Reloads the course list from the store and the server.</summary>
    internal async Task RefreshAsync()
    {
        await LoadCoursesAsync();
    }

    /// <summary>
    /// The course entries for the stored licences: each licence's course as the server describes
    /// it. A course the server does not answer for keeps the licence's own slug.
    /// </summary>
    private async Task<List<BannerRecord>> FetchItemsAsync(string storeRoot, List<CourseSession> sessions)
    {
        List<BannerRecord> entries = new List<BannerRecord>();
        foreach (CourseSession session in sessions)
        {
            BannerRecord entry = new BannerRecord
            {
                Page = session,
                Title = session.CourseSlug,
                Width = session.LicenseId,
                Index = entries.Count
            };
            try
            {
                (string link, int primary, int secondary, string label) = await ResolveVideoAsync(session.CourseSlug);
                entry.Url = link;
                entry.Count = primary;
                entry.Size = secondary;
                entry.Description = label;
            }
            catch
            {
            }
            entries.Add(entry);
        }
        return entries;
    }

    /// <summary>
    /// The licence-session check before a course opens: the selected course's licence must still be
    /// in the store and its session valid.
    /// </summary>
    private async Task<bool> EnsureSessionAsync()
    {
        CourseSession session = (selectedCard?.Tag as BannerRecord)?.Page;
        if (session == null)
        {
            return false;
        }
        CourseSession stored = await Task.Run(() => CourseTokenStore.FindLicenseBySlug(session.CourseSlug));
        return stored != null && stored.IsSessionValid();
    }

    /// <summary>Fills the sidebar with one card per course.</summary>
    private void PopulateEntryList(List<BannerRecord> entries)
    {
        entryListPanel.SuspendLayout();
        ClearAndDispose(entryListPanel);
        foreach (BannerRecord entry in entries)
        {
            entryListPanel.Controls.Add(CreateEntryPanel(entry));
        }
        entryListPanel.ResumeLayout(true);
        UpdateScrollThumb();
    }

    /// <summary>Removes PARENT's controls and disposes them, with their own children.</summary>
    internal static void ClearAndDispose(Control parent)
    {
        List<Control> old = parent.Controls.Cast<Control>().ToList();
        parent.Controls.Clear();
        foreach (Control control in old)
        {
            control.Dispose();
        }
    }

    /// <summary>
    /// Gets the window ready for a course to be opened from the new list: the card of the old list
    /// is gone, so the course that was open is closed and its details are cleared.
    /// </summary>
    private void PrepareLaunch(List<BannerRecord> entries)
    {
        selectedCard = null;
        if (openLessonForm != null && !openLessonForm.IsDisposed)
        {
            openLessonForm.Close();
            openLessonForm.Dispose();
        }
        openLessonForm = null;
        backdropPanel.Controls.Clear();
        ShowDetails(null);
    }

    /// <summary>
    /// Starts, in the background, a first decryption of a stored lesson file of each course with
    /// its key, so the first lesson played does not wait on the cipher's start-up.
    /// </summary>
    private void WarmUpDecryption(List<BannerRecord> entries)
    {
        foreach (BannerRecord entry in entries)
        {
            try
            {
                CourseSession session = entry.Page;
                if (session == null || !session.HasCourseKey())
                {
                    continue;
                }
                string folder = Path.Combine(cacheRoot ?? CourseTokenStore.GetStoreRoot(), session.CourseSlug);
                // The folder also holds the program's own JSON files (course.json, the notes).
                string file = Directory.Exists(folder) ? Directory.GetFiles(folder).FirstOrDefault(f => !string.Equals(Path.GetExtension(f), ".json", StringComparison.OrdinalIgnoreCase)) : null;
                if (file == null)
                {
                    continue;
                }
                CryptoSelfTest test = new CryptoSelfTest { FilePath = file, Key = session.GetCourseKey() };
                Task.Run(test.RunSelfTest);
            }
            catch
            {
            }
        }
    }

    /// <summary>Writes what was loaded, one snapshot per course, into the store's root.</summary>
    private void WriteSummaryFile(List<BannerRecord> entries, string storeRoot)
    {
        try
        {
            List<ConfigSnapshot> snapshots = entries.Select(entry => new ConfigSnapshot
            {
                Name = entry.Title,
                Level = entry.Count,
                Enabled = entry.Page != null && entry.Page.IsSessionValid(),
                Host = AppConfig.primaryText,
                Endpoint = entry.Url,
                Detail = entry.Description
            }).ToList();
            Directory.CreateDirectory(storeRoot);
            File.WriteAllText(Path.Combine(storeRoot, "summary.json"), JsonSerializer.Serialize(snapshots, new JsonSerializerOptions { IncludeFields = true }));
        }
        catch
        {
        }
    }

    /// <summary>Saves each course's entry into the course's folder of the store.</summary>
    private async Task SaveItemsAsync(List<BannerRecord> entries)
    {
        foreach (BannerRecord entry in entries)
        {
            try
            {
                string folder = Path.Combine(cacheRoot, entry.Title);
                Directory.CreateDirectory(folder);
                string json = JsonSerializer.Serialize(new { entry.Title, entry.Url, entry.Description, entry.Author, entry.Count, entry.Size });
                using (StreamWriter writer = new StreamWriter(Path.Combine(folder, "course.json")))
                {
                    await writer.WriteAsync(json);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>Shows the entry's details in the body panel; null clears them.</summary>
    private void ShowDetails(BannerRecord entry)
    {
        titleLabel.Text = entry?.Title ?? string.Empty;
        descriptionLabel.Text = entry?.Description ?? string.Empty;
        authorLabel.Text = entry?.Author ?? string.Empty;
        firstValueLabel.Text = entry == null ? string.Empty : entry.Count.ToString();
        fileCountLabel.Text = entry == null ? string.Empty : entry.Size.ToString();
        minutesLabel.Text = string.Empty;
        captionLabel.Text = string.Empty;
        progressPercent = 0;
        CenterOverlay();
        ringPanel.Invalidate();
    }

    /// <summary>Makes the course's folder in the store, where its lessons are downloaded.</summary>
    private async Task CreateCourseFolderAsync(string courseSlug)
    {
        string root = cacheRoot ?? CourseTokenStore.GetStoreRoot();
        await Task.Run(() => Directory.CreateDirectory(Path.Combine(root, courseSlug)));
    }

    /// <summary>
    /// Loads the course's lesson list from its address: the lesson count, their total length, and
    /// the share of the lesson files (by size on the server) that the course's folder already
    /// holds, shown by the progress ring.
    /// </summary>
    private async void LoadItemDetailsAsync(BannerRecord entry)
    {
        if (entry?.Page == null || string.IsNullOrWhiteSpace(entry.Url))
        {
            return;
        }
        try
        {
            string token = entry.Page.Token;
            List<Lesson> lessons = new List<Lesson>();
            using (HttpClient client = HttpClientFactory.CreateClient(TimeSpan.FromSeconds(8)))
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, entry.Url))
            {
                request.Headers.TryAddWithoutValidation(StringTable.czn(-1881681671), StringTable.czn(-1881681683) + token);
                request.Headers.TryAddWithoutValidation(StringTable.czn(-1881681701), token);
                HttpResponseMessage response = await client.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    return;
                }
                using (JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync()))
                {
                    if (document.RootElement.TryGetProperty(StringTable.czn(-1881678664), out JsonElement items) && items.ValueKind == JsonValueKind.Array)
                    {
                        foreach (JsonElement item in items.EnumerateArray())
                        {
                            Lesson lesson = new Lesson();
                            lesson.VideoUrl = ReadString(item, StringTable.czn(-1881680928)) ?? ReadString(item, StringTable.czn(-1881680944));
                            lesson.DurationSeconds = item.TryGetProperty(StringTable.czn(-1881680950), out JsonElement length) && length.TryGetInt32(out int value) ? value : (int?)null;
                            lessons.Add(lesson);
                        }
                    }
                }
            }
            LoadContext context = new LoadContext { Gate = new SemaphoreSlim(4), Source = new PageSource { Token = token } };
            long[] sizes = await Task.WhenAll(lessons.Where(lesson => !string.IsNullOrWhiteSpace(lesson.VideoUrl))
                .Select(lesson => new ExportJob { Url = lesson.VideoUrl, Context = context }.GetSizeAsync()));
            long total = sizes.Sum();
            // A downloaded lesson is kept in the course's folder under the name its address ends with.
            string folder = Path.Combine(cacheRoot ?? CourseTokenStore.GetStoreRoot(), entry.Title);
            long local = lessons.Where(lesson => !string.IsNullOrWhiteSpace(lesson.VideoUrl))
                .Select(lesson => new FileInfo(Path.Combine(folder, Path.GetFileName(new Uri(lesson.VideoUrl).LocalPath))))
                .Where(file => file.Exists).Sum(file => file.Length);
            // The user may have selected another course meanwhile.
            if (selectedCard?.Tag != entry)
            {
                return;
            }
            double seconds = lessons.Sum(DelegateCache.Instance.GetDurationSeconds);
            firstValueLabel.Text = lessons.Count.ToString();
            minutesLabel.Text = ((int)(seconds / 60)).ToString();
            captionLabel.Text = (local / 1048576) + " / " + (total / 1048576);
            progressPercent = total > 0 ? (int)Math.Min(100, local * 100 / total) : 0;
            CenterOverlay();
            ringPanel.Invalidate();
        }
        catch
        {
        }
    }

    private static string ReadString(JsonElement item, string name)
    {
        return item.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString()) ? value.GetString() : null;
    }
}
