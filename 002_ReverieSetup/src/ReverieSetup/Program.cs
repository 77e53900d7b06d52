/*
 * Entry point that picks one of three modes from the command line. --uninstall runs the
 * uninstaller, --silent installs without a window and prints the outcome to the console, and
 * otherwise the setup window opens. Paths holds the folder, shortcut and registry locations that
 * the installer and uninstaller share.
 */
using System.Windows.Forms;

namespace ReverieSetup;

internal static class Program
{
    public const string AppName = "ReverieDesktop";
    public const string Version = "1.0.0";
    public const string Publisher = "Reverie";
    public const string AppExe = "ReverieDesktop.exe";

    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        // Checked first, so --uninstall wins when both flags are given.
        if (args.Any(a => a.Equals("--uninstall", StringComparison.OrdinalIgnoreCase)))
        {
            Uninstaller.Run();
            return;
        }

        if (args.Any(a => a.Equals("--silent", StringComparison.OrdinalIgnoreCase)))
        {
            var dirIndex = Array.FindIndex(args, a => a.Equals("--dir", StringComparison.OrdinalIgnoreCase));
            // The folder is the argument after --dir, so "--silent --dir C:\Tools\R" gives
            // C:\Tools\R. A --dir with nothing after it, or no --dir at all, falls back to
            // Paths.Default.
            var target = dirIndex >= 0 && dirIndex + 1 < args.Length ? args[dirIndex + 1] : Paths.Default;
            // True unless --no-desktop is present; this value is passed as the desktop flag.
            var noDesktop = !args.Any(a => a.Equals("--no-desktop", StringComparison.OrdinalIgnoreCase));
            try
            {
                // Silent mode always adds the Start Menu shortcut, never launches the program, and
                // discards every progress report.
                Installer.Run(target, desktop: noDesktop, startMenu: true, launch: false, progress: new Progress<(int, string)>(_ => { }));
                Console.WriteLine($"installed to {target}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"failed: {ex.Message}");
                // A nonzero exit code lets a calling script detect the failure.
                Environment.ExitCode = 1;
            }
            return;
        }

        Application.Run(new SetupForm());
    }
}

internal static class Paths
{
    public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ReverieDesktop";

    /// <summary>
    /// Computed once, from the user's local application data folder.
    /// </summary>
    public static readonly string Default = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", "ReverieDesktop");

    /// <summary>
    /// Recomputed on each access; installer and uninstaller both read it, so the uninstaller
    /// deletes the same file the installer created.
    /// </summary>
    public static string DesktopShortcut => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ReverieDesktop.lnk");

    public static string StartMenuShortcut => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), "ReverieDesktop.lnk");
}
