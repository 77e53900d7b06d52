/*
 * Test fixtures that run the desktop app in-process and drive it over HTTP. A module initializer
 * points HOME and the config variables at one temp folder before test code runs, and parallel runs
 * are off because every test shares that folder and the environment. Desktop joins AppStore,
 * AppService and LocalServer as Program does; Online adds ApiStub with one account and logs in;
 * Canned serves fixed replies per path; Events filters chat events and runs single tools.
 */
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using ReverieApiStub;
using ReverieDesktop;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ReverieDesktop.Tests;

/// <summary>Points the app-data folder (and HOME) at a temporary folder before AppStore is first used.</summary>
internal static class TempHome
{
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "reverie-tests-" + Guid.NewGuid().ToString("N")[..8]);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Path.Combine(Dir, ".config"));
        Environment.SetEnvironmentVariable("HOME", Dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Dir, ".config"));
        Environment.SetEnvironmentVariable("APPDATA", Path.Combine(Dir, ".config"));
    }
}

/// <summary>The desktop as the program joins it: AppStore, AppService and LocalServer on a fresh config.</summary>
public sealed class Desktop : IDisposable
{
    public AppService Service { get; }
    public LocalServer Server { get; }
    public HttpClient Http { get; }
    public string Root { get; } = Directory.CreateTempSubdirectory("reverie-www").FullName;

    public Desktop(bool keepConfig = false)
    {
        // Made first because File.Delete throws when the folder is missing, while a missing file
        // in an existing folder is no error.
        Directory.CreateDirectory(AppStore.RootDir);
        // keepConfig leaves an earlier Desktop's config.json in place for this one's AppStore;
        // otherwise each Desktop begins without one.
        if (!keepConfig) File.Delete(Path.Combine(AppStore.RootDir, "config.json"));
        Service = new AppService(new AppStore());
        Server = new LocalServer(Service, Root);
        Server.Start();
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Server.Port}/"), Timeout = TimeSpan.FromSeconds(60) };
    }

    public async Task<JsonNode> Get(string path) => JsonNode.Parse(await Http.GetStringAsync(path))!;

    public async Task<JsonNode> Post(string path, object body)
    {
        var res = await Http.PostAsJsonAsync(path, body);
        // The body is parsed whatever the status, so error answers come back as JSON too; an empty
        // or non-JSON body makes JsonNode.Parse throw.
        return JsonNode.Parse(await res.Content.ReadAsStringAsync())!;
    }

    public async Task<string> NewSession(string workspace = "") => (string)(await Post("api/sessions", new { workspace }))["id"]!;

    /// <summary>Posts /api/chat and reads the SSE frames; onEvent may answer permission prompts.</summary>
    public async Task<List<JsonObject>> Chat(string sessionId, string text, string? model = "stub:chat", Func<JsonObject, Task>? onEvent = null)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, "api/chat") { Content = JsonContent.Create(new { sessionId, text, model }) };
        // ResponseHeadersRead hands back the stream once headers arrive, so frames are read while
        // the chat is still running and onEvent can answer a permission prompt before the server
        // finishes.
        using var res = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
        using var reader = new StreamReader(await res.Content.ReadAsStreamAsync());
        var events = new List<JsonObject>();
        while (await reader.ReadLineAsync() is { } line)
        {
            // Blank separator lines and any non-data lines are skipped; [DONE] ends reading even
            // if more lines follow.
            if (!line.StartsWith("data: ")) continue;
            if (line == "data: [DONE]") break;
            var e = JsonNode.Parse(line[6..])!.AsObject();
            events.Add(e);
            if (onEvent != null) await onEvent(e);
        }
        return events;
    }

    public void Dispose()
    {
        Server.Dispose();
        Http.Dispose();
    }
}

/// <summary>The Reverie API stand-in with one account, and a desktop logged in to it.</summary>
public sealed class Online : IDisposable
{
    public ApiStub Stub { get; } = new(new[] { "alice:secret" });
    public Desktop Desktop { get; }

    public Online(TimeSpan? accessTokenLifetime = null)
    {
        Stub.AccessTokenLifetime = accessTokenLifetime ?? TimeSpan.FromHours(1);
        Stub.Start();
        Desktop = new Desktop();
        // Blocks on the login call inside the constructor; the Assert message carries the whole
        // login answer when loggedIn is false.
        var state = Desktop.Post("api/login", new { baseUrl = Stub.BaseUrl, username = "alice", password = "secret" }).Result;
        Assert.True((bool)state["loggedIn"]!, state.ToJsonString());
    }

    public void Dispose()
    {
        Desktop.Dispose();
        Stub.Dispose();
    }
}

/// <summary>A server that answers each path with a fixed status and body, for the client's error branches.</summary>
public sealed class Canned : IDisposable
{
    private readonly System.Net.HttpListener _listener = new();
    public string BaseUrl { get; }

    public Canned(Dictionary<string, (int Status, string Body)> routes)
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = $"http://127.0.0.1:{((System.Net.IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var ctx = await _listener.GetContextAsync();
                // Unlisted paths get 404 with an empty body; no content type is set.
                var (status, body) = routes.TryGetValue(ctx.Request.Url!.AbsolutePath, out var r) ? r : (404, "");
                ctx.Response.StatusCode = status;
                var bytes = System.Text.Encoding.UTF8.GetBytes(body);
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}

internal static class Events
{
    public static IEnumerable<JsonObject> OfType(this List<JsonObject> events, string type) => events.Where(e => (string?)e["type"] == type);

    /// <summary>
    /// Joins the delta strings of all events of one type, text by default; events with no delta add
    /// nothing.
    /// </summary>
    public static string Text(this List<JsonObject> events, string type = "text") => string.Concat(events.OfType(type).Select(e => (string?)e["delta"]));

    public static string Json(object o) => JsonSerializer.Serialize(o);

    /// <summary>Runs one of Toolbox.All with its arguments as JSON, as AgentLoop hands them over.</summary>
    public static Task<ToolResult> RunTool(string tool, object args, string workspace = "") =>
        Toolbox.All.Single(t => t.Name == tool).Run(JsonNode.Parse(Json(args))!.AsObject(), new ToolContext { Workspace = workspace }, default);
}
