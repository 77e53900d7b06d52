using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;

namespace ReverieDesktop;

/// <summary>Everything a tool needs to act inside the app without knowing about WinForms/WebView2.</summary>
public sealed class ToolContext
{
    /// <summary>
    /// Base for relative file paths and the shell's working directory.
    /// </summary>
    public string Workspace { get; set; } = "";
    public string Mode { get; set; } = "build"; // build | plan
    /// <summary>
    /// The default approves every request.
    /// </summary>
    public Func<PermissionRequest, Task<bool>> RequestPermission { get; set; } = _ => Task.FromResult(true);
    public Action<Dictionary<string, object?>> Emit { get; set; } = _ => { };
    public Action<List<Dictionary<string, object?>>> SetTodos { get; set; } = _ => { };
}

/// <summary>
/// Ok false marks a failed call; Meta is passed through to the UI's tool-result event.
/// </summary>
public sealed class ToolResult
{
    public string Content { get; set; } = "";
    public bool Ok { get; set; } = true;
    public Dictionary<string, object?>? Meta { get; set; }

    public static ToolResult Error(string message) => new() { Content = message, Ok = false };
}

/// <summary>
/// Mutating hides a tool in plan mode, and NeedsApproval makes the loop ask the user first.
/// </summary>
public sealed class ToolDescriptor
{
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public JsonObject Parameters { get; init; } = new(); // JSON-schema object
    public bool Mutating { get; init; }
    public bool NeedsApproval { get; init; }
    /// <summary>
    /// The default Run returns an empty, successful result.
    /// </summary>
    public Func<JsonObject, ToolContext, CancellationToken, Task<ToolResult>> Run { get; init; }
        = (_, _, _) => Task.FromResult(new ToolResult());
}

/// <summary>The tools the agent may call, and their OpenAI function schema.</summary>
public static class Toolbox
{
    /// <summary>
    /// Cap applied by Cut to shell output.
    /// </summary>
    private const int MaxOutput = 30_000;

    /// <summary>
    /// Shared by the search, fetch and github tools.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// The order here is the order used in the function schema and the prompt. Bash needs approval
    /// but is not flagged Mutating, so it stays available in plan mode.
    /// </summary>
    public static IReadOnlyList<ToolDescriptor> All { get; } = new[]
    {
        new ToolDescriptor
        {
            Name = "read",
            Description = "Read a text file. Relative paths are resolved against the workspace. Lines are numbered; use offset (1-based line) and limit for large files.",
            Parameters = Schema("""{"type":"object","properties":{"file_path":{"type":"string"},"offset":{"type":"integer"},"limit":{"type":"integer"}},"required":["file_path"]}"""),
            Run = ReadAsync,
        },
        new ToolDescriptor
        {
            Name = "write",
            Description = "Create or overwrite a file with the complete content. Folders are created as needed.",
            Parameters = Schema("""{"type":"object","properties":{"file_path":{"type":"string"},"content":{"type":"string"}},"required":["file_path","content"]}"""),
            Mutating = true,
            NeedsApproval = true,
            Run = WriteAsync,
        },
        new ToolDescriptor
        {
            Name = "edit",
            Description = "Replace exactly one occurrence of old_string with new_string in a file. old_string must be unique in the file.",
            Parameters = Schema("""{"type":"object","properties":{"file_path":{"type":"string"},"old_string":{"type":"string"},"new_string":{"type":"string"}},"required":["file_path","old_string","new_string"]}"""),
            Mutating = true,
            NeedsApproval = true,
            Run = EditAsync,
        },
        new ToolDescriptor
        {
            Name = "bash",
            Description = "Run a shell command in the workspace and return its output and exit code.",
            Parameters = Schema("""{"type":"object","properties":{"command":{"type":"string"}},"required":["command"]}"""),
            NeedsApproval = true,
            Run = BashAsync,
        },
        new ToolDescriptor
        {
            Name = "todo",
            Description = "Replace the task list shown to the user. status: pending | in_progress | completed.",
            Parameters = Schema("""{"type":"object","properties":{"todos":{"type":"array","items":{"type":"object","properties":{"content":{"type":"string"},"status":{"type":"string","enum":["pending","in_progress","completed"]}},"required":["content","status"]}}},"required":["todos"]}"""),
            Run = TodoAsync,
        },
        new ToolDescriptor
        {
            Name = "search",
            Description = "Search the web. Returns numbered results with title, address and snippet.",
            Parameters = Schema("""{"type":"object","properties":{"query":{"type":"string"}},"required":["query"]}"""),
            Run = SearchAsync,
        },
        new ToolDescriptor
        {
            Name = "fetch",
            Description = "Read the text of several web pages in one call.",
            Parameters = Schema("""{"type":"object","properties":{"urls":{"type":"array","items":{"type":"string"}}},"required":["urls"]}"""),
            Run = FetchAsync,
        },
        new ToolDescriptor
        {
            Name = "github",
            Description = "Search GitHub repositories or issues.",
            Parameters = Schema("""{"type":"object","properties":{"query":{"type":"string"},"type":{"type":"string","enum":["repositories","issues"]}},"required":["query"]}"""),
            Run = GithubAsync,
        },
    };

