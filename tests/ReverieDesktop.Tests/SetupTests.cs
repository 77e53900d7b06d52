/*
 * Runs the built ReverieSetup.exe with mono against a temporary home and drives its windows with
 * xdotool, as a user would. Start gives every child process that home and puts the stubs folder
 * first on PATH. Setup runs a silent install to completion. Registry reads back what Mono's
 * registry emulation wrote. Until polls a condition and fails the test if it does not become true
 * in time. Click waits for a control's window to appear and clicks inside it.
 */
using System.Diagnostics;

namespace ReverieDesktop.Tests;

/// <summary>Runs the built ReverieSetup.exe with mono, as a user would (the test run is under xvfb-run).</summary>
public class SetupTests
{
    /// <summary>
    /// Each test instance gets its own home folder, so installs and registry values from one test
    /// never reach another.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("reverie-setup").FullName;

    private Process Start(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(exe);
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = _home;
        // The stubs folder is put ahead of PATH, so programs that setup starts by name are taken
        // from there first.
        var stubs = Path.Combine(Root, "stubs");
        psi.Environment["PATH"] = stubs + ":" + psi.Environment["PATH"];
        return Process.Start(psi)!;
    }

    private static string Root
    {
        get
        {
            var dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "002_ReverieSetup"))) dir = Path.GetDirectoryName(dir)!;
            return dir;
        }
    }

    /// <summary>
    /// Single throws unless exactly one ReverieSetup.exe is built under bin.
    /// </summary>
    private static string SetupExe => Directory.GetFiles(Path.Combine(Root, "002_ReverieSetup", "bin"), "ReverieSetup.exe", SearchOption.AllDirectories).Single();

    private (int Code, string Output) Setup(params string[] args)
    {
        using var p = Start(SetupExe, args);
        // Stdout is read to the end before WaitForExit, so a full pipe cannot block the child
        // while the test waits on it.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    /// <summary>The values Mono's registry emulation holds for the user, as one text.</summary>
    private string Registry
    {
        get
        {
            var dir = Path.Combine(_home, ".mono", "registry");
            if (!Directory.Exists(dir)) return "";
            // All values.xml files are joined into one string, and &quot; is turned back into a
            // quote so that quoted command lines can be matched as they are.
            return string.Concat(Directory.GetFiles(dir, "values.xml", SearchOption.AllDirectories).Select(File.ReadAllText)).Replace("&quot;", "\"");
        }
    }

    /// <summary>Runs xdotool on the test's X display (xvfb-run gives one).</summary>
    private static string Xdo(params string[] args)
    {
        var psi = new ProcessStartInfo("xdotool") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output.Trim();
    }

    private static void Until(Func<bool> done)
    {
        var ok = false;
        // Polls up to 600 times with 100 ms between tries, about 60 s, and stops at the first true
        // result.
        for (var i = 0; i < 600 && !(ok = done()); i++) Thread.Sleep(100);
        Assert.True(ok);
    }

    /// <summary>Mono gives each control an X window named by its text; this clicks the one whose name matches, once it is shown.</summary>
    private static void Click(string name)
    {
        var window = "";
        // Takes the first window id found for the name and retries until the search returns one.
        Until(() => (window = Xdo("search", "--onlyvisible", "--name", name).Split('\n')[0]).Length > 0);
        // Clicks 10 pixels in from the window's top-left corner, which lands inside the control.
        Xdo("mousemove", "--window", window, "10", "10", "click", "1");
    }

    [Fact]
    public void Silent_install_extracts_the_payload_and_registers_the_uninstaller()
    {
        var target = Path.Combine(_home, "Programs", "ReverieDesktop");
        // --no-desktop is passed, and output is trimmed before the installed-to line is compared,
        // since it ends with a newline.
        var (code, output) = Setup("--silent", "--dir", target, "--no-desktop");
        Assert.Equal((0, $"installed to {target}"), (code, output.Trim()));
        Assert.True(File.Exists(Path.Combine(target, "ReverieDesktop.exe")));
        Assert.True(File.Exists(Path.Combine(target, "wwwroot", "index.html")));
        Assert.True(File.Exists(Path.Combine(target, "uninstall.exe")));
        // The uninstall command is registered as the quoted uninstall.exe path followed by
        // --uninstall.
        Assert.Contains($"\"{Path.Combine(target, "uninstall.exe")}\" --uninstall", Registry);
    }

    [Fact]
    public void Silent_install_that_cannot_write_its_target_fails_with_exit_code_1()
    {
        var blocker = Path.Combine(_home, "file");
        File.WriteAllText(blocker, "");
        // The target lies under a plain file, so its folder cannot be created and setup must print
        // failed: and exit with 1.
        var (code, output) = Setup("--silent", "--dir", Path.Combine(blocker, "inside"));
        Assert.Equal(1, code);
        Assert.StartsWith("failed:", output);
    }

    [Fact]
    public void Interactive_install_installs_into_the_typed_folder_when_install_is_pressed()
    {
        var target = Path.Combine(_home, "typed");
        using var setup = Start(SetupExe);
        // Clicks the control whose text ends in the default Programs/ReverieDesktop folder, then
        // Ctrl+A and typing replace that text with the target before Return presses install.
        Click("Programs/ReverieDesktop$");
        Xdo("key", "ctrl+a");
        Xdo("type", target);
        Xdo("key", "Return");
        // Install runs after the key press, so the test waits for the registry entry to name the
        // typed folder.
        Until(() => Registry.Contains(Path.Combine(target, "uninstall.exe")));
        Assert.True(File.Exists(Path.Combine(target, "ReverieDesktop.exe")));
        // Once installed, the button reads 完成 and Enter closes the form.
        Until(() => { Xdo("key", "Return"); return setup.WaitForExit(1000); });
    }

    [Fact]
    public void Uninstall_answered_yes_removes_the_registry_entry_and_the_folder()
    {
        var target = Path.Combine(_home, "app");
        Setup("--silent", "--dir", target, "--no-desktop");
        using var uninstall = Start(Path.Combine(target, "uninstall.exe"), "--uninstall");
        // Answers Yes to the uninstall question, which leads to the closing message.
        Click("^Yes$");
        // However long the closing message stays open, nothing is deleted while uninstall.exe runs.
        Thread.Sleep(3000);
        Assert.True(Directory.Exists(target));
        Click("^OK$");
        Assert.True(uninstall.WaitForExit(30000));
        Assert.DoesNotContain("ReverieDesktop", Registry);
        // The folder is removed only after uninstall.exe has exited, so the test waits for it to
        // go.
        Until(() => !Directory.Exists(target));
    }
}
