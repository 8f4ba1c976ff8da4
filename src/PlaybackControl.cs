using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// One lesson row: its title and duration, a seen mark, a note, its watched share, and three
/// actions (play, download, attachment).
/// </summary>
public sealed class PlaybackControl : UserControl
{
    private readonly Label titleLabel;
    private readonly Label durationLabel;
    private readonly CheckBox seenBox;
    private readonly Button noteButton;
    private readonly Button attachmentButton;
    private readonly Button downloadButton;
    private readonly Button playButton;
    private readonly Panel watchedTrack;
    private readonly Panel watchedFill;
    private readonly string title;
    private string note;
    private int? duration;
    private double watched;
    private ThemeMode theme;

    public PlaybackControl(string title, string durationText, float scale)
    {
        this.title = title ?? string.Empty;
        int buttonWidth = (int)(36 * scale);
        titleLabel = new Label { Text = this.title, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
        durationLabel = new Label { Text = durationText, Dock = DockStyle.Right, Width = (int)(70 * scale), TextAlign = ContentAlignment.MiddleCenter };
        seenBox = new CheckBox { Dock = DockStyle.Right, Width = (int)(24 * scale) };
        noteButton = MakeButton("\u270E", buttonWidth);
        attachmentButton = MakeButton("@", buttonWidth);
        downloadButton = MakeButton("\u2193", buttonWidth);
        playButton = MakeButton("\u25B6", buttonWidth);
        watchedTrack = new Panel { Dock = DockStyle.Bottom, Height = 2 };
        watchedFill = new Panel { Dock = DockStyle.Left, Width = 0, BackColor = Color.FromArgb(88, 48, 190) };
        watchedTrack.Controls.Add(watchedFill);
        watchedTrack.Resize += (sender, e) => ShowWatched();

        Controls.Add(titleLabel);
        Controls.Add(durationLabel);
        Controls.Add(seenBox);
        Controls.Add(noteButton);
        Controls.Add(attachmentButton);
        Controls.Add(downloadButton);
        Controls.Add(playButton);
        Controls.Add(watchedTrack);

        playButton.Click += (sender, e) => PlayClicked?.Invoke(this, e);
        downloadButton.Click += (sender, e) => DownloadClicked?.Invoke(this, e);
        attachmentButton.Click += (sender, e) => AttachmentClicked?.Invoke(this, e);
        seenBox.CheckedChanged += (sender, e) => SeenChanged?.Invoke(this, e);
        noteButton.Click += EditNote;
    }

    public event EventHandler PlayClicked;

    public event EventHandler DownloadClicked;

    public event EventHandler AttachmentClicked;

    public event EventHandler SeenChanged;

    public event EventHandler NoteChanged;

    /// <summary>The seen mark.</summary>
    public bool GetSeen()
    {
        return seenBox.Checked;
    }

    public void SetSeen(bool value)
    {
        seenBox.Checked = value;
    }

    /// <summary>The note.</summary>
    public string GetNote()
    {
        return note;
    }

    public void SetNote(string value)
    {
        note = value;
        noteButton.ForeColor = string.IsNullOrEmpty(note) ? playButton.ForeColor : Color.FromArgb(88, 48, 190);
    }

    public int? GetDuration()
    {
        return duration;
    }

    public void SetDuration(int? seconds)
    {
        duration = seconds;
    }

    /// <summary>The watched share of the lesson, 0..1.</summary>
    public void SetWatched(double ratio)
    {
        watched = Math.Max(0d, Math.Min(1d, ratio));
        ShowWatched();
    }

    public void SetDownloaded(bool downloaded)
    {
        downloadButton.Text = downloaded ? "\u2713" : "\u2193";
    }

    public void SetAttachmentState(bool hasAttachment, bool downloaded)
    {
        attachmentButton.Enabled = hasAttachment;
        attachmentButton.Text = downloaded ? "\u2713" : "@";
    }

    public void ApplyTheme(ThemeMode mode)
    {
        theme = mode;
        bool dark = mode == ThemeMode.Dark;
        BackColor = dark ? Color.FromArgb(24, 29, 52) : Color.White;
        ForeColor = dark ? Color.FromArgb(248, 250, 252) : Color.FromArgb(31, 32, 66);
        watchedTrack.BackColor = dark ? Color.FromArgb(49, 52, 77) : Color.FromArgb(230, 233, 240);
        durationLabel.ForeColor = Color.FromArgb(120, 126, 150);
    }

    private static Button MakeButton(string text, int width)
    {
        var button = new Button { Text = text, Dock = DockStyle.Right, Width = width, FlatStyle = FlatStyle.Flat };
        button.FlatAppearance.BorderSize = 0;
        return button;
    }

    private void ShowWatched()
    {
        watchedFill.Width = (int)(watchedTrack.ClientSize.Width * watched);
    }

    private void EditNote(object sender, EventArgs e)
    {
        using (var dialog = new MessageDialog(note, title, theme))
        {
            if (dialog.ShowDialog(FindForm()?.TopLevelControl as Form ?? FindForm()) == DialogResult.OK)
            {
                SetNote(dialog.GetInputText());
                NoteChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