    /// <summary>
    /// Parameters is deep-cloned because a JsonNode can have only one parent; attaching the shared
    /// schema object directly would fail once it had been used in an earlier request.
    /// </summary>
    public static JsonArray SchemaFor(IEnumerable<ToolDescriptor> tools) => new(tools.Select(t => (JsonNode)new JsonObject
    {
        ["type"] = "function",
        ["function"] = new JsonObject { ["name"] = t.Name, ["description"] = t.Description, ["parameters"] = t.Parameters.DeepClone() },
    }).ToArray());

    private static JsonObject Schema(string json) => JsonNode.Parse(json)!.AsObject();

    /// <summary>
    /// A missing, null or non-string argument yields ""; for example, a number given as file_path
    /// becomes an empty path.
    /// </summary>
    private static string Str(JsonObject args, string name) => args[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    /// <summary>
    /// A missing argument or a value that is not an integer JSON value, such as the string "10",
    /// yields the fallback.
    /// </summary>
    private static int Int(JsonObject args, string name, int fallback) => args[name] is JsonValue v && v.TryGetValue<int>(out var i) ? i : fallback;

    /// <summary>
    /// A relative path is joined to the workspace, while an absolute path replaces it; GetFullPath
    /// then normalises segments such as "..".
    /// </summary>
    private static string Resolve(ToolContext ctx, string path) => Path.GetFullPath(Path.Combine(ctx.Workspace, path));

    private static async Task<ToolResult> ReadAsync(JsonObject args, ToolContext ctx, CancellationToken ct)
    {
        var path = Resolve(ctx, Str(args, "file_path"));
        if (!File.Exists(path)) return ToolResult.Error($"File not found: {path}");
        var lines = await File.ReadAllLinesAsync(path, ct);
        var offset = Math.Max(1, Int(args, "offset", 1));
        var sb = new StringBuilder();
        foreach (var (line, i) in lines.Select((l, i) => (l, i)).Skip(offset - 1).Take(Math.Max(1, Int(args, "limit", 2000))))
            sb.Append($"{i + 1,6}\t").AppendLine(line);
        // "(empty)" covers both an empty file and an offset past the end; Meta still reports the
        // file's total line count.
        return new ToolResult { Content = sb.Length > 0 ? sb.ToString() : "(empty)", Meta = new() { ["path"] = path, ["lines"] = lines.Length } };
    }

    private static async Task<ToolResult> WriteAsync(JsonObject args, ToolContext ctx, CancellationToken ct)
    {
        var path = Resolve(ctx, Str(args, "file_path"));
        var content = Str(args, "content");
        // Missing parent folders are created first; a missing content argument writes an empty
        // file.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllTextAsync(path, content, ct);
        return new ToolResult { Content = $"Wrote {content.Length} characters to {path}", Meta = new() { ["path"] = path } };
    }

    private static async Task<ToolResult> EditAsync(JsonObject args, ToolContext ctx, CancellationToken ct)
    {
        var path = Resolve(ctx, Str(args, "file_path"));
        var oldText = Str(args, "old_string");
        if (!File.Exists(path)) return ToolResult.Error($"File not found: {path}");
        var text = await File.ReadAllTextAsync(path, ct);
        // An empty old_string counts as not found.
        var at = oldText.Length == 0 ? -1 : text.IndexOf(oldText, StringComparison.Ordinal);
        if (at < 0) return ToolResult.Error($"old_string not found in {path}");
        // The second search starts one character after the match, so overlapping matches count as
        // duplicates; for example, "aa" in "aaa" is found at 0 and 1 and is rejected.
        if (text.IndexOf(oldText, at + 1, StringComparison.Ordinal) >= 0)
            return ToolResult.Error($"old_string is not unique in {path}; include more surrounding context");
        // A missing new_string becomes "", which deletes the matched text.
        await File.WriteAllTextAsync(path, text[..at] + Str(args, "new_string") + text[(at + oldText.Length)..], ct);
        return new ToolResult { Content = $"Edited {path}", Meta = new() { ["path"] = path } };
    }

    private static async Task<ToolResult> BashAsync(JsonObject args, ToolContext ctx, CancellationToken ct)
    {
        var gitBash = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Git", "bin", "bash.exe");
        // Outside Windows, bash runs with -c. On Windows, Git Bash under Program Files runs with
        // -c when it exists, and cmd.exe with /c otherwise.
        var (shell, flag) = !OperatingSystem.IsWindows() ? ("bash", "-c") : File.Exists(gitBash) ? (gitBash, "-c") : ("cmd.exe", "/c");
        var psi = new ProcessStartInfo(shell)
        {
            WorkingDirectory = Directory.Exists(ctx.Workspace) ? ctx.Workspace : Environment.CurrentDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        psi.ArgumentList.Add(flag);
        // The whole command goes in as one argument, which the shell parses itself.
        psi.ArgumentList.Add(Str(args, "command"));
        using var process = Process.Start(psi)!;
        var output = new StringBuilder();
        // Standard output and standard error are merged in arrival order; the lock is there
        // because the two handlers can run on different threads.
        void Collect(object _, DataReceivedEventArgs e) { if (e.Data != null) lock (output) output.AppendLine(e.Data); }
        process.OutputDataReceived += Collect;
        process.ErrorDataReceived += Collect;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source cancels either on the run's token or after two minutes.
        limit.CancelAfter(TimeSpan.FromMinutes(2));
        try { await process.WaitForExitAsync(limit.Token); }
        catch (OperationCanceledException)
        {
            // Killing the whole tree also stops child processes. A user stop is rethrown, so only
            // a timeout returns this error.
            try { process.Kill(entireProcessTree: true); } catch { }
            ct.ThrowIfCancellationRequested();
            return ToolResult.Error($"Command timed out after 2 minutes and was stopped.\n{Cut(output.ToString())}");
        }
        // The parameterless wait also waits for the asynchronous output handlers to finish, so the
        // captured text is complete.
        process.WaitForExit();
        var text = $"exit code: {process.ExitCode}\n{Cut(output.ToString())}";
        // Any nonzero exit code marks the result as failed, but its output is still returned.
        return new ToolResult { Content = text, Ok = process.ExitCode == 0, Meta = new() { ["exitCode"] = process.ExitCode } };
    }

    private static Task<ToolResult> TodoAsync(JsonObject args, ToolContext ctx, CancellationToken ct)
    {
        var todos = (args["todos"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
            .Select(t => new Dictionary<string, object?> { ["content"] = Str(t, "content"), ["status"] = Str(t, "status") is { Length: > 0 } s ? s : "pending" })
            .ToList();
        ctx.SetTodos(todos);
        return Task.FromResult(new ToolResult { Content = string.Join("\n", todos.Select(t => $"[{t["status"]}] {t["content"]}")) });
    }

    /// <summary>
    /// An empty environment variable is treated as unset.
    /// </summary>
    private static string Setting(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : fallback;

    /// <summary>
    /// Tags are replaced with spaces before entities are decoded, so adjacent words do not run
    /// together.
    /// </summary>
    private static string PlainText(string html) => WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", " ")).Trim();

    private static async Task<string> GetPageAsync(string url, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 ReverieDesktop/1.0");
        using var res = await Http.SendAsync(req, ct);
        // Any non-success status throws, and the callers turn the exception into error text.
        res.EnsureSuccessStatusCode();
        return await res.Content.ReadAsStringAsync(ct);
    }

    private static async Task<ToolResult> SearchAsync(JsonObject args, ToolContext ctx, CancellationToken ct)
    {
        var url = Setting("REVERIE_SEARCH_URL", "https://html.duckduckgo.com/html/");
        var html = await GetPageAsync($"{url}?q={Uri.EscapeDataString(Str(args, "query"))}", ct);
        // Scrapes the HTML results page: titles come from anchors with the result__a class and
        // snippets from elements with the result__snippet class, paired by position.
        var links = Regex.Matches(html, @"<a[^>]*class=""[^""]*result__a[^""]*""[^>]*>([\s\S]*?)</a>");
        var snippets = Regex.Matches(html, @"class=""[^""]*result__snippet[^""]*""[^>]*>([\s\S]*?)</(a|div|td)>");
        var sb = new StringBuilder();
        for (var i = 0; i < links.Count && i < 10; i++)
        {
            var href = WebUtility.HtmlDecode(Regex.Match(links[i].Value, @"href=""([^""]*)""").Groups[1].Value);
            // When the link carries a wrapped target in a uddg query parameter, that unescaped
            // target is shown instead of the raw link.
            var target = Regex.Match(href, @"[?&]uddg=([^&]*)") is { Success: true } m ? Uri.UnescapeDataString(m.Groups[1].Value) : href;
            sb.AppendLine($"{i + 1}. {PlainText(links[i].Groups[1].Value)}\n   {target}");
            if (i < snippets.Count) sb.AppendLine($"   {PlainText(snippets[i].Groups[1].Value)}");
        }
        return new ToolResult { Content = sb.Length > 0 ? sb.ToString() : "No results.", Meta = new() { ["results"] = Math.Min(links.Count, 10) } };
    }

    private static async Task<ToolResult> FetchAsync(JsonObject args, ToolContext ctx, CancellationToken ct)
    {
        // Blank entries are dropped and at most eight addresses are used.
        var urls = (args["urls"] as JsonArray ?? new JsonArray()).Select(u => u?.ToString() ?? "").Where(u => u.Length > 0).Take(8).ToList();
        if (urls.Count == 0) return ToolResult.Error("urls is empty");
        // All pages are fetched at once, and the results keep the order of the input addresses.
        var pages = await Task.WhenAll(urls.Select(async url =>
        {
            try
            {
                // Scripts, styles, noscript blocks, SVG and comments are removed before tags are
                // stripped, so their text does not reach the model.
                var html = Regex.Replace(await GetPageAsync(url, ct), @"<(script|style|noscript|svg)[\s\S]*?</\1>|<!--[\s\S]*?-->", " ", RegexOptions.IgnoreCase);
                var text = Regex.Replace(PlainText(html), @"\s+", " ");
                return $"## {url}\n{(text.Length > 8000 ? text[..8000] + " …(truncated)" : text)}";
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                return $"## {url}\nerror: {ex.Message}";
            }
        }));
        return new ToolResult { Content = string.Join("\n\n", pages) };
    }

    private static async Task<ToolResult> GithubAsync(JsonObject args, ToolContext ctx, CancellationToken ct)
    {
        // Any type other than "issues", including a missing one, searches repositories.
        var type = Str(args, "type") == "issues" ? "issues" : "repositories";
        // The API base can be overridden by an environment variable, and a trailing slash is
        // trimmed before the path is appended.
        var api = Setting("REVERIE_GITHUB_API", "https://api.github.com").TrimEnd('/');
        using var req = new HttpRequestMessage(HttpMethod.Get, $"{api}/search/{type}?q={Uri.EscapeDataString(Str(args, "query"))}&per_page=10");
        req.Headers.TryAddWithoutValidation("User-Agent", "ReverieDesktop/1.0");
        req.Headers.TryAddWithoutValidation("Accept", "application/vnd.github+json");
        req.Headers.TryAddWithoutValidation("X-GitHub-Api-Version", "2022-11-28");
        using var res = await Http.SendAsync(req, ct);
        var body = await res.Content.ReadAsStringAsync(ct);
        // A failed call returns the status code and at most the first 300 characters of the
        // response body.
        if (!res.IsSuccessStatusCode) return ToolResult.Error($"GitHub answered {(int)res.StatusCode}: {body[..Math.Min(body.Length, 300)]}");
        // A response without an items array yields "No results."
        var items = (JsonNode.Parse(body)?["items"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
        var lines = items.Select((it, i) => type == "issues"
            ? $"{i + 1}. {it["title"]} [{it["state"]}]\n   {it["html_url"]}"
            : $"{i + 1}. {it["full_name"]} ★{it["stargazers_count"]}\n   {it["html_url"]}\n   {it["description"]}");
        return new ToolResult { Content = items.Count > 0 ? string.Join("\n", lines) : "No results." };
    }

    /// <summary>
    /// For example, 45,000 characters of shell output become the first 30,000 plus a truncation
    /// marker.
    /// </summary>
    private static string Cut(string text) => text.Length > MaxOutput ? text[..MaxOutput] + "\n…(truncated)" : text;
}
