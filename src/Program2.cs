using System.Windows.Forms;

/// <summary>The program's start.</summary>
internal static class Program2
{
    [STAThread]
    private static void Main()
    {
        string? server = Environment.GetEnvironmentVariable("PRIRIREL_SERVER");
        if (!string.IsNullOrEmpty(server))
        {
            AppConfig.primaryText = server!;
        }

        ThemeManager.LoadSavedTheme();
        Application.EnableVisualStyles();
        Application.Run(new MainForm3());
    }

    /// <summary>
    /// Starts the program anew the way this process was started (under Mono: the runtime with this
    /// assembly), then ends this one.
    /// </summary>
    public static void RelaunchApplication()
    {
        string[] args = Environment.GetCommandLineArgs().Skip(1).Select(a => "\"" + a + "\"").ToArray();
        System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo { UseShellExecute = false };
        if (Type.GetType("Mono.Runtime") != null)
        {
            start.FileName = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
            start.Arguments = "\"" + Application.ExecutablePath + "\" " + string.Join(" ", args);
        }
        else
        {
            start.FileName = Application.ExecutablePath;
            start.Arguments = string.Join(" ", args);
        }
        System.Diagnostics.Process.Start(start);
        Application.Exit();
        // Called from a modal dialog, Mono's Application.Exit ends only the dialog's loop and this
        // process would stay beside the new one.
        Environment.Exit(0);
    }

    public static string GetAppDirectory()
    {
        return AppDomain.CurrentDomain.BaseDirectory;
    }
}
