/*
 * Builds a text input from a borderless TextBox and a Label inside a double-buffered UserControl
 * that paints its own rounded border and fill. The label sits in front of the input and shows the
 * placeholder only while the input is empty and unfocused. The input's TextChanged, Enter and
 * Leave events re-run UpdatePlaceholderState to decide that. Text changes are passed on to
 * handlers added through AddTextChanged, and the color setters push new colors to the children and
 * repaint.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

public sealed class PlaceholderTextBox : UserControl
{
    private readonly TextBox _input;
    private readonly Label _hint;
    private string _placeholder = string.Empty;
    private Color _borderColorInternal = Color.FromArgb(210, 210, 210);
    private Color _hintColorInternal = Color.FromArgb(120, 120, 120);
    private EventHandler _textChangedHandler;

    public PlaceholderTextBox()
    {
        // UserPaint with double buffering lets OnPaint draw the rounded frame without flicker, and
        // ResizeRedraw repaints the whole frame on every size change.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                                         | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw,
            true);

        BackColor = Color.White;
        ForeColor = Color.Black;
        Font = new Font("Segoe UI", 10f);
        Size = new Size(260, 40);
        // Docked children stay inside this padding, which keeps the input and label clear of the
        // rounded corners and the painted border.
        Padding = new Padding(8, 7, 8, 4);

        // The input has no border of its own and takes the control's colors, so only the painted
        // frame is visible around it.
        _input = new TextBox
        {
            BorderStyle = BorderStyle.None,
            RightToLeft = RightToLeft.Yes,
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            BackColor = BackColor,
            ForeColor = ForeColor
        };
        _input.TextChanged += Input_TextChanged;
        _input.Enter += Input_Enter;
        // Passing true lets the hint come back on Leave even though the input still counts as
        // focused at that moment.
        _input.Leave += (_, _) => UpdatePlaceholderState(true);
        Controls.Add(_input);

        // The label fills the same area as the input and is brought to the front, so it covers the
        // input while visible, and a click on it moves focus to the input.
        _hint = new Label
        {
            AutoSize = false,
            Dock = DockStyle.Fill,
            BackColor = BackColor,
            ForeColor = _hintColorInternal,
            RightToLeft = RightToLeft.Yes,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(0, 0, 0, 1),
            Cursor = Cursors.IBeam
        };
        _hint.Click += (_, _) => _input.Focus();
        Controls.Add(_hint);
        _hint.BringToFront();

        UpdatePlaceholderState();
    }

    /// <summary>
    /// Adds a handler with a compare-exchange loop: if another thread changed the field between the
    /// read and the swap, the swap fails and the combine is retried against the new value, so no
    /// handler is lost.
    /// </summary>
    public void AddTextChanged(EventHandler handler)
    {
        while (true)
        {
            EventHandler current = _textChangedHandler;
            EventHandler combined = (EventHandler)Delegate.Combine(current, handler);
            if (Interlocked.CompareExchange(ref _textChangedHandler, combined, current) == current)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Uses the same loop as AddTextChanged; removing a handler that was never added leaves the
    /// list as it was, and removing the last one sets the field to null.
    /// </summary>
    public void RemoveTextChanged(EventHandler handler)
    {
        while (true)
        {
            EventHandler current = _textChangedHandler;
            EventHandler updated = (EventHandler)Delegate.Remove(current, handler);
            if (Interlocked.CompareExchange(ref _textChangedHandler, updated, current) == current)
            {
                return;
            }
        }
    }

    [Browsable(true)]
    public override string Text
    {
        get => _input.Text;
        // A null value is stored as an empty string.
        [param: AllowNull]
        set => _input.Text = value ?? string.Empty;
    }

    public string GetPlaceholder()
    {
        return _placeholder;
    }

    public void SetPlaceholder(string placeholder)
    {
        // Null becomes empty, and the input's own PlaceholderText is cleared so the label alone
        // shows the hint.
        _placeholder = placeholder ?? string.Empty;
        if (_input != null)
        {
            _input.PlaceholderText = string.Empty;
        }
        if (_hint != null)
        {
            _hint.Text = _placeholder;
        }
        UpdatePlaceholderState();
    }

    public Color GetPlaceholderColor()
    {
        return _hintColorInternal;
    }

    public void SetPlaceholderColor(Color color)
    {
        // An unchanged color returns early to skip a needless repaint.
        if (_hintColorInternal == color)
            return;
        _hintColorInternal = color;
        if (_hint != null)
            _hint.ForeColor = _hintColorInternal;
        Invalidate();
    }

    public Color GetBorderColor()
    {
        return _borderColorInternal;
    }

    public void SetBorderColor(Color color)
    {
        if (_borderColorInternal == color)
            return;
        _borderColorInternal = color;
        Invalidate();
    }

    protected override void OnBackColorChanged(EventArgs e)
    {
        base.OnBackColorChanged(e);
        // The constructor sets BackColor and ForeColor before the children exist, which raises
        // these handlers while _input and _hint are still null, hence the checks.
        if (_input != null)
            _input.BackColor = BackColor;
        if (_hint != null)
            _hint.BackColor = BackColor;
        Invalidate();
    }

    protected override void OnForeColorChanged(EventArgs e)
    {
        base.OnForeColorChanged(e);
        if (_input != null)
            _input.ForeColor = ForeColor;
        // The hint keeps its own color, so only the input follows ForeColor.
        Invalidate();
    }

    private void UpdatePlaceholderState(bool leaving = false)
    {
        if (_hint == null || _input == null)
            return;
        // Leave is raised while the input still reports focus.
        _hint.Visible = string.IsNullOrEmpty(_input.Text) && (leaving || !_input.Focused);
        // Bringing it to the front again keeps it above the input whenever it is shown.
        if (_hint.Visible)
            _hint.BringToFront();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

        Rectangle rect = ClientRectangle;
        if (rect.Width <= 0 || rect.Height <= 0)
            return;
        // Shrinking by one pixel keeps the pen stroke on the right and bottom edges inside the
        // client area, for example a 258 by 38 outline in the default 260 by 40 control.
        rect.Inflate(-1, -1);

        const int radius = 10;
        using GraphicsPath path = CreateRoundedPath(rect, radius);
        using SolidBrush fill = new(BackColor);
        e.Graphics.FillPath(fill, path);

        using Pen border = new(_borderColorInternal);
        e.Graphics.DrawPath(border, path);
    }

    /// <summary>
    /// Builds the outline clockwise from the top-left corner: each AddArc adds a quarter circle in
    /// a box of twice the radius, starting at 180, 270, 0 and 90 degrees, GraphicsPath joins the
    /// arcs with straight edges, and CloseFigure closes the left side.
    /// </summary>
    private static GraphicsPath CreateRoundedPath(Rectangle rect, int radius)
    {
        int diameter = radius * 2;
        GraphicsPath path = new();
        path.AddArc(rect.X, rect.Y, diameter, diameter, 180f, 90f);
        path.AddArc(rect.Right - diameter, rect.Y, diameter, diameter, 270f, 90f);
        path.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0f, 90f);
        path.AddArc(rect.X, rect.Bottom - diameter, diameter, diameter, 90f, 90f);
        path.CloseFigure();
        return path;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Invalidate();
    }

    /// <summary>
    /// Updates the hint first, then raises the added handlers with this control as sender and the
    /// input's event args.
    /// </summary>
    private void Input_TextChanged(object? sender, EventArgs e)
    {
        UpdatePlaceholderState();
        _textChangedHandler?.Invoke(this, e);
    }

    private void Input_Enter(object? sender, EventArgs e)
    {
        // The hint hides as soon as the input gains focus.
        UpdatePlaceholderState();
    }
}
