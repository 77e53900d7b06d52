/*
 * Installs the application from a zip stored as a manifest resource in the running executable. It
 * unpacks each file entry under the target folder, creates the chosen shortcuts, copies the
 * running executable in as uninstall.exe, and writes a per-user uninstall entry. It can then start
 * the installed program. Progress goes to the caller through the IProgress as a percent and a
 * status text: extraction fills 0 to 90, and the later steps report 92, 96 and 100.
 */
using System.IO.Compression;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ReverieSetup;

internal static class Installer
{
    public static void Run(string target, bool desktop, bool startMenu, bool launch, IProgress<(int percent, string status)> progress)
    {
        progress.Report((0, "准备安装…"));
        Directory.CreateDirectory(target);

        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        // The resource is matched by name suffix, ignoring case, and the first match is used. If
        // none matches, an exception ends the install before any file is written; only the target
        // folder has been created by then.
        var resource = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("payload.zip", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("安装包损坏：缺少程序数据");

        using var stream = assembly.GetManifestResourceStream(resource)!;
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        // Entries with an empty Name are folder entries. Dropping them keeps the count and the
        // progress about files only, and folders are created from each file's own path instead.
        var entries = archive.Entries.Where(e => !string.IsNullOrEmpty(e.Name)).ToList();
        // Keeps the divisor at least 1 when the archive holds no files.
        var total = Math.Max(1, entries.Count);
        var root = Path.GetFullPath(target);

        for (var i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            var dest = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
            // An entry whose resolved full path does not begin with the target root is skipped
            // without any error or report.
            if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var destDir = Path.GetDirectoryName(dest);
            if (!string.IsNullOrEmpty(destDir))
            {
                Directory.CreateDirectory(destDir);
            }

            entry.ExtractToFile(dest, overwrite: true);
            // Reports on every twelfth entry, scaled into 0 to 90. With 100 files, i = 24 reports
            // 24 * 90 / 100 = 21 and the text "25/100".
            if (i % 12 == 0)
            {
                progress.Report((i * 90 / total, $"正在释放文件 {i + 1}/{entries.Count}"));
            }
        }

        var exe = Path.Combine(target, Program.AppExe);

        progress.Report((92, "创建快捷方式…"));
        if (desktop)
        {
            Shortcut.Create(Paths.DesktopShortcut, exe, target);
        }

        if (startMenu)
        {
            Shortcut.Create(Paths.StartMenuShortcut, exe, target);
        }

        progress.Report((96, "注册卸载信息…"));
        var setupSelf = Application.ExecutablePath;
        // A failure to copy the uninstaller or to write the registry is swallowed, so the install
        // still reports completion.
        try
        {
            var uninstallerTarget = Path.Combine(target, "uninstall.exe");
            // The running setup executable becomes the uninstaller. The UninstallString written
            // below runs it with --uninstall, which Program.Main sends to Uninstaller.Run.
            File.Copy(setupSelf, uninstallerTarget, overwrite: true);
            WriteUninstallEntry(target, exe, uninstallerTarget);
        }
        catch
        {
        }

        progress.Report((100, "安装完成"));

        // The program is started only if the payload actually contained it, and any failure to
        // start it is ignored.
        if (launch && File.Exists(exe))
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) { WorkingDirectory = target, UseShellExecute = true });
            }
            catch
            {
            }
        }
    }

    private static void WriteUninstallEntry(string target, string exe, string uninstaller)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(Paths.UninstallKey);
            if (key is null)
            {
                return;
            }

            key.SetValue("DisplayName", Program.AppName);
            key.SetValue("DisplayVersion", Program.Version);
            key.SetValue("Publisher", Program.Publisher);
            key.SetValue("InstallLocation", target);
            key.SetValue("DisplayIcon", exe);
            key.SetValue("UninstallString", $"\"{uninstaller}\" --uninstall");
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);

            try
            {
                // This runs after uninstall.exe is copied, so that file is counted too. The value
                // is stored in KiB: 5,242,880 bytes becomes 5120.
                var size = new DirectoryInfo(target).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
                key.SetValue("EstimatedSize", (int)(size / 1024), RegistryValueKind.DWord);
            }
            catch
            {
            }
        }
        catch
        {
        }
    }
}
