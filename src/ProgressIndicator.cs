using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// The study plan's progress banner: a gradient band with the done percentage as a bar and a
/// number. Its picture is the image resource named like the control.
/// </summary>
public sealed class ProgressIndicator : Control
{
    private float percent;
    private Image image;
    private Color gradientStart = Color.White;
    private Color gradientMiddle = Color.White;
    private Color gradientEnd = Color.White;
    private int gradientOffset;
    private int gradientWidth;

    public ProgressIndicator()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
    }

    public void LoadImages(Func<string, Image> loader)
    {
        try
        {
            image = loader(Name);
        }
        catch
        {
            image = null;
        }
        Invalidate();
    }

    /// <summary>Clamped to 0..100.</summary>
    public void SetTargetPercent(float value)
    {
        percent = Math.Max(0f, Math.Min(100f, value));
        Invalidate();
    }

    /// <summary>The band is painted as part of a gradient WIDTH wide that starts OFFSET px to the left.</summary>
    public void SetGradient(Color start, Color middle, Color end, int offset, int width)
    {
        gradientStart = start;
        gradientMiddle = middle;
        gradientEnd = end;
        gradientOffset = offset;
        gradientWidth = width;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (Width <= 0 || Height <= 0)
        {
            return;
        }
        Graphics graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        Rectangle band = new Rectangle(-gradientOffset, 0, Math.Max(Width, gradientWidth), Height);
        using (var brush = new LinearGradientBrush(band, gradientStart, gradientEnd, LinearGradientMode.Horizontal))
        {
            var blend = new ColorBlend(3);
            blend.Colors = new[] { gradientStart, gradientMiddle, gradientEnd };
            blend.Positions = new[] { 0f, 0.5f, 1f };
            brush.InterpolationColors = blend;
            graphics.FillRectangle(brush, ClientRectangle);
        }
        if (image != null)
        {
            int side = Math.Min(Height - 16, image.Height);
            graphics.DrawImage(image, Width - side - 8, 8, side, side);
        }
        Rectangle track = new Rectangle(16, Height - 28, Math.Max(0, Width - 32), 10);
        using (var trackBrush = new SolidBrush(Color.FromArgb(60, ForeColor)))
        using (var fillBrush = new SolidBrush(Color.FromArgb(88, 48, 190)))
        {
            graphics.FillRectangle(trackBrush, track);
            graphics.FillRectangle(fillBrush, new Rectangle(track.X, track.Y, (int)(track.Width * percent / 100f), track.Height));
        }
        using (var font = new Font(Font.FontFamily, 20f, FontStyle.Bold))
        using (var textBrush = new SolidBrush(ForeColor))
        {
            graphics.DrawString(((int)Math.Round(percent)).ToString() + "%", font, textBrush, 16f, 16f);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            image = null;
        }
        base.Dispose(disposing);
    }
}
