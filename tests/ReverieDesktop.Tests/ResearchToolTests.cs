/*
 * Tests the search, fetch and github tools against an ApiStub whose address is placed in the
 * environment variables the tools read, then has the agent run a search and fetch a result through
 * chat. xUnit builds a new instance for each test, so each test starts its own stub, sets the
 * variables and disposes the stub afterwards. Run calls a tool directly through Events.RunTool
 * with no workspace.
 */
using ReverieApiStub;

namespace ReverieDesktop.Tests;

public class ResearchToolTests : IDisposable
{
    private readonly ApiStub _stub = new(new[] { "alice:secret" });

    public ResearchToolTests()
    {
        _stub.Start();
        // The search address ends in /html/ and the GitHub API address is the stub root, so both
        // tools hit the stub instead of public services.
        Environment.SetEnvironmentVariable("REVERIE_SEARCH_URL", _stub.BaseUrl + "/html/");
        Environment.SetEnvironmentVariable("REVERIE_GITHUB_API", _stub.BaseUrl);
    }

    public void Dispose() => _stub.Dispose();

    private static Task<ToolResult> Run(string tool, object args) => Events.RunTool(tool, args);

    [Fact]
    public async Task Search_lists_titles_target_addresses_and_snippets()
    {
        var r = await Run("search", new { query = "streamed chat completion" });
        Assert.StartsWith("1. Server-sent events and streamed chat completions", r.Content);
        // Each result lists its target address on its own line, indented by three spaces, under
        // the numbered title.
        Assert.Contains($"   {_stub.BaseUrl}/pages/sse-streaming", r.Content);
        Assert.Contains("A streamed chat completion sends data: lines", r.Content);
        // search must not need approval.
        Assert.False(Toolbox.All.Single(t => t.Name == "search").NeedsApproval);
    }

    [Fact]
    public async Task Fetch_reads_page_text_without_markup_and_reports_errors_per_page()
    {
        var r = await Run("fetch", new { urls = new[] { _stub.BaseUrl + "/pages/png-format", _stub.BaseUrl + "/pages/missing" } });
        Assert.Contains("eight byte signature", r.Content);
        Assert.DoesNotContain("<p>", r.Content);
        Assert.DoesNotContain("var x", r.Content);
        // Fetching two pages gives one section per address, and the missing page gets an error
        // line under its own heading while the other page's text is still returned.
        Assert.Contains($"## {_stub.BaseUrl}/pages/missing\nerror:", r.Content);
    }

    [Fact]
    public async Task Github_searches_repositories_and_issues()
    {
        var repos = await Run("github", new { query = "agent loop" });
        // The repository search lists results numbered, with owner/name and the star count.
        Assert.StartsWith("1. example/agent-loop ★1280", repos.Content);
        // Setting type to issues switches to issue search, and each issue shows its state and
        // link.
        var issues = await Run("github", new { query = "fragments", type = "issues" });
        Assert.Contains("[closed]", issues.Content);
        Assert.Contains("https://github.com/example/agent-loop/issues/12", issues.Content);
    }

    [Fact]
    public async Task The_agent_searches_and_then_fetches_a_result()
    {
        using var o = new Online();
        o.Desktop.Service.Store.Config.Effort = 0;
        var id = await o.Desktop.NewSession();
        var found = await o.Desktop.Chat(id, "/search PNG image format");
        var output = (string)found.OfType("tool-result").Single()["output"]!;
        // Takes the first trimmed line of the output that starts with http, which is the indented
        // address line of the first result.
        var url = output.Split('\n').Select(l => l.Trim()).First(l => l.StartsWith("http"));

        var read = await o.Desktop.Chat(id, "/fetch " + url);
        Assert.Contains("IHDR, IDAT and IEND", (string)read.OfType("tool-result").Single()["output"]!);
        // The fetched page text must reach both the tool result and the answer the agent gives
        // after it.
        Assert.Contains("IHDR", read.Text());
    }
}
