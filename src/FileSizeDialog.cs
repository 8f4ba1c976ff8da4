/*
 * Builds a fixed-size dialog that reports a byte count and a file count as text and returns the
 * user's choice through the buttons' DialogResult values. The constructor places three labels and
 * two buttons at absolute coordinates and picks one of two message templates depending on whether
 * the size is positive. It then clips the buttons to rounded rectangles through gdi32 and finishes
 * by applying the current theme. ApplyTheme only changes colors, so it can be called again later
 * on the same controls.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal sealed class FileSizeDialog : Form
{
    private readonly Label titleLabel;
    private readonly Label sizeLabel;
    private readonly Label hintLabel;
    private readonly Button okButton;
    private readonly Button cancelButton;

    public FileSizeDialog(long sizeBytes, int fileCount)
    {
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        // Every position below is fixed against this 500 by 250 client area: labels use a 20-pixel
        // margin and a 460 width, and the button row is computed from this height.
        ClientSize = new Size(500, 250);
        BackColor = Color.FromArgb(245, 248, 255);
        RightToLeft = RightToLeft.No;
        RightToLeftLayout = true;
        Text = StringTable.czn(-1881730092);
        Font = new Font(StringTable.czn(-1881688559), 10f, FontStyle.Regular, GraphicsUnit.Point);

        titleLabel = new Label
        {
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleRight,
            Location = new Point(20, 20),
            Size = new Size(460, 26),
            Text = StringTable.czn(-1881730263)
        };

        // FormatSize is called even for zero or negative sizes, but the result is only shown when
        // sizeBytes is positive, because the else branch below does not use it.
        string sizeText = FormatSize(sizeBytes);
        // A count of zero or less is replaced by a fallback string instead of printing 0 or a
        // negative number.
        string countText = fileCount > 0 ? fileCount.ToString() : StringTable.czn(-1881730184);

        sizeLabel = new Label
        {
            AutoSize = false,
            TextAlign = ContentAlignment.TopRight,
            Location = new Point(20, 52),
            Size = new Size(460, 52),
            RightToLeft = RightToLeft.No
        };

        // A positive size shows both the formatted size and the count; zero or a negative size
        // shows only the count.
        if (sizeBytes > 0L)
        {
            sizeLabel.Text = $"{StringTable.czn(-1881730189)}{sizeText}{StringTable.czn(-1881730218)}{StringTable.czn(-1881727849)}{countText}{StringTable.czn(-1881727786)}";
        }
        else
        {
            sizeLabel.Text = StringTable.czn(-1881727943) + countText + StringTable.czn(-1881727582);
        }

        hintLabel = new Label
        {
            AutoSize = false,
            TextAlign = ContentAlignment.TopRight,
            Location = new Point(20, 104),
            Size = new Size(460, 70),
            RightToLeft = RightToLeft.No,
            ForeColor = Color.FromArgb(80, 80, 80),
            Text = StringTable.czn(-1881727593)
        };

        okButton = new Button
        {
            Text = StringTable.czn(-1881684190),
            DialogResult = DialogResult.OK,
            Width = 110,
            Height = 32,
            FlatStyle = FlatStyle.Flat
        };
        okButton.FlatAppearance.BorderSize = 0;
        okButton.BackColor = Color.FromArgb(88, 48, 190);
        okButton.ForeColor = Color.White;

        cancelButton = new Button
        {
            Text = StringTable.czn(-1881735167),
            DialogResult = DialogResult.Cancel,
            Width = 90,
            Height = 32,
            FlatStyle = FlatStyle.Flat
        };
        cancelButton.FlatAppearance.BorderSize = 0;
        cancelButton.BackColor = Color.White;
        cancelButton.ForeColor = Color.FromArgb(88, 48, 190);

        // With a height of 250 the buttons sit at y = 198. Cancel spans x 20 to 110, and OK starts
        // 10 pixels after it at x 120.
        int buttonTop = ClientSize.Height - 52;
        cancelButton.Location = new Point(20, buttonTop);
        okButton.Location = new Point(cancelButton.Right + 10, buttonTop);

        // Enter and Escape are routed to these buttons, and their DialogResult values close the
        // dialog with OK or Cancel.
        AcceptButton = okButton;
        CancelButton = cancelButton;

        Controls.Add(titleLabel);
        Controls.Add(sizeLabel);
        Controls.Add(hintLabel);
        Controls.Add(okButton);
        Controls.Add(cancelButton);

        // Round corners are clipped with a GDI region sized from the final button width and
        // height, so these lines must follow any size change.
        // Where gdi32 is missing (Mono on Linux) the call fails and the buttons stay square.
        try
        {
            IntPtr okRegion = NativeMethods.CreateRoundRectRgn(0, 0, okButton.Width, okButton.Height, 12, 12);
            IntPtr cancelRegion = NativeMethods.CreateRoundRectRgn(0, 0, cancelButton.Width, cancelButton.Height, 12, 12);
            okButton.Region = Region.FromHrgn(okRegion);
            cancelButton.Region = Region.FromHrgn(cancelRegion);
            // Region.FromHrgn copies the native regions, so these are deleted.
            NativeMethods.DeleteObject(okRegion);
            NativeMethods.DeleteObject(cancelRegion);
        }
        catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
        {
        }

        // ApplyTheme runs last and overwrites the colors set above, so in the Light theme the hint
        // label ends up (86, 92, 120) rather than the gray from its initializer.
        ApplyTheme(ThemeManager.GetTheme());
    }

    /// <summary>
    /// Only ThemeMode.Light gets the light palette, and every other value falls through to the dark
    /// one. The OK button keeps the same purple and white in both.
    /// </summary>
    public void ApplyTheme(ThemeMode theme)
    {
        if (theme == ThemeMode.Light)
        {
            BackColor = Color.FromArgb(245, 248, 255);
            titleLabel.ForeColor = Color.FromArgb(31, 32, 66);
            sizeLabel.ForeColor = Color.FromArgb(31, 32, 66);
            hintLabel.ForeColor = Color.FromArgb(86, 92, 120);
            okButton.BackColor = Color.FromArgb(88, 48, 190);
            okButton.ForeColor = Color.White;
            cancelButton.BackColor = Color.White;
            cancelButton.ForeColor = Color.FromArgb(88, 48, 190);
            return;
        }

        BackColor = Color.FromArgb(14, 19, 37);
        titleLabel.ForeColor = Color.FromArgb(248, 250, 252);
        sizeLabel.ForeColor = Color.FromArgb(248, 250, 252);
        hintLabel.ForeColor = Color.FromArgb(185, 192, 210);
        okButton.BackColor = Color.FromArgb(88, 48, 190);
        okButton.ForeColor = Color.White;
        cancelButton.BackColor = Color.FromArgb(30, 34, 59);
        cancelButton.ForeColor = Color.FromArgb(226, 232, 240);
    }

    /// <summary>
    /// Sizes of zero or below return a fallback string. Otherwise 524288000 bytes divided by
    /// 1048576 gives 500, which is below 1024 and stays in that unit. 2147483648 bytes gives 2048,
    /// which is divided by 1024 again to 2. Each branch uses its own format string and suffix.
    /// </summary>
    private static string FormatSize(long sizeBytes)
    {
        if (sizeBytes <= 0L)
        {
            return StringTable.czn(-1881727332);
        }

        double megabytes = sizeBytes / 1048576.0;
        if (megabytes < 1024d)
        {
            return megabytes.ToString(StringTable.czn(-1881727359)) + StringTable.czn(-1881727237);
        }

        return (megabytes / 1024d).ToString(StringTable.czn(-1881674283)) + StringTable.czn(-1881727264);
    }

    private static class NativeMethods
    {
        [DllImport("gdi32.dll", EntryPoint = "CreateRoundRectRgn")]
        public static extern IntPtr CreateRoundRectRgn(int leftRect, int topRect, int rightRect, int bottomRect, int widthEllipse, int heightEllipse);

        [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
        public static extern bool DeleteObject(IntPtr handle);
    }
}
