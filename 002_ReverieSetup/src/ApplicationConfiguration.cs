using System.Windows.Forms;

internal static class ApplicationConfiguration
{
    /// <summary>
    /// Runs before any form is created, because these settings must be in place before the first
    /// window exists.
    /// </summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // net48 takes PerMonitorV2 from the DpiAwareness key in App.config.
    }
}
