using System.Text.Json.Nodes;

namespace ReverieDesktop.Tests;

public class ToolTests
{
    private readonly string _ws = Directory.CreateTempSubdirectory("reverie-ws").FullName;

    private Task<ToolResult> Run(string tool, object args, ToolContext? ctx = null, CancellationToken ct = default) =>
        Toolbox.All.Single(t => t.Name == tool).Run(JsonNode.Parse(Events.Json(args))!.AsObject(), ctx ?? new ToolContext { Workspace = _ws }, ct);

    [Fact]
    public void Schema_lists_every_tool_as_a_function_and_can_be_built_twice()
    {
        var schema = Toolbox.SchemaFor(Toolbox.All);
        Assert.Equal(Toolbox.All.Select(t => t.Name), schema.Select(s => (string?)s!["function"]!["name"]));
        Assert.Equal("object", (string?)Toolbox.SchemaFor(Toolbox.All)[0]!["function"]!["parameters"]!["type"]);
        Assert.True(Toolbox.All.Single(t => t.Name == "write").Mutating);
        Assert.False(Toolbox.All.Single(t => t.Name == "bash").Mutating);
    }

    [Fact]
    public async Task Read_numbers_lines_from_a_relative_path_with_offset_and_limit()
    {
        File.WriteAllLines(Path.Combine(_ws, "f.txt"), new[] { "one", "two", "three" });
        var r = await Run("read", new { file_path = "f.txt", offset = 2, limit = 1 });
        Assert.Equal("     2\ttwo", r.Content.TrimEnd());
        Assert.False((await Run("read", new { file_path = "missing.txt" })).Ok);
    }

    [Fact]
    public async Task Write_creates_folders()
    {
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
        Assert.Contains("not unique", (await Run("edit", new { file_path = file, old_string = "beta", new_string = "x" })).Content);
        Assert.True((await Run("edit", new { file_path = file, old_string = "alpha", new_string = "omega" })).Ok);
        Assert.Equal("omega beta beta", File.ReadAllText(file));
    }

    [Fact]
    public async Task Bash_runs_in_the_workspace_and_reports_the_exit_code()
    {
        var r = await Run("bash", new { command = "pwd; echo oops >&2; exit 3" });
        Assert.False(r.Ok);
        Assert.Contains("exit code: 3", r.Content);
        Assert.Contains(_ws, r.Content);
        Assert.Contains("oops", r.Content);
    }

    [Fact]
    public async Task Bash_is_stopped_when_the_run_is_cancelled()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
        var started = DateTime.UtcNow;
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Run("bash", new { command = "sleep 30" }, ct: cts.Token));
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task Todos_are_handed_to_the_context()
    {
        List<Dictionary<string, object?>>? seen = null;
        var ctx = new ToolContext { SetTodos = t => seen = t };
        await Run("todo", new { todos = new[] { new { content = "plan", status = "completed" }, new { content = "build", status = "in_progress" } } }, ctx);
        Assert.Equal(new[] { "plan", "build" }, seen!.Select(t => t["content"]));
        Assert.Equal("in_progress", seen![1]["status"]);
    }
}
