using System.Diagnostics;

namespace ReverieDesktop.Tests;

/// <summary>Runs the built ReverieSetup.exe with mono, as a user would (the test run is under xvfb-run).</summary>
public class SetupTests
{
    private readonly string _home = Directory.CreateTempSubdirectory("reverie-setup").FullName;

    private (int Code, string Output) Setup(params string[] args)
    {
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "002_ReverieSetup"))) dir = Path.GetDirectoryName(dir)!;
        var exe = Directory.GetFiles(Path.Combine(dir, "002_ReverieSetup", "bin"), "ReverieSetup.exe", SearchOption.AllDirectories).Single();
        var psi = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(exe);
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = _home;
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    [Fact]
    public void Silent_install_extracts_the_payload_and_registers_the_uninstaller()
    {
        var target = Path.Combine(_home, "Programs", "ReverieDesktop");
        var (code, output) = Setup("--silent", "--dir", target, "--no-desktop");
        Assert.Equal((0, $"installed to {target}"), (code, output.Trim()));
        Assert.True(File.Exists(Path.Combine(target, "ReverieDesktop.exe")));
        Assert.True(File.Exists(Path.Combine(target, "wwwroot", "index.html")));
        Assert.True(File.Exists(Path.Combine(target, "uninstall.exe")));
        var entry = Directory.GetFiles(Path.Combine(_home, ".mono", "registry"), "values.xml", SearchOption.AllDirectories).Single();
        Assert.Contains("reveriedesktop", entry);
        Assert.Contains($"\"{Path.Combine(target, "uninstall.exe")}\" --uninstall", File.ReadAllText(entry).Replace("&quot;", "\""));
    }

    [Fact]
    public void Silent_install_that_cannot_write_its_target_fails_with_exit_code_1()
    {
        var blocker = Path.Combine(_home, "file");
        File.WriteAllText(blocker, "");
        var (code, output) = Setup("--silent", "--dir", Path.Combine(blocker, "inside"));
        Assert.Equal(1, code);
        Assert.StartsWith("failed:", output);
    }
}
