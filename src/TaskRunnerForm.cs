using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// The job window: runs one download while showing its progress (bytes, percent, speed) with a
/// cancel button; it closes itself when the job ends well and shows the failure otherwise.
/// </summary>
public sealed class TaskRunnerForm : Form
{
    private readonly Func<IProgress<CachedEntry>, CancellationToken, Task> job;
    private readonly CancellationTokenSource cancel = new CancellationTokenSource();
    private readonly ProgressBar progressBar;
    private readonly Label statusLabel;
    private readonly Button cancelButton;

    private TaskRunnerForm(string title, Func<IProgress<CachedEntry>, CancellationToken, Task> job)
    {
        this.job = job;
        Text = title ?? string.Empty;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(420, 120);
        progressBar = new ProgressBar { Left = 14, Top = 16, Width = 392, Height = 22, Maximum = 100 };
        statusLabel = new Label { Left = 14, Top = 46, Width = 392, Height = 34, AutoEllipsis = true };
        cancelButton = new Button { Text = DialogResult.Cancel.ToString(), Left = 316, Top = 84, Width = 90, Height = 28 };
        cancelButton.Click += OnCancelClick;
        Controls.Add(progressBar);
        Controls.Add(statusLabel);
        Controls.Add(cancelButton);
        Shown += OnShown;
        FormClosing += (sender, e) => cancel.Cancel();
    }

    public bool Succeeded { get; private set; }

    /// <summary>Runs JOB in a modal job window over OWNER; true when it finished.</summary>
    public static bool ShowJob(Form owner, string title, Func<IProgress<CachedEntry>, CancellationToken, Task> job)
    {
        using (var window = new TaskRunnerForm(title, job))
        {
            if (owner != null && owner.Visible)
            {
                window.ShowDialog(owner);
            }
            else
            {
                window.ShowDialog();
            }
            return window.Succeeded;
        }
    }

    private async void OnShown(object sender, EventArgs e)
    {
        var progress = new Progress<CachedEntry>(ShowProgress);
        try
        {
            await job(progress, cancel.Token);
            Succeeded = true;
            if (!IsDisposed)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        }
        catch (Exception ex)
        {
            if (!IsDisposed && !cancel.IsCancellationRequested)
            {
                statusLabel.Text = ex.Message;
                cancelButton.Text = DialogResult.OK.ToString();
            }
        }
    }

    private void ShowProgress(CachedEntry entry)
    {
        if (IsDisposed)
        {
            return;
        }
        progressBar.Value = Math.Max(0, Math.Min(100, entry.GetPercent()));
        string total = entry.GetTotalBytes().HasValue ? " / " + entry.GetTotalBytes().Value : string.Empty;
        string speed = entry.GetSpeedMbps().HasValue ? "  " + entry.GetSpeedMbps().Value.ToString("0.0") + " Mbps" : string.Empty;
        statusLabel.Text = entry.GetReceivedBytes() + total + "  " + entry.GetPercent() + "%" + speed;
    }

    private void OnCancelClick(object sender, EventArgs e)
    {
        cancel.Cancel();
        DialogResult = DialogResult.Cancel;
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            cancel.Dispose();
        }
        base.Dispose(disposing);
    }
}
