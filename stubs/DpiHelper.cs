// net48 shim: Mono's Windows Forms has no Control.DeviceDpi; this reads it where it exists and
// falls back to the screen's DPI under Mono.
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

internal static class DpiHelper
{
    public static int GetDeviceDpi(Control control)
    {
        try
        {
            return ReadDeviceDpi(control);
        }
        catch (MissingMethodException)
        {
            using Graphics graphics = control.CreateGraphics();
            return (int)graphics.DpiX;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int ReadDeviceDpi(Control control) => control.DeviceDpi;
}
