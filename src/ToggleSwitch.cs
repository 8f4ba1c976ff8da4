using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>An on/off switch: a rounded track with a knob; a click flips it.</summary>
public sealed class ToggleSwitch : Control
{
    private bool isChecked;
    private Color onColor = Color.FromArgb(97, 130, 246);
    private readonly Color offColor = Color.FromArgb(203, 213, 225);

    public event EventHandler CheckedChanged;

    public ToggleSwitch()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
            | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
    }

    public bool Checked
    {
        get => isChecked;
        set
        {
            if (isChecked == value)
            {
                return;
            }
            isChecked = value;
            Invalidate();
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void SetOnColor(Color color)
    {
        onColor = color;
        Invalidate();
    }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        Checked = !Checked;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Space)
        {
            Checked = !Checked;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        int height = Height - 1;
        using GraphicsPath track = new GraphicsPath();
        track.AddArc(0, 0, height, height, 90f, 180f);
        track.AddArc(Width - 1 - height, 0, height, height, 270f, 180f);
        track.CloseFigure();
        using SolidBrush trackBrush = new SolidBrush(isChecked ? onColor : offColor);
        e.Graphics.FillPath(trackBrush, track);
        int knob = height - 6;
        int x = isChecked ? Width - 1 - knob - 3 : 3;
        using SolidBrush knobBrush = new SolidBrush(Color.White);
        e.Graphics.FillEllipse(knobBrush, x, 3, knob, knob);
    }
}
