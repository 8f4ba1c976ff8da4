using System;
using System.Drawing;
using System.Windows.Forms;

public sealed class MainForm4 : Form
{
    private ThemeMode theme;
    private TextBox textBox;

    public MainForm4()
    {
        Text = StringTable.czn(-1881683358);
        base.Size = new Size(520, 260);
        MinimumSize = base.Size;
        base.StartPosition = FormStartPosition.CenterParent;
        base.FormBorderStyle = FormBorderStyle.FixedDialog;
        base.MaximizeBox = false;
        base.MinimizeBox = false;
        base.RightToLeft = RightToLeft.No;
        // Mirroring only takes effect when RightToLeft is Yes, so with RightToLeft.No on the form
        // this setting changes nothing here.
        base.RightToLeftLayout = true;
        base.Font = new Font(StringTable.czn(-1881688559), 9f, FontStyle.Regular, GraphicsUnit.Point);
        // Same colours as the Light branch of ApplyTheme; the constructor applies them before
        // textBox exists, then ApplyTheme runs again.
        BackColor = Color.FromArgb(97, 130, 246);
        textBox = new TextBox
        {
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.FromArgb(245, 246, 252),
            ForeColor = Color.Black,
            RightToLeft = RightToLeft.Yes
        };
        base.Controls.Add(textBox);
        // Must come after textBox is created, because ApplyTheme only colours the box when it is
        // not null.
        ApplyTheme(ThemeManager.GetTheme());
        base.Shown += OnShown;
    }

    public string GetText()
    {
        return textBox.Text;
    }

    public void SetText(string text)
    {
        // Null becomes an empty string, so GetText never returns null.
        textBox.Text = text ?? string.Empty;
    }

    /// <summary>
    /// The Dark branch also sets the border style and Light does not, so switching back to Light
    /// keeps whatever border style was last set.
    /// </summary>
    public void ApplyTheme(ThemeMode mode)
    {
        theme = mode;
        if (mode == ThemeMode.Light)
        {
            BackColor = Color.FromArgb(97, 130, 246);
            if (textBox != null)
            {
                textBox.BackColor = Color.FromArgb(245, 246, 252);
                textBox.ForeColor = Color.Black;
            }
        }
        else
        {
            BackColor = Color.FromArgb(17, 24, 39);
            if (textBox != null)
            {
                textBox.BackColor = Color.FromArgb(31, 41, 55);
                textBox.ForeColor = Color.FromArgb(226, 232, 240);
                textBox.BorderStyle = BorderStyle.FixedSingle;
            }
        }
    }

    private void OnShown(object sender, EventArgs e)
    {
        // Puts the caret after the last character once the form is visible, so typing appends
        // rather than replacing selected text.
        textBox.SelectionStart = textBox.TextLength;
        textBox.SelectionLength = 0;
    }
}
