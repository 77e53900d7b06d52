/*
 * Drives the desktop app's local HTTP server through the Desktop test helper and checks what it
 * answers: the session API, settings with clamped effort, config that keeps its access token out
 * of the plain file, static files with an index fallback, refusal of cross-origin API calls, port
 * exhaustion on Start, folder listing with the folder picker, and the built program run as a child
 * process. Each test that uses Desktop disposes it with using, so each gets its own server. Get
 * and Post return parsed JSON, while Http is used directly wherever a test needs the status code
 * or headers.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace ReverieDesktop.Tests;

public class LocalServerTests
{
    [Fact]
    public async Task Sessions_are_created_listed_opened_and_deleted()
    {
        using var d = new Desktop();
        // A new session echoes back the workspace it was given and gets an id that the later calls
        // use, and its title starts as 新会话.
        var created = await d.Post("api/sessions", new { workspace = "/tmp/ws" });
        var id = (string)created["id"]!;
        Assert.Equal("新会话", (string?)created["title"]);

        var list = (await d.Get("api/sessions")).AsArray();
        Assert.Contains(list, s => (string?)s!["id"] == id && (string?)s["workspace"] == "/tmp/ws");
        Assert.Equal(id, (string?)(await d.Get($"api/sessions/{id}"))["id"]);

        // Deleting is checked twice: the session is gone from the list, and fetching it by id now
        // gives 404 rather than an empty body.
        await d.Http.DeleteAsync($"api/sessions/{id}");
        Assert.DoesNotContain((await d.Get("api/sessions")).AsArray(), s => (string?)s!["id"] == id);
        Assert.Equal(HttpStatusCode.NotFound, (await d.Http.GetAsync($"api/sessions/{id}")).StatusCode);
    }

    [Fact]
    public async Task Settings_are_saved_and_effort_is_clamped()
    {
        using var d = new Desktop();
        // Effort 9 comes back as 4 and, further down, -3 comes back as 0, so the server clamps
        // effort into 0..4 instead of rejecting the request.
        var state = await d.Post("api/settings", new { mode = "plan", effort = 9, autoApprove = true, workspace = "/w", theme = "light", uiScale = "custom" });
        Assert.Equal(4, (int)state["effort"]!);
        Assert.Equal("plan", (string?)state["mode"]);
        Assert.True((bool)state["autoApprove"]!);
        Assert.Equal("light", (string?)state["theme"]);
        Assert.Equal("custom", (string?)state["uiScale"]);
        // This post sends only effort, and the reply still parses, so the other settings saved by
        // the first post are left alone.
        Assert.Equal(0, (int)(await d.Post("api/settings", new { effort = -3 }))["effort"]!);
        // A fresh AppStore reads from disk, so seeing plan here shows that the settings were
        // saved, not just held in memory.
        Assert.Equal("plan", new AppStore().Config.Mode);
    }

    [Fact]
    public void Config_round_trips_with_catalog_and_protected_token()
    {
        var store = new AppStore();
        store.Config.AccessToken = "at-secret";
        // The catalog holds one group named default with TokenId 3, and SetGroupToken then stores
        // key sk-1 under that group name.
        store.Config.Catalog = new() { new GroupInfo { Name = "default", TokenId = 3, Models = { new ModelInfo { Id = "stub:chat", Group = "default", Vendor = "stub" } } } };
        store.SetGroupToken("default", 3, "sk-1");

        // The file is read straight after SetGroupToken, with no other save call, so that call has
        // written config.json, and the access token must not appear in it as plain text.
        var raw = File.ReadAllText(Path.Combine(AppStore.RootDir, "config.json"));
        Assert.DoesNotContain("at-secret", raw);

        // Loading through a new AppStore must give back the token, the catalog and the group key,
        // so whatever hides the token on disk can be reversed.
        var loaded = new AppStore().Config;
        Assert.Equal("at-secret", loaded.AccessToken);
        Assert.Equal("stub:chat", loaded.Catalog.Single().Models.Single().Id);
        Assert.Equal("sk-1", loaded.GroupTokens["default"].Key);
    }

    [Fact]
    public async Task Static_files_fall_back_to_index_and_cross_origin_api_calls_are_refused()
    {
        using var d = new Desktop();
        // The files are written into d.Root after the server has started, so they are looked up on
        // each request rather than cached at start.
        File.WriteAllText(Path.Combine(d.Root, "index.html"), "<html>app</html>");
        File.WriteAllText(Path.Combine(d.Root, "app.js"), "let a;");

        var js = await d.Http.GetAsync("app.js");
        Assert.Equal("text/javascript", js.Content.Headers.ContentType?.MediaType);
        // A path with no matching file gets the contents of index.html, which lets client-side
        // routes load the app.
        Assert.Equal("<html>app</html>", await d.Http.GetStringAsync("some/client/route"));

        var cross = new HttpRequestMessage(HttpMethod.Get, "api/sessions");
        // A request carrying a foreign Origin header gets 403 on an API path, and it is refused
        // before the sessions handler runs.
        cross.Headers.Add("Origin", "http://evil.example");
        Assert.Equal(HttpStatusCode.Forbidden, (await d.Http.SendAsync(cross)).StatusCode);
    }

    [Fact]
    public void Start_tries_twenty_ports_and_then_rethrows_the_listener_error()
    {
        var taken = new List<System.Net.Sockets.TcpListener>();
        // Binds every loopback port it can from 41900 to 45899. Ports already in use throw
        // SocketException and are skipped, since they are unavailable either way.
        for (var port = 41900; port < 45900; port++)
        {
            var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, port);
            try { l.Start(); taken.Add(l); } catch (System.Net.Sockets.SocketException) { }
        }
        try
        {
            using var server = new LocalServer(new AppService(new AppStore()), Path.GetTempPath());
            // With the ports taken, Start must throw the HttpListenerException from the listener
            // rather than wrap it or report success.
            Assert.Throws<HttpListenerException>(server.Start);
        }
        finally { taken.ForEach(l => l.Stop()); }
    }

    [Fact]
    public async Task Folder_listing_shows_visible_subfolders_and_the_picker_sets_the_workspace()
    {
        using var d = new Desktop();
        var dir = Directory.CreateTempSubdirectory("reverie-fs").FullName;
        Directory.CreateDirectory(Path.Combine(dir, "b", "inner"));
        Directory.CreateDirectory(Path.Combine(dir, "a"));
        // The folder named $skip is created to check that it is left out of the listing.
        Directory.CreateDirectory(Path.Combine(dir, "$skip"));

        var list = await d.Get("api/fs/list?path=" + Uri.EscapeDataString(dir));
        Assert.Equal(dir, (string?)list["path"]);
        Assert.Equal(Path.GetDirectoryName(dir), (string?)list["parent"]);
        var dirs = list["dirs"]!.AsArray().Select(x => ((string)x!["name"]!, (bool)x["hasChildren"]!)).ToList();
        // Only a and b are listed, in name order. b reports hasChildren true because of its inner
        // folder, while a is empty and reports false.
        Assert.Equal(new[] { ("a", false), ("b", true) }, dirs);

        // The host's native picker, when it has one, sets the workspace.
        d.Service.FolderPicker = () => dir;
        // The pick-folder reply wraps the updated app state, so the new workspace is read from
        // state.workspace.
        Assert.Equal(dir, (string?)(await d.Post("api/pick-folder", new { }))["state"]!["workspace"]);
    }

    [Fact]
    public async Task Program_prints_its_address_serves_the_page_and_api_and_ends_on_close()
    {
        // Runs the built ReverieDesktop.dll under dotnet with the temporary home as its working
        // folder, and redirects stdout so the program's first line can be read.
        var psi = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = TempHome.Dir };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ReverieDesktop.dll"));
        using var program = System.Diagnostics.Process.Start(psi)!;
        // The first line printed must be the loopback address with its port, and every later
        // request is sent to that address.
        var address = await program.StandardOutput.ReadLineAsync();
        Assert.Matches(@"^http://127\.0\.0\.1:\d+/$", address);
        using var http = new HttpClient { BaseAddress = new Uri(address!) };
        Assert.Contains("ReverieDesktop", await http.GetStringAsync("/"));
        Assert.StartsWith("[", await http.GetStringAsync("api/sessions"));
        // A close action posted to api/window must make the process exit. WaitForExit returns
        // false if it is still running after 10 s.
        await http.PostAsync("api/window", new StringContent("""{"action":"close"}"""));
        Assert.True(program.WaitForExit(10_000));
    }
}
