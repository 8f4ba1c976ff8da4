/*
 * Shows an InterstitialAd image in a borderless, nearly opaque window that closes after a
 * countdown, on an image click, on a button press, or on Escape or Enter. The constructor sizes
 * the window to fit the image and builds the controls. OnShown then centers the window on the
 * screen under the cursor and starts a one-second timer. Every exit goes through CloseAd, which
 * writes flags to SettingsStorage, stops the timer and closes with DialogResult.OK. Every exit
 * except the image click first calls ClearDismissal to delete the DismissId key.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

public sealed class InterstitialForm : Form
{
	private readonly InterstitialAd ad;

	private readonly Timer countdownTimer;

	/// <summary>
	/// Seconds left before the form closes itself. It drops by one on each timer tick and is shown
	/// in countdownLabel.
	/// </summary>
	private int remaining;

	private PictureBox pictureBox;

	private Label countdownLabel;

	private Button skipButton;

    public InterstitialForm(InterstitialAd cfg, Image img)
	{
        ad = cfg;
        // A null ad gives 6, and any value below 2 becomes 2. For example, Seconds = 0 gives a
        // 2-second countdown.
        remaining = Math.Max(2, cfg?.Seconds ?? 6);
        StartPosition = FormStartPosition.Manual;
        FormBorderStyle = FormBorderStyle.None;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        BackColor = Color.Black;
        Opacity = 0.96;
        // Lets the form receive Escape and Enter before a focused control such as skipButton does.
        KeyPreview = true;
        Rectangle? workingArea = Screen.PrimaryScreen?.WorkingArea;
        // Limits the image box to 80% of the working area, using 1200x800 when there is no primary
        // screen, then shrinks it in two passes that keep the aspect ratio. For example, a
        // 2000x1000 image on a 1920x1080 area gives limits of 1536x864; the width pass yields
        // 1536x768, and the height pass leaves that unchanged.
        int maxWidth = (int)((workingArea.HasValue ? workingArea.GetValueOrDefault().Width : 1200) * 0.8);
        int maxHeight = (int)((workingArea.HasValue ? workingArea.GetValueOrDefault().Height : 800) * 0.8);
        int width = img?.Width ?? 960;
        int height = img?.Height ?? 540;
        if (width > maxWidth)
        {
            height = (int)(height * ((double)maxWidth / width));
            width = maxWidth;
        }
        if (height > maxHeight)
        {
            width = (int)(width * ((double)maxHeight / height));
            height = maxHeight;
        }
        // The extra 40 covers the panel's 20-pixel padding on each side.
        ClientSize = new Size(width + 40, height + 40);
        Panel panel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(20),
            BackColor = Color.Black
        };
        pictureBox = new PictureBox
        {
            Dock = DockStyle.Fill,
            Image = img,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Black,
            Cursor = (string.IsNullOrWhiteSpace(ad?.ClickUrl) ? Cursors.Default : Cursors.Hand)
        };
        pictureBox.Click += OnImageClick;
        panel.Controls.Add(pictureBox);
        Controls.Add(panel);
        // The caption changes when Skippable is false, but the click handler stays the same.
        skipButton = new Button
        {
            Text = ((ad?.Skippable == false) ? "AÇ" : "REKLAMI GEÇ"),
            AutoSize = true,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(30, 30, 30),
            ForeColor = Color.White,
            Padding = new Padding(10, 5, 10, 5),
            Cursor = Cursors.Hand
        };
        skipButton.FlatAppearance.BorderSize = 0;
        // Parented to the picture box so it draws over the image. Its position is recalculated on
        // Load, when the docked size is known.
        skipButton.Parent = pictureBox;
        skipButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        skipButton.Location = new Point(pictureBox.Width - skipButton.Width - 20, 20);
        skipButton.Click += OnSkipClick;
        countdownLabel = new Label
        {
            AutoSize = true,
            ForeColor = Color.White,
            BackColor = Color.FromArgb(30, 30, 30),
            Padding = new Padding(10, 5, 10, 5),
            Text = "KAPAT (" + remaining + "s)"
        };
        countdownLabel.Parent = pictureBox;
        countdownLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        countdownLabel.Location = new Point(20, pictureBox.Height - countdownLabel.Height - 20);
        Load += OnFormLoad;
        KeyDown += OnFormKeyDown;
        countdownTimer = new Timer
        {
            Interval = 1000
        };
        countdownTimer.Tick += OnTimerTick;
    }

    protected override void OnShown(EventArgs e)
	{
        base.OnShown(e);
        try
        {
            // Centers the form on the screen under the mouse. Any failure is ignored, and the form
            // stays where the Manual start position placed it.
            Rectangle workingArea = Screen.FromPoint(Cursor.Position).WorkingArea;
            int x = workingArea.Left + (workingArea.Width - Width) / 2;
            int y = workingArea.Top + (workingArea.Height - Height) / 2;
            Location = new Point(x, y);
        }
        catch
        {
        }
        // The countdown starts only once the window is shown, so time spent before display does
        // not count.
        countdownTimer.Start();
	}

	protected override CreateParams CreateParams
	{
		get
		{
            CreateParams createParams = base.CreateParams;
            // Adds a class-style bit to the window class before the handle is created.
            createParams.ClassStyle |= 131072;
            return createParams;
		}
	}

	private void ClearDismissal()
	{
        try
        {
            if (!string.IsNullOrWhiteSpace(ad?.DismissId))
            {
                SettingsStorage.DeleteKey(ad.DismissId);
            }
        }
        catch
        {
        }
    }

	private void CloseAd()
	{
        try
        {
            // Exceptions from storage and from the timer are swallowed so the form always closes.
            // The third argument only says whether MaxDaily is positive.
            SettingsStorage.SaveFlags(ad?.DismissId, false, ad != null && ad.MaxDaily > 0);
        }
        catch
        {
        }
        try
        {
            countdownTimer?.Stop();
        }
        catch
        {
        }
        DialogResult = DialogResult.OK;
        Close();
    }

    private void OnImageClick(object sender, EventArgs e)
    {
        // Opens only absolute http or https URLs, through the shell. Other URLs and launch
        // failures are skipped, and the ad closes either way.
        if (!string.IsNullOrWhiteSpace(ad?.ClickUrl)
            && Uri.TryCreate(ad.ClickUrl, UriKind.Absolute, out Uri uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = ad.ClickUrl,
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }
        CloseAd();
    }

    private void OnSkipClick(object sender, EventArgs e)
    {
        // ClearDismissal runs before CloseAd, so the key is deleted before SaveFlags writes with
        // the same DismissId.
        ClearDismissal();
        CloseAd();
    }

    private void OnFormLoad(object sender, EventArgs e)
    {
        skipButton.Location = new Point(pictureBox.Width - skipButton.Width - 20, 20);
        countdownLabel.Location = new Point(20, pictureBox.Height - countdownLabel.Height - 20);
    }

    private void OnFormKeyDown(object sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.Return)
        {
            ClearDismissal();
            CloseAd();
        }
    }

    private void OnTimerTick(object sender, EventArgs e)
    {
        // Starting from 6, the label shows 5 down to 1, and the sixth tick closes the form about
        // six seconds after OnShown.
        remaining--;
        if (remaining <= 0)
        {
            ClearDismissal();
            CloseAd();
            return;
        }
        countdownLabel.Text = "KAPAT (" + remaining + "s)";
        // The label auto-sizes to its text, so its position is recalculated to keep it 20 pixels
        // above the bottom edge.
        countdownLabel.Location = new Point(20, pictureBox.Height - countdownLabel.Height - 20);
    }
}
