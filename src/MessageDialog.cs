using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>A note editor: a multi-line box with the given text, OK and Cancel.</summary>
public sealed class MessageDialog : Form
{
    private readonly TextBox inputBox;

    public MessageDialog(string text, string title, ThemeMode theme)
    {
        bool dark = theme == ThemeMode.Dark;
        Text = title ?? string.Empty;
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(420, 240);
        BackColor = dark ? Color.FromArgb(18, 23, 43) : Color.White;
        ForeColor = dark ? Color.FromArgb(248, 250, 252) : Color.FromArgb(31, 32, 66);

        inputBox = new TextBox
        {
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            Text = text ?? string.Empty,
            Location = new Point(12, 12),
            Size = new Size(396, 176),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
            BackColor = BackColor,
            ForeColor = ForeColor
        };
        var okButton = new Button
        {
            Text = DialogResult.OK.ToString(),
            DialogResult = DialogResult.OK,
            Location = new Point(252, 200),
            Size = new Size(75, 28),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right
        };
        var cancelButton = new Button
        {
            Text = DialogResult.Cancel.ToString(),
            DialogResult = DialogResult.Cancel,
            Location = new Point(333, 200),
            Size = new Size(75, 28),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right
        };
        Controls.Add(inputBox);
        Controls.Add(okButton);
        Controls.Add(cancelButton);
        AcceptButton = okButton;
        CancelButton = cancelButton;
    }

    public string GetInputText()
    {
        return inputBox.Text;
    }
}
