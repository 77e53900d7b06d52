/*
 * Calls the read, write, edit and bash tools through Events.RunTool in a temporary workspace. Each
 * test gets a fresh workspace, so relative paths and the working folder of bash are checked
 * against it. Results are read through the Ok and Content fields of ToolResult.
 */
namespace ReverieDesktop.Tests;

public class ToolTests
{
    private readonly string _ws = Directory.CreateTempSubdirectory("reverie-ws").FullName;

    private Task<ToolResult> Run(string tool, object args) => Events.RunTool(tool, args, _ws);

    [Fact]
    public async Task Read_numbers_lines_from_a_relative_path_with_offset_and_limit()
    {
        File.WriteAllLines(Path.Combine(_ws, "f.txt"), new[] { "one", "two", "three" });
        var r = await Run("read", new { file_path = "f.txt", offset = 2, limit = 1 });
        // offset 2 with limit 1 gives only the second line, its number right-aligned in six
        // characters and followed by a tab, as in "     2" then "two".
        Assert.Equal("     2\ttwo", r.Content.TrimEnd());
        // Reading a missing file gives a failed result instead of an exception.
        Assert.False((await Run("read", new { file_path = "missing.txt" })).Ok);
    }

    [Fact]
    public async Task Write_creates_folders()
    {
        // The nested folders a/b do not exist beforehand, so write must create them.
        var r = await Run("write", new { file_path = "a/b/c.txt", content = "hi" });
        Assert.True(r.Ok);
        Assert.Equal("hi", File.ReadAllText(Path.Combine(_ws, "a", "b", "c.txt")));
    }

    [Fact]
    public async Task Edit_replaces_one_occurrence_and_refuses_missing_or_repeated_text()
    {
        var file = Path.Combine(_ws, "e.txt");
        File.WriteAllText(file, "alpha beta beta");
        Assert.False((await Run("edit", new { file_path = file, old_string = "gamma", new_string = "x" })).Ok);
        // beta appears twice, so the edit is refused as not unique and the file stays unchanged
        // for the next step.
        Assert.Contains("not unique", (await Run("edit", new { file_path = file, old_string = "beta", new_string = "x" })).Content);
        Assert.True((await Run("edit", new { file_path = file, old_string = "alpha", new_string = "omega" })).Ok);
        // Only alpha, which appears once, is replaced, and the rest of the text stays as it was.
        Assert.Equal("omega beta beta", File.ReadAllText(file));
    }

    [Fact]
    public async Task Bash_runs_in_the_workspace_and_reports_the_exit_code()
    {
        // pwd shows the working folder, the echo writes to stderr, and exit 3 gives a nonzero
        // code. All three must show up in the one result, which is marked not Ok.
        var r = await Run("bash", new { command = "pwd; echo oops >&2; exit 3" });
        Assert.False(r.Ok);
        Assert.Contains("exit code: 3", r.Content);
        Assert.Contains(_ws, r.Content);
        Assert.Contains("oops", r.Content);
    }
}
