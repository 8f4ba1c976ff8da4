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
        await LoadPagesAsync();
    }

    /// <summary>
    /// The course entries for the stored licences: each licence's course as the server describes
    /// it. A course the server does not answer for keeps the licence's own slug.
    /// </summary>
    private async Task<List<BannerRecord>> FetchItemsAsync(string sourceKey, List<CourseSession> sessions)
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
        CourseSession session = (mainPanel?.Tag as BannerRecord)?.Page;
        if (session == null)
        {
            return false;
        }
        CourseSession stored = await Task.Run(() => CourseTokenStore.FindLicenseBySlug(session.CourseSlug));
        return stored != null && stored.IsSessionValid();
    }

    /// <summary>Fills the sidebar with one card per course.</summary>
    private void PopulateGroups(List<BannerRecord> entries)
    {
        entryListPanel.SuspendLayout();
        List<Control> old = entryListPanel.Controls.Cast<Control>().ToList();
        entryListPanel.Controls.Clear();
        foreach (Control control in old)
        {
            control.Dispose();
        }
        foreach (BannerRecord entry in entries)
        {
            entryListPanel.Controls.Add(CreateEntryPanel(entry));
        }
        entryListPanel.ResumeLayout(true);
        UpdateScrollThumb();
    }

    /// <summary>
    /// Gets the window ready for a course to be opened from the new list: the card of the old list
    /// is gone, so the course that was open is closed and its details are cleared.
    /// </summary>
    private void PrepareLaunch(List<BannerRecord> entries)
    {
        mainPanel = null;
        if (ownerForm != null && !ownerForm.IsDisposed)
        {
            ownerForm.Close();
            ownerForm.Dispose();
        }
        ownerForm = null;
        backdropPanel.Controls.Clear();
        SelectItem(null);
    }

    /// <summary>
    /// Starts, in the background, a first decryption of a stored lesson file of each course with
    /// its key, so the first lesson played does not wait on the cipher's start-up.
    /// </summary>
    private void TryStartSync(List<BannerRecord> entries)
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
                string folder = Path.Combine(cacheRoot ?? CourseTokenStore.dsw(), session.CourseSlug);
                string file = Directory.Exists(folder) ? Directory.GetFiles(folder).FirstOrDefault() : null;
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
    private void WriteSummaryFile(List<BannerRecord> entries, string sourceKey)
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
            Directory.CreateDirectory(sourceKey);
            File.WriteAllText(Path.Combine(sourceKey, "summary.json"), JsonSerializer.Serialize(snapshots, new JsonSerializerOptions { IncludeFields = true }));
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
    private void SelectItem(BannerRecord entry)
    {
        titleLabel.Text = entry?.Title ?? string.Empty;
        descriptionLabel.Text = entry?.Description ?? string.Empty;
        authorLabel.Text = entry?.Author ?? string.Empty;
        firstValueLabel.Text = entry == null ? string.Empty : entry.Count.ToString();
        fileCountLabel.Text = entry == null ? string.Empty : entry.Size.ToString();
        hintLabel.Text = string.Empty;
        captionLabel.Text = string.Empty;
        progressPercent = 0;
        CenterOverlay();
        footerPanel.Invalidate();
    }

    /// <summary>Makes the course's folder in the store, where its lessons are downloaded.</summary>
    private async Task ApplySelectionAsync(string courseSlug)
    {
        string root = cacheRoot ?? CourseTokenStore.dsw();
        await Task.Run(() => Directory.CreateDirectory(Path.Combine(root, courseSlug)));
    }

    /// <summary>
    /// The sizes of what the course's folder holds against what the server serves for it: the
    /// progress ring shows the share already downloaded.
    /// </summary>
    private async void LoadItemDetailsAsync(BannerRecord entry)
    {
        if (entry?.Page == null || string.IsNullOrWhiteSpace(entry.Title))
        {
            return;
        }
        try
        {
            string folder = Path.Combine(cacheRoot ?? CourseTokenStore.dsw(), entry.Title);
            List<string> files = Directory.Exists(folder) ? Directory.GetFiles(folder).ToList() : new List<string>();
            long local = files.Sum(file => new FileInfo(file).Length);
            if (mainPanel?.Tag != entry)
            {
                return;
            }
            hintLabel.Text = files.Count.ToString();
            captionLabel.Text = (local / 1048576).ToString();
            progressPercent = entry.Count > 0 ? Math.Min(100, files.Count * 100 / entry.Count) : 0;
            CenterOverlay();
            footerPanel.Invalidate();
        }
        catch
        {
        }
        await Task.CompletedTask;
    }
}
