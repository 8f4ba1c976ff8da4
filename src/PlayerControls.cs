using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// Flat button of the player's bars that draws one icon; SetIcon switches the icon (play/pause,
/// volume/muted).
/// </summary>
internal sealed class IconButton : Control
{
    public enum ButtonIcon
    {
        Play,
        Pause,
        Rewind,
        Forward,
        Volume,
        Muted,
        Fullscreen,
        Menu,
        Settings,
        Minimize,
        Close
    }

    private ButtonIcon icon;

    private bool isHovered;

    public IconButton(ButtonIcon icon)
    {
        this.icon = icon;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        SetStyle(ControlStyles.Selectable, false);
        Size = new Size(40, 40);
        Margin = new Padding(2, 0, 2, 0);
        ForeColor = Color.White;
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        MouseEnter += (s, e) => { isHovered = true; Invalidate(); };
        MouseLeave += (s, e) => { isHovered = false; Invalidate(); };
    }

    public ButtonIcon GetIcon()
    {
        return icon;
    }

    public void SetIcon(ButtonIcon value)
    {
        icon = value;
        Invalidate();
    }

    public void SetTransparentBackground(bool value)
    {
        BackColor = value ? Color.Transparent : Color.FromArgb(32, 32, 32);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (isHovered)
        {
            using var hover = new SolidBrush(Color.FromArgb(60, 255, 255, 255));
            g.FillRectangle(hover, ClientRectangle);
        }
        Color color = Enabled ? ForeColor : Color.Gray;
        int s = Math.Max(6, Math.Min(Width, Height) / 2 - 4);
        float cx = Width / 2f;
        float cy = Height / 2f;
        float h = s / 2f;
        using var brush = new SolidBrush(color);
        using var pen = new Pen(color, 2f);
        switch (icon)
        {
            case ButtonIcon.Play:
                g.FillPolygon(brush, new[] { new PointF(cx - h * 0.8f, cy - h), new PointF(cx + h, cy), new PointF(cx - h * 0.8f, cy + h) });
                break;
            case ButtonIcon.Pause:
                g.FillRectangle(brush, cx - h, cy - h, h * 0.7f, s);
                g.FillRectangle(brush, cx + h * 0.3f, cy - h, h * 0.7f, s);
                break;
            case ButtonIcon.Rewind:
                g.FillPolygon(brush, new[] { new PointF(cx, cy - h), new PointF(cx - h, cy), new PointF(cx, cy + h) });
                g.FillPolygon(brush, new[] { new PointF(cx + h, cy - h), new PointF(cx, cy), new PointF(cx + h, cy + h) });
                break;
            case ButtonIcon.Forward:
                g.FillPolygon(brush, new[] { new PointF(cx - h, cy - h), new PointF(cx, cy), new PointF(cx - h, cy + h) });
                g.FillPolygon(brush, new[] { new PointF(cx, cy - h), new PointF(cx + h, cy), new PointF(cx, cy + h) });
                break;
            case ButtonIcon.Volume:
            case ButtonIcon.Muted:
                g.FillPolygon(brush, new[] { new PointF(cx - h, cy - h / 3), new PointF(cx - h / 3, cy - h / 3), new PointF(cx + h / 4, cy - h), new PointF(cx + h / 4, cy + h), new PointF(cx - h / 3, cy + h / 3), new PointF(cx - h, cy + h / 3) });
                if (icon == ButtonIcon.Muted)
                {
                    g.DrawLine(pen, cx + h / 2, cy - h / 2, cx + h, cy + h / 2);
                    g.DrawLine(pen, cx + h, cy - h / 2, cx + h / 2, cy + h / 2);
                }
                else
                {
                    g.DrawArc(pen, cx - h / 2, cy - h / 2, h * 1.3f, h, -50, 100);
                }
                break;
            case ButtonIcon.Fullscreen:
                g.DrawRectangle(pen, cx - h, cy - h * 0.7f, s, h * 1.4f);
                break;
            case ButtonIcon.Menu:
                for (int i = -1; i <= 1; i++)
                {
                    g.DrawLine(pen, cx - h, cy + i * h * 0.6f, cx + h, cy + i * h * 0.6f);
                }
                break;
            case ButtonIcon.Settings:
                g.DrawEllipse(pen, cx - h * 0.6f, cy - h * 0.6f, h * 1.2f, h * 1.2f);
                g.DrawEllipse(pen, cx - h, cy - h, s, s);
                break;
            case ButtonIcon.Minimize:
                g.DrawLine(pen, cx - h, cy + h / 2, cx + h, cy + h / 2);
                break;
            case ButtonIcon.Close:
                g.DrawLine(pen, cx - h, cy - h, cx + h, cy + h);
                g.DrawLine(pen, cx + h, cy - h, cx - h, cy + h);
                break;
        }
    }
}

/// <summary>
/// Seek slider that never takes the focus, so Space and the arrow keys stay with the player.
/// </summary>
internal sealed class FocuslessTrackBar : TrackBar
{
    public FocuslessTrackBar()
    {
        SetStyle(ControlStyles.Selectable, false);
    }

    protected override bool ShowFocusCues => false;
}

/// <summary>
/// Error layer over the video: ShowMessage(true, text) shows the text, ShowMessage(false, ...)
/// hides the layer.
/// </summary>
internal sealed class OverlayPanel : Panel
{
    private readonly Label messageLabel;

    public OverlayPanel()
    {
        BackColor = Color.FromArgb(16, 16, 16);
        messageLabel = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            Font = new Font(FontFamily.GenericSansSerif, 12f)
        };
        Controls.Add(messageLabel);
    }

    public void ShowMessage(bool visible, string text)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => ShowMessage(visible, text)));
            return;
        }
        messageLabel.Text = visible ? text ?? string.Empty : string.Empty;
        Visible = visible;
        if (visible)
        {
            BringToFront();
        }
    }
}

/// <summary>
/// The watermark shown over the video: a small box with the marquee text, moved around by the
/// player.
/// </summary>
internal sealed class ContentPanelHost : Label
{
    public ContentPanelHost()
    {
        AutoSize = true;
        ForeColor = Color.FromArgb(200, 200, 200);
        BackColor = Color.FromArgb(24, 24, 24);
        Font = new Font(FontFamily.GenericSansSerif, 9f);
        Padding = new Padding(4, 2, 4, 2);
        Enabled = false;
    }
}

/// <summary>
/// DWMWINDOWATTRIBUTE values set on the player window.
/// </summary>
internal enum DwmWindowAttribute
{
    ForceIconicRepresentation = 7,
    HasIconicBitmap = 10,
    DisallowPeek = 11,
    ExcludedFromPeek = 12
}
