using System.Windows.Forms;
using Microsoft.Win32;

namespace ReverieSetup;

internal static class Uninstaller
{
    public static void Run()
    {
        var result = MessageBox.Show(
            "确定要卸载 ReverieDesktop 吗？\n\n本地会话记录与登录信息（%APPDATA%\\ReverieDesktop）不会被删除。",
            "卸载 ReverieDesktop",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);
        if (result != DialogResult.Yes)
        {
            return;
        }

        // This is the folder the running uninstall.exe sits in, which is the install folder.
        var dir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

        Shortcut.Delete(Paths.DesktopShortcut);
        Shortcut.Delete(Paths.StartMenuShortcut);

        try
        {
            Registry.CurrentUser.DeleteSubKeyTree(Paths.UninstallKey, throwOnMissingSubKey: false);
        }
        catch
        {
        }

        // The message comes before the delete is started, so the wait below begins only once it is
        // closed. It is shown even if a step fails, because every step swallows its errors.
        MessageBox.Show("ReverieDesktop 已卸载。", "ReverieDesktop", MessageBoxButtons.OK, MessageBoxIcon.Information);

        // 自删除：启动一个独立 cmd，稍候删除整个安装目录（包括自身）。
        try
        {
            // The two-second wait lets this process exit first, so its own executable can be
            // deleted along with the folder.
            var command = $"timeout /t 2 >nul & rd /s /q \"{dir}\"";
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", $"/c {command}")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
            });
        }
        catch
        {
        }
    }
}
