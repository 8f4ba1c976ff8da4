using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Takes a licence key and activates it on the licence server (AppConfig.primaryText) through
/// CloudRecordSubmitter. It closes with OK only when a licence was stored; otherwise it shows the
/// server's answer and stays open.
/// </summary>
internal sealed class PromptDialog : Form
{
    private readonly TextBox keyBox;
    private readonly Button okButton;
    private readonly Button cancelButton;
    private readonly Label messageLabel;

    public PromptDialog()
    {
        Text = Application.ProductName;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(440, 150);
        keyBox = new TextBox { Location = new Point(20, 20), Width = 400 };
        messageLabel = new Label { Location = new Point(20, 55), Size = new Size(400, 40), ForeColor = Color.Firebrick };
        okButton = new Button { Text = "\u2713", Location = new Point(240, 105), Size = new Size(85, 30) };
        cancelButton = new Button { Text = "\u2715", Location = new Point(335, 105), Size = new Size(85, 30), DialogResult = DialogResult.Cancel };
        okButton.Click += OnOkClick;
        Controls.Add(keyBox);
        Controls.Add(messageLabel);
        Controls.Add(okButton);
        Controls.Add(cancelButton);
        AcceptButton = okButton;
        CancelButton = cancelButton;
    }

    private async void OnOkClick(object sender, EventArgs e)
    {
        okButton.Enabled = false;
        messageLabel.Text = string.Empty;
        try
        {
            if (await ActivateAsync(keyBox.Text.Trim()))
            {
                DialogResult = DialogResult.OK;
            }
        }
        finally
        {
            okButton.Enabled = true;
        }
    }

    /// <summary>Activates the key; true when a licence was stored, else the answer is shown.</summary>
    private async Task<bool> ActivateAsync(string key)
    {
        try
        {
            CloudRecordSubmitter submitter = new CloudRecordSubmitter(new CourseStoreRepository(), new LoggerSink(nameof(CloudRecordSubmitter)));
            OperationResult result = await submitter.SubmitAsync(AppConfig.primaryText, key, Environment.MachineName);
            if (result.IsSuccess)
            {
                return true;
            }
            messageLabel.Text = result.Message;
        }
        catch (Exception ex)
        {
            // An empty key is rejected by SubmitAsync before any request.
            messageLabel.Text = ex.Message;
        }
        return false;
    }
}
