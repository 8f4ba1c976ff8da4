/*
 * Holds pieces of a Windows Forms player: a rounded, hover-shaded button that drops down a menu of
 * speeds and tells subscribers of the chosen speed, a dark menu renderer, a helper that shows and
 * later clears a playback error, and a trace record. KeyboardHook installs a system-wide low-level
 * keyboard hook. The hook swallows PrintScreen, Win+Shift+S and, while enabled, Ctrl+Shift+S, and
 * raises a flag when it does. MemoryScanner runs a background loop every few seconds that looks
 * for listed modules and for private executable memory near the main module, and passes each
 * finding to Report. The rest are small interfaces, an enum and data types.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

public sealed partial class MainForm : Form
{
    private sealed partial class RoundedMenuButton : Button
    {
        /// <summary>
        /// Removes a handler without a lock. It computes the list without the handler and swaps it
        /// in with CompareExchange only if the field still holds the list it read; if another
        /// thread changed the field meanwhile, the loop retries with the newer list. Removing a
        /// handler that is not subscribed leaves the list as it was.
        /// </summary>
        public void RemoveSpeedChangedHandler(Action<double> handler)
        {
            var current = this.speedChangedHandlers;
            Action<double> previous;
            do
            {
                previous = current;
                var updated = (Action<double>)Delegate.Remove(previous, handler);
                current = Interlocked.CompareExchange(ref this.speedChangedHandlers, updated, previous);
            } while (!ReferenceEquals(current, previous));
        }

        /// <summary>
        /// Clips the control to the same 8-pixel rounded outline that OnPaint fills, so pixels
        /// outside the corners are not part of the button; OnSizeChanged calls it so the clip
        /// follows each resize.
        /// </summary>
        private void UpdateRegion()
        {
            var bounds = base.ClientRectangle;
            using (var path = CreateRoundedPath(bounds, 8))
            {
                Region = new Region(path);
            }
        }

        /// <summary>
        /// Returning false hides the dotted focus rectangle, which would otherwise be drawn over
        /// the custom painting.
        /// </summary>
        protected override bool ShowFocusCues
        {
            get { return false; }
        }

        /// <summary>
        /// Left empty so the default background fill does not run; OnPaint covers the rounded shape
        /// itself and the Region hides the corners.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        /// <summary>
        /// Paints a vertical gradient (angle 90, top color to bottom color), a one-pixel border and
        /// centered Text, all along the rounded path; the hover flag picks lighter shades, e.g. a
        /// top of 90,90,90 instead of 60,60,60.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            var graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
           
            var bounds = base.ClientRectangle;
            var path = CreateRoundedPath(bounds, 8);
            
            
            var topColor = isHovered
                ? Color.FromArgb(90, 90, 90)
                : Color.FromArgb(60, 60, 60);
            var bottomColor = isHovered
                ? Color.FromArgb(70, 70, 70)
                : Color.FromArgb(40, 40, 40);
            var borderColor = isHovered
                ? Color.FromArgb(55, 55, 55)
                : Color.FromArgb(30, 30, 30);                        
            // The path is created before the try and disposed in finally, so it is freed even if a
            // brush or a draw call throws.
            try
            {
                using (var gradientBrush = new LinearGradientBrush(bounds, topColor, bottomColor, 90f))
                {
                    using (var borderPen = new Pen(borderColor))
                    {
                        using (var textBrush = new SolidBrush(ForeColor))
                        {
                            graphics.FillPath(gradientBrush, path);
                            graphics.DrawPath(borderPen, path);
                            using var format = new StringFormat
                            {
                                Alignment = StringAlignment.Center,
                                LineAlignment = StringAlignment.Center
                            };
                            graphics.DrawString(Text, Font, textBrush, bounds, format);
                        }
                    }
                }
            }
            finally
            {
                if (path != null)
                {
                    path.Dispose();
                }
            }
        }
        /// <summary>
        /// Builds the outline from four quarter-circle arcs, each in a square of side 2×radius, and
        /// the path adds straight lines between consecutive arcs. With radius 8 and a 100×30 rect
        /// at 0,0, the squares sit at (0,0), (84,0), (84,14) and (0,14), going clockwise from the
        /// top-left.
        /// </summary>
        private GraphicsPath CreateRoundedPath(Rectangle rect, int radius)
        {
            var diameter = radius * 2;
            var path = new GraphicsPath();
            path.AddArc(rect.X, rect.Y, diameter, diameter, 180f, 90f);
            path.AddArc(rect.Right - diameter, rect.Y, diameter, diameter, 270f, 90f);
            path.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0f, 90f);
            path.AddArc(rect.X, rect.Bottom - diameter, diameter, diameter, 90f, 90f);
            path.CloseFigure();
            return path;
        }
        private void OnSizeChanged(object sender, EventArgs e)
        {
            this.UpdateRegion();
        }
        /// <summary>
        /// Sets the hover flag and invalidates so OnPaint redraws with the lighter colors.
        /// </summary>
        private void OnHoverStarted(object sender, EventArgs e)
        {
            this.isHovered = true;
            base.Invalidate();
        }
        /// <summary>
        /// Opens the speed menu with its top-left corner at the button's bottom-left, just under
        /// the button.
        /// </summary>
        private void ShowDropdownMenu(object sender, EventArgs e)
        {
            this.contextMenu.Show(this, new Point(0, base.Height));
        }

        /// <summary>
        /// Bound to one menu item: on click it makes that item the only checked one, applies the
        /// speed in its Tag, updates the caption and notifies subscribers.
        /// </summary>
        internal sealed class MenuItemClickHandler
        {
            public ToolStripMenuItem menuItem;
            public MainForm.RoundedMenuButton owner;

            internal void OnMenuItemSelected(object sender, EventArgs e)
            {
                // Every entry in the menu must be a ToolStripMenuItem, since the foreach casts
                // each one; unchecking all first leaves exactly the clicked item checked.
                foreach (ToolStripMenuItem item in owner.contextMenu.Items)
                {
                    item.Checked = false;
                }

                menuItem.Checked = true;
                // Tag must hold a boxed double; the unboxing cast throws InvalidCastException for
                // any other type, even a boxed int or float.
                owner.SetSpeed((double)menuItem.Tag);
                // The caption is built from GetSpeed rather than from the Tag. It is formatted
                // with a format string and followed by a suffix, both taken from StringTable.
                owner.Text =
                    owner.GetSpeed().ToString(StringTable.czn(-1881674283)) + StringTable.czn(-1881714848)
                    ;
                // Handlers run after the caption is updated and receive the value read back from
                // GetSpeed; the null check skips the call when no one subscribed.
                owner.speedChangedHandlers?.Invoke(owner.GetSpeed());
            }
        }
    }

    /// <summary>
    /// Carries the form and message so Run can show the error later; ClearError has the
    /// EventHandler signature, so it can be attached to an event such as a timer's Tick.
    /// </summary>
    private sealed class ErrorClosure
    {
        public MainForm form;
        public string message;

        internal void Run()
        {
            this.form.ShowPlaybackError(this.message);
        }

        /// <summary>
        /// Resets the error, pause and capture-alert flags, hides the overlay message and stops the
        /// reset timer. The two UI steps are wrapped separately, so a failure in hiding the overlay
        /// still lets the timer stop.
        /// </summary>
        internal void ClearError(object sender, EventArgs e)
        {
            this.form.isErrorShown = false;
            this.form.isPausedForError = false;
            this.form.isCaptureAlerted = false;
            try
            {
                this.form.overlayPanel?.ShowMessage(false, null);
            }
            catch
            {
            }

            try
            {
                this.form.errorResetTimer?.Stop();
            }
            catch
            {
            }
        }
    }

    private sealed class DarkToolStripRenderer : ToolStripProfessionalRenderer
    {
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            var brush = new SolidBrush(Color.FromArgb(40, 40, 40));
            try
            {
                e.Graphics.FillRectangle(brush, e.AffectedBounds);
            }
            finally
            {
                brush.Dispose();
            }
        }

        /// <summary>
        /// A selected item gets a lighter fill plus a one-pixel dark border; other items get the
        /// base dark fill. The border uses width-1 and height-1 because DrawRectangle draws one
        /// pixel past the given size.
        /// </summary>
        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            var graphics = e.Graphics;
            
            var bounds = new Rectangle(Point.Empty, e.Item.Size);
            if (e.Item.Selected)
            {
                var selectedBrush = new SolidBrush(Color.FromArgb(65, 65, 65));
                try
                {
                    graphics.FillRectangle(selectedBrush, bounds);
                }
                finally
                {
                    selectedBrush.Dispose();
                }

                var borderPen = new Pen(Color.FromArgb(30, 30, 30));
                try
                {
                    graphics.DrawRectangle(borderPen, 0, 0, bounds.Width - 1, bounds.Height - 1);
                    // Returning here skips the unselected fill below; the finally still disposes
                    // the pen.
                    return;
                }
                finally
                {
                    borderPen.Dispose();
                }
            }

            var backgroundBrush = new SolidBrush(Color.FromArgb(40, 40, 40));
            try
            {
                graphics.FillRectangle(backgroundBrush, bounds);
            }
            finally
            {
                backgroundBrush.Dispose();
            }
        }

        /// <summary>
        /// Draws a one-pixel line across the item's vertical middle, inset 4 pixels on each side;
        /// for a separator 100 wide and 7 high it runs from x 4 to 96 at y 3.
        /// </summary>
        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            var line = new Rectangle(
                4,
                e.Item.Height / 2,
                e.Item.Width - 8,
                1
            );
            var pen = new Pen(Color.FromArgb(60, 60, 60));
            try
            {
                e.Graphics.DrawLine(pen, line.Left, line.Top, line.Right, line.Top);
            }
            finally
            {
                pen.Dispose();
            }
        }

        /// <summary>
        /// Left empty so no image or check column strip is drawn at the left of the menu.
        /// </summary>
        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
        {
        }
    }

    internal sealed class PlaybackTrace
    {
        public int Index;
        public long StartTimestamp;
        public string Kind;
        public string FileName;
        public int Ended;
    }
}
/// <summary>
/// Once installed, the hook sees key events from every program in the session. The flag, once set
/// by a swallowed key, stays set until SetFlagged(false) is called.
/// </summary>
public sealed class KeyboardHook
{
    private bool isInstalled;

    /// <summary>
    /// Enabled by default; it gates only the Ctrl+Shift+S check, not PrintScreen or Win+Shift+S.
    /// </summary>
    private bool isEnabled = true;

    private bool isFlagged;

    private IntPtr hookHandle = IntPtr.Zero;

    /// <summary>
    /// Keeps the delegate passed to SetWindowsHookEx reachable; native code holds only a function
    /// pointer, so without this field the garbage collector could reclaim the delegate while the
    /// hook is installed.
    /// </summary>
    private HookProc hookProc;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook,
        HookProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode,
        IntPtr wParam, IntPtr lParam);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GetModuleHandle(string lpModuleName);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    public KeyboardHook()
    {
    }

    public bool IsInstalled()
    {
        return this.isInstalled;
    }

    private void SetInstalled(bool value)
    {
        this.isInstalled = value;
    }

    public bool IsEnabled()
    {
        return this.isEnabled;
    }

    public void SetEnabled(bool value)
    {
        this.isEnabled = value;
    }

    public bool IsFlagged()
    {
        return this.isFlagged;
    }

    public void SetFlagged(bool value)
    {
        this.isFlagged = value;
    }

    /// <summary>
    /// Does nothing if already installed. Hook id 13 with thread id 0 and the main module's handle
    /// makes the hook global. The installed flag is set only when SetWindowsHookEx returns a
    /// non-zero handle, so a failed attempt can be retried.
    /// </summary>
    public void Install()
    {
        if (this.IsInstalled())
        {
            return;
        }

        this.hookProc = this.HookCallback;
        using (var process = Process.GetCurrentProcess())
        {
            var module = process.MainModule;
            try
            {
                this.hookHandle = SetWindowsHookEx(13, this.hookProc,
                    GetModuleHandle(module.ModuleName), 0u);
            }
            finally
            {
                if (module != null)
                {
                    module.Dispose();
                }
            }
        }

        this.SetInstalled(this.hookHandle != IntPtr.Zero);
    }

    /// <summary>
    /// Does nothing when not installed; afterwards the handle is zeroed and the flag cleared even
    /// if unhooking threw.
    /// </summary>
    public void Uninstall()
    {
        if (!this.IsInstalled())
        {
            return;
        }

        try
        {
            UnhookWindowsHookEx(this.hookHandle);
        }
        catch
        {
        }

        this.hookHandle = IntPtr.Zero;
        this.SetInstalled(false);
    }

    /// <summary>
    /// GetAsyncKeyState sets the high bit (0x8000) while the key is down at the moment of the call.
    /// </summary>
    private static bool IsKeyDown(int virtualKey)
    {
        return 0 != (GetAsyncKeyState(virtualKey) & 0x8000);
    }

    /// <summary>
    /// Events with nCode below zero are passed on unchanged, and so are messages other than
    /// key-down and system-key-down (256 and 260). Returning 1 instead of calling CallNextHookEx
    /// drops the key press, so no other program receives it.
    /// </summary>
    private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        try
        {
            if (nCode >= 0 && (wParam == (IntPtr)256 || wParam == (IntPtr)260))
            {
                var hookStruct = Marshal.PtrToStructure<KeyboardHookStruct>(lParam);
                var keyCode = hookStruct.VirtualKeyCode;
                // Modifier state is read live rather than from the hook data, so either Windows
                // key (91 left, 92 right) counts.
                var winDown = IsKeyDown(91) ||
                          IsKeyDown(92);
                var shiftDown = IsKeyDown(16);
                var ctrlDown = IsKeyDown(17);
                // PrintScreen (44) is dropped whatever the modifiers and whether or not the hook
                // is enabled.
                if (keyCode == 44)
                {
                    this.SetFlagged(true);
                    return (IntPtr)1;
                }

                var winShift = winDown && shiftDown;
                var ctrlShift = ctrlDown && shiftDown;
                // Key code 83 is 'S'. Win+Shift+S is dropped regardless of IsEnabled, while
                // Ctrl+Shift+S below is dropped only when enabled.
                if (winShift && keyCode == 83)
                {
                    this.SetFlagged(true);
                    return (IntPtr)1;
                }

                if (this.IsEnabled() && ctrlShift && keyCode == 83)
                {
                    this.SetFlagged(true);
                    return (IntPtr)1;
                }
            }
        }
        catch
        {
        }

        // An exception in the checks also ends up here, so the key is passed on rather than
        // swallowed.
        return CallNextHookEx(this.hookHandle, nCode, wParam, lParam);
    }

    private delegate IntPtr HookProc(int nCode, IntPtr wParam,
        IntPtr lParam);

    /// <summary>
    /// Matches the native low-level keyboard record field by field, in order, so PtrToStructure can
    /// read it from lParam.
    /// </summary>
    private struct KeyboardHookStruct
    {
        public int VirtualKeyCode;

        public int ScanCode;

        public int Flags;

        public int Time;

        public IntPtr ExtraInfo;
    }
}
internal sealed class MemoryScanner
{
    private static CancellationTokenSource cancellationSource;

    private static bool isRunning;

    [DllImport("kernel32.dll")]
    private static extern int VirtualQuery(IntPtr lpAddress, out MemoryBasicInfo lpBuffer,
        uint dwLength); 

    /// <summary>
    /// Compared case-insensitively; ScanModules tests both the full module name and the name
    /// without extension, so an entry matches with or without its extension.
    /// </summary>
    private static readonly HashSet<string> blockedModules = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
                StringTable.czn(-1881673020), StringTable.czn(-1881673162), StringTable.czn(-1881673177),
                StringTable.czn(-1881673206), StringTable.czn(-1881673094), StringTable.czn(-1881673111),
                StringTable.czn(-1881673128), StringTable.czn(-1881673144), StringTable.czn(-1881672772),
                StringTable.czn(-1881672790), StringTable.czn(-1881672807), StringTable.czn(-1881672811),
                StringTable.czn(-1881672825), StringTable.czn(-1881672715)
    };

    /// <summary>
    /// Guarded by isRunning, so a second Start while running does nothing. The loop scans, swallows
    /// any scan exception and waits a random 4000 to 6999 ms, since Next excludes the upper bound.
    /// Cancelling the token makes the Delay throw, which ends the task.
    /// </summary>
    public static void Start()
    {
        if (MemoryScanner.isRunning)
        {
            return;
        }

        MemoryScanner.isRunning = true;
        MemoryScanner.cancellationSource = new CancellationTokenSource();
        // Each loop keeps its own token, so a Stop cancels it even after a later Start has
        // replaced the static source.
        CancellationToken token = MemoryScanner.cancellationSource.Token;
        Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    MemoryScanner.ScanModules();
                    MemoryScanner.ScanMemoryRegions();
                }
                catch
                {
                }

                await Task.Delay(new Random().Next(4000, 7000),
                    token);
            }
        }, token);
    }

    /// <summary>
    /// Cancels the current loop and clears the flag so a later Start can launch a new one.
    /// </summary>
    public static void Stop()
    {
        MemoryScanner.cancellationSource?.Cancel();
        MemoryScanner.isRunning = false;
    }

    /// <summary>
    /// Reports one message per loaded module whose name is in blockedModules, prefixed with a
    /// StringTable text.
    /// </summary>
    private static void ScanModules()
    {
        foreach (ProcessModule module in Process.GetCurrentProcess().Modules)
        {
            if (!blockedModules.Contains(module.ModuleName) && !blockedModules.Contains(Path.GetFileNameWithoutExtension(module.ModuleName)))
            {
                continue;
            }

            var message = StringTable.czn(-1881672731) + module.ModuleName;
            MemoryScanner.Report(message);
        }
    }

    /// <summary>
    /// Walks the address space region by region from the main module's base, stepping by each
    /// RegionSize. It stops when VirtualQuery returns 0 or the walk passes 40 MiB (41943040 bytes)
    /// beyond the base.
    /// </summary>
    private static void ScanMemoryRegions()
    {
        var baseAddress = Process.GetCurrentProcess().MainModule.BaseAddress;
        var address = baseAddress;
        while (MemoryScanner.VirtualQuery(address, out var info,
                   (uint)Marshal.SizeOf(typeof(MemoryBasicInfo))) != 0)
        {
            if ((long)address - (long)baseAddress > 41943040L)
            {
                break;
            }

            // Matches private memory (131072) whose protection is exactly execute-read,
            // execute-read-write or execute-write-copy (32, 64, 128) and whose start lies in the
            // first 128 KiB after the base. For example, such a region at base+0x10000 is reported
            // and one at base+0x30000 is not. Protections with extra modifier bits do not match.
            if ((info.Protect == 32 || info.Protect == 64 ||
                 info.Protect == 128) && info.RegionType == 131072 &&
                (long)address >= (long)baseAddress && (long)address < (long)baseAddress + 131072L)
            {
                MemoryScanner.Report(StringTable.czn(-1881672755));
            }

            address = (IntPtr)((long)address + (long)info.RegionSize);
        }
    }

    /// <summary>
    /// Wraps the message as the single argument of a call on the object from
    /// EmbeddedAssets.GetEngine, together with the asset from OpenAsset and a fixed string.
    /// </summary>
    private static void Report(string message)
    {
        var args = new object[1];
        args[0] = message;
        EmbeddedAssets.GetEngine().fzj(EmbeddedAssets.OpenAsset(),
                "8s#7\"Q'@Wm", args);
    }

    /// <summary>
    /// Same field order as the native memory-information record that VirtualQuery fills; its
    /// managed size is passed as the buffer length.
    /// </summary>
    public struct MemoryBasicInfo
    {
        public IntPtr BaseAddress;

        public IntPtr AllocationBase;

        public uint AllocationProtect;

        public IntPtr RegionSize;

        public uint State;

        public uint Protect;

        public uint RegionType;
    }
}

internal interface IRefreshable
{
    void Refresh();
}

internal interface ICursorSource
{
    ICursor GetCursor();
}

internal interface ICursor
{
    bool HasNext();

    object GetCurrentValue();

    void Reset();
}

/// <summary>
/// This GetCurrentValue hides the object-returning one from ICursor with a typed result; Refresh
/// comes from IRefreshable.
/// </summary>
internal interface IValueCursor<T> : ICursor, IRefreshable
{
    [SpecialName]
    T GetCurrentValue();
}
internal interface IValueSequence<T> : ICursorSource
{
    IValueCursor<T> GetEnumerator();
}
public enum ConnectionStatus
{
    None,
    NoInternet,
    DnsFailure,
    FirewallOrAntivirusBlocked,
    ProxyEnabled,
    SslOrCertificateProblem,
    Timeout,
    ServerUnavailable,
    Unknown
}

/// <summary>
/// Min and Max are stored as given; nothing here checks that Min is not above Max.
/// </summary>
internal struct RangeBounds
{
    public int Min;

    public int Max;
}

internal interface IChunkSource
{
    int GetCount();

    byte[] GetBytes();

    long GetPosition();
}

internal sealed class CacheEntry
{
    public byte[] Data;

    public int Offset;

    public int Length;

    public DateTime Timestamp;
}

internal interface ICryptoTransformer
{
    int GetBlockSize();

    int GetKeySize();

    int Transform(byte[] input, int inputOffset, int inputCount, byte[] output, int outputOffset,
        RandomNumberGenerator random);
}

/// <summary>
/// ReadByte returns its value through out and WriteByte takes it by ref; as an IDisposable, each
/// stream, including one made by Clone, must be disposed by its holder.
/// </summary>
internal interface IByteStream : IDisposable
{
    int GetLength();

    void ReadByte(int index, out byte value);

    void WriteByte(int index, ref byte value);

    void Flush();

    IByteStream Clone();
}

/// <summary>
/// Holds OperationRecord items, retrievable by index or by name.
/// </summary>
public interface IRepository
{
    void Add(OperationRecord record);

    OperationRecord GetItem(int index);

    OperationRecord FindByName(string name);
}

internal abstract class ByteSource
{
    public abstract byte NextByte();
}
/// <summary>
/// Three severity levels, each taking only a message string.
/// </summary>
public interface ILogger
{
    void LogInfo(string message);

    void LogWarning(string message);

    void LogError(string message);
}
