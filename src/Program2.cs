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

    public static string GetAppDirectory()
    {
        return AppDomain.CurrentDomain.BaseDirectory;
    }
}
