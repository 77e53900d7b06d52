using System.Runtime.InteropServices;

namespace ReverieSetup;

internal static class Shortcut
{
    public static void Create(string linkPath, string target, string workDir)
    {
        var dir = Path.GetDirectoryName(linkPath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // Returns without a shortcut when the WScript.Shell COM class is not registered, or when
        // COM is not implemented at all (Mono). Only the directory creation above has happened by
        // then.
        Type? shellType;
        try
        {
            shellType = Type.GetTypeFromProgID("WScript.Shell");
        }
        catch (NotImplementedException)
        {
            shellType = null;
        }
        if (shellType is null)
        {
            return;
        }

        dynamic shell = Activator.CreateInstance(shellType)!;
        dynamic link = shell.CreateShortcut(linkPath);
        link.TargetPath = target;
        link.WorkingDirectory = workDir;
        // The ",0" suffix picks the first icon embedded in the target executable.
        link.IconLocation = target + ",0";
        link.Description = "ReverieDesktop - AI Agent 工作台";
        link.Save();
        // Releases the link before the shell that created it. Neither is released if a call above
        // throws.
        Marshal.ReleaseComObject(link);
        Marshal.ReleaseComObject(shell);
    }

    /// <summary>
    /// Best effort: a missing file or a failed delete is ignored, so uninstall always continues.
    /// </summary>
    public static void Delete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }
}
