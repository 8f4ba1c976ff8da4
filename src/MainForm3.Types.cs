/*
 * Holds the form's nested helper types. There are small delegate targets for LINQ queries over
 * course sessions, banners and lessons, and a painter that clips a panel to a circle. There is an
 * AES-GCM round trip that also reads once from an encrypted file and then wipes the key. There is
 * a borderless banner preview whose close button and click-to-open behaviour are wired through two
 * helper objects, and a remote size probe that runs under a semaphore. A request turns a course
 * slug into a link, two counts and a label from a JSON reply, and the remaining classes and
 * structs are plain field holders.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

public sealed partial class MainForm3 : Form
{
    private sealed partial class DelegateCache
    {
        internal string PassThrough(string value)
        {
            return value;
        }

        internal int GetCourseId(CourseSession session)
        {
            return session.CourseId;
        }

        /// <summary>
        /// Sorts the group by activation time, newest first, and returns the first session. The
        /// date selector is built from the shared instance on first use and stored in DateSelector,
        /// so later calls reuse that delegate. First throws on an empty group, which a GroupBy
        /// result cannot produce.
        /// </summary>
        internal CourseSession SelectNewest(IGrouping<int, CourseSession> group)
        {
            Func<CourseSession, DateTime> selector = DateSelector;
            if (selector == null)
            {
                selector = Instance.GetDate;
                DateSelector = selector;
            }
            return group.OrderByDescending(selector).First();
        }

        internal DateTime GetDate(CourseSession session)
        {
            return session.ActivatedUtc;
        }

        internal string GetSlug(CourseSession session)
        {
            return session.CourseSlug;
        }

        internal bool IsMatchingKind(BannerRecord record)
        {
            // Uses an ordinal, case-insensitive comparison, so a media type that differs from the
            // table string only in letter case still matches.
            return string.Equals(record.MediaType, StringTable.czn(-1881727285), StringComparison.OrdinalIgnoreCase);
        }

        internal double GetDurationSeconds(Lesson lesson)
        {
            // A missing duration counts as zero and a negative one is clamped to zero, so null
            // gives 0 and -5 gives 0, and each lesson adds zero or more to a total.
            return Math.Max(0, lesson.DurationSeconds.GetValueOrDefault(0));
        }

        internal double GetHitCount(LessonDto lesson)
        {
            // Same rule as the duration: a null or negative hit value becomes 0.
            return Math.Max(0, lesson.hit.GetValueOrDefault(0));
        }
    }

    private sealed class CircularPanelPainter
    {
        public Panel Panel;

        /// <summary>
        /// Runs on every paint. It builds an ellipse inscribed in the panel, with the -1 keeping
        /// the edge inside the last pixel row and column. It then swaps the panel's Region for one
        /// built from that ellipse, disposing the previous Region first so repeated paints don't
        /// pile up handles, and fills the same ellipse with the back colour.
        /// </summary>
        internal void PaintCircle(object sender, PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using GraphicsPath path = new GraphicsPath();
            path.AddEllipse(0, 0, Panel.Width - 1, Panel.Height - 1);
            Panel.Region?.Dispose();
            Panel.Region = new Region(path);
            using SolidBrush brush = new SolidBrush(Panel.BackColor);
            e.Graphics.FillPath(brush, path);
        }
    }

    private sealed class CryptoSelfTest
    {
        public string FilePath;
        public byte[] Key;

        /// <summary>
        /// Runs two steps, and each one swallows its own exceptions. The first is an AES-GCM
        /// encrypt and decrypt round trip over 64 KB of fresh buffers. The second runs only when a
        /// path and key are set and makes one Read of up to 256 KB from the encrypted file. The
        /// read buffer is zeroed afterwards, and Key is zeroed in the outer finally on every path,
        /// including a failing stream constructor, so the caller's key array is wiped in place.
        /// </summary>
        internal void RunSelfTest()
        {
            try
            {
                byte[] key = new byte[32];
                byte[] nonce = new byte[12];
                byte[] plain = new byte[65536];
                byte[] cipher = new byte[plain.Length];
                byte[] tag = new byte[16];
                using AesGcm aes = new AesGcm(key);
                aes.Encrypt(nonce, plain, cipher, tag);
                aes.Decrypt(nonce, cipher, tag, plain);
            }
            catch
            {
            }

            try
            {
                if (!string.IsNullOrWhiteSpace(FilePath) && Key != null)
                {
                    using EncryptedFileStream stream = new EncryptedFileStream(FilePath, Key);
                    byte[] buffer = new byte[262144];
                    try
                    {
                        stream.Read(buffer, 0, buffer.Length);
                    }
                    finally
                    {
                        CryptographicOperations.ZeroMemory(buffer);
                    }
                }
            }
            catch
            {
            }
            finally
            {
                if (Key != null)
                {
                    CryptographicOperations.ZeroMemory(Key);
                }
            }
        }
    }

    private sealed class BannerDialog : Form
    {
        /// <summary>
        /// Sizes the form 60 pixels wider and taller than the image, and the picture zooms inside
        /// an 8-pixel padded frame. The hand cursor and click handler are added only when url is
        /// non-blank. The close button is added after the frame, which puts it behind the docked
        /// frame in z-order. For that reason it is positioned on Load and brought to front on
        /// Shown.
        /// </summary>
        public BannerDialog(Image image, string url)
        {
            PreviewActions actions = new PreviewActions();
            actions.Url = url;
            actions.Owner = this;
            PreviewLayoutHandler layout = new PreviewLayoutHandler();
            layout.Actions = actions;

            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Color.Black;
            ShowInTaskbar = false;
            Opacity = 0.96;
            Width = image.Width + 60;
            Height = image.Height + 60;
            KeyPreview = true;

            PictureBox picture = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = image,
                Cursor = string.IsNullOrWhiteSpace(layout.Actions.Url) ? Cursors.Default : Cursors.Hand
            };
            if (!string.IsNullOrWhiteSpace(layout.Actions.Url))
            {
                picture.Click += layout.Actions.OpenUrl;
            }

            layout.CloseButton = new Button
            {
                Text = StringTable.czn(-1881730348),
                Width = 72,
                Height = 36,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(32, 32, 32),
                ForeColor = Color.White,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            layout.CloseButton.FlatAppearance.BorderSize = 0;
            layout.CloseButton.Click += layout.Actions.CloseDialog;
            Load += layout.PositionButton;

            Panel frame = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
            frame.Controls.Add(picture);
            Controls.Add(frame);
            Controls.Add(layout.CloseButton);
            Shown += layout.BringButtonToFront;
            KeyDown += layout.Actions.HandleKeyDown;
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams parameters = base.CreateParams;
                // Adds the Win32 CS_DROPSHADOW class style (0x20000), so the borderless window
                // draws a drop shadow.
                parameters.ClassStyle = parameters.ClassStyle | 0x20000;
                return parameters;
            }
        }

        internal sealed class PreviewLayoutHandler
        {
            public Button CloseButton;
            public PreviewActions Actions;

            /// <summary>
            /// Places the button 8 pixels in from the top and right of the client area. For
            /// example, a client width of 500 and a button width of 72 give x = 420. The Top|Right
            /// anchor then keeps that gap if the form is resized.
            /// </summary>
            internal void PositionButton(object sender, EventArgs e)
            {
                Size clientSize = Actions.Owner.ClientSize;
                CloseButton.Location = new Point(clientSize.Width - CloseButton.Width - 8, 8);
            }

            internal void BringButtonToFront(object sender, EventArgs e)
            {
                CloseButton.BringToFront();
            }
        }

        internal sealed class PreviewActions
        {
            public string Url;
            public BannerDialog Owner;

            /// <summary>
            /// Starts the URL through the shell's default handler only when it parses as an
            /// absolute http or https URI. Any other value, and any failure to start the process,
            /// is ignored silently.
            /// </summary>
            internal void OpenUrl(object sender, EventArgs e)
            {
                try
                {
                    if (!Uri.TryCreate(Url, UriKind.Absolute, out Uri? uri)
                        || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                    {
                        return;
                    }
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.FileName = uri.AbsoluteUri;
                    startInfo.UseShellExecute = true;
                    Process.Start(startInfo);
                }
                catch
                {
                }
            }

            internal void CloseDialog(object sender, EventArgs e)
            {
                // Setting DialogResult on a modally shown form closes it, and ShowDialog then
                // returns OK.
                Owner.DialogResult = DialogResult.OK;
            }

            internal void HandleKeyDown(object sender, KeyEventArgs e)
            {
                // Escape and Enter both close the dialog with OK. KeyPreview, set in the
                // constructor, lets the form see these keys before the focused control does.
                if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.Enter)
                {
                    Owner.DialogResult = DialogResult.OK;
                }
            }
        }
    }

    private sealed class ExportJob
    {
        public string Url;
        public LoadContext Context;

        /// <summary>
        /// Waits on the context's gate, so concurrent probes are limited to the semaphore's count.
        /// It then requests the remote size with the source's Token and no cancellation. A failure,
        /// a missing size or a size of zero or less all return 0, and the gate is released in
        /// finally on every path, including exceptions.
        /// </summary>
        internal async Task<long> GetSizeAsync()
        {
            await Context.Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                long? size = await FileDownloader.GetRemoteFileSizeAsync(Url, Context.Source.Token, CancellationToken.None).ConfigureAwait(false);
                if (size.HasValue && size.Value > 0L)
                {
                    return size.Value;
                }
                return 0L;
            }
            catch
            {
                return 0L;
            }
            finally
            {
                Context.Gate.Release();
            }
        }
    }

    /// <summary>
    /// Each method packs its arguments into an object array and passes it to the engine's gcu with
    /// a newly opened asset and an empty string. It then casts the result, so a null or differently
    /// typed result makes the cast throw.
    /// </summary>
    private static class DynamicCalls
    {
        internal static bool InvokeFlag(string value)
        {
            object[] args = new object[1];
            args[0] = value;
            return (bool)EmbeddedAssets.GetEngine().gcu(EmbeddedAssets.OpenAsset(), "", args);
        }

        internal static bool InvokeFlagRange(long start, long end, int count)
        {
            object[] args = new object[3];
            args[0] = start;
            args[1] = end;
            args[2] = count;
            return (bool)EmbeddedAssets.GetEngine().gcu(EmbeddedAssets.OpenAsset(), "", args);
        }

        internal static string InvokeText(string value)
        {
            object[] args = new object[1];
            args[0] = value;
            return (string)EmbeddedAssets.GetEngine().gcu(EmbeddedAssets.OpenAsset(), "", args);
        }
    }

    /// <summary>
    /// Sends a GET with an 8-second client timeout. A non-success status, or a reply whose first
    /// checked property is not JSON true, returns (null, 0, 0, null). Otherwise each field is read
    /// separately, with absent or wrong-typed values becoming null or 0. Invalid JSON, network
    /// errors and timeouts are not caught here and reach the caller.
    /// </summary>
    private static async Task<(string?, int, int, string?)> ResolveVideoAsync(string courseSlug)
    {
        // Uses the configured base, or the table default when none is set. Trailing slashes are
        // trimmed, so a base written with or without them produces the same URL before the fixed
        // path and the escaped slug are appended.
        string url = string.Concat((AppConfig.primaryText ?? StringTable.czn(-1881696355)).TrimEnd('/'), StringTable.czn(-1881727057), Uri.EscapeDataString(courseSlug));
        using HttpClient httpClient = HttpClientFactory.CreateClient(TimeSpan.FromSeconds(8d));
        using HttpRequestMessage httpRequest = new HttpRequestMessage(HttpMethod.Get, url);
        HttpResponseMessage response = await httpClient.SendAsync(httpRequest).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return (null, 0, 0, null);
        }

        string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;
        if (root.TryGetProperty(StringTable.czn(-1881697874), out JsonElement ok) && ok.ValueKind == JsonValueKind.True)
        {
            string? link = root.TryGetProperty(StringTable.czn(-1881727098), out JsonElement linkElement) && linkElement.ValueKind == JsonValueKind.String ? linkElement.GetString() : null;
            // TryGetInt32 fails for non-integers and for values outside the int range, which gives
            // 0, and negative values are clamped, so -3 also becomes 0. The next line applies the
            // same rule.
            int primary = root.TryGetProperty(StringTable.czn(-1881726993), out JsonElement primaryElement) && primaryElement.TryGetInt32(out int primaryValue) ? Math.Max(0, primaryValue) : 0;
            int secondary = root.TryGetProperty(StringTable.czn(-1881727017), out JsonElement secondaryElement) && secondaryElement.TryGetInt32(out int secondaryValue) ? Math.Max(0, secondaryValue) : 0;
            string? label = root.TryGetProperty(StringTable.czn(-1881727179), out JsonElement labelElement) && labelElement.ValueKind == JsonValueKind.String ? labelElement.GetString() : null;
            return (link, primary, secondary, label);
        }
        return (null, 0, 0, null);
    }

    private sealed class BannerRecord
    {
        public CourseSession Page;
        public string Url;
        public string Title;
        public int Width;
        public string MediaType;
        public int Index;
        public int Rank;
        public string Author;
        public string Description;
        public string Source;
        public int Count;
        public string Language;
        public int Priority;
        public int Size;
        public string Comment;
    }

    private sealed class LoadContext
    {
        /// <summary>
        /// GetSizeAsync waits on this gate and releases it around each size request.
        /// </summary>
        public SemaphoreSlim Gate;
        public PageSource Source;
    }

    private struct LayoutContext
    {
        public bool IsHighDpi;
        public int RowsTop;
        public int RowHeight;
        public MainForm3 Owner;
        public int ValueLeft;
        public int ValueWidth;
    }

    private sealed class ConfigSnapshot
    {
        public string Name;
        public int Level;
        public bool Enabled;
        public string Host;
        public string Endpoint;
        public string Detail;
    }

    private struct DpiScale
    {
        public float Scale;
    }

    private sealed class PageSource
    {
        public string Token;
    }
}
