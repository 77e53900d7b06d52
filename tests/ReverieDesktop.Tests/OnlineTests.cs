/*
 * Runs the app against a live API stub through Online, which pairs a Stub with a Desktop, and
 * checks that login, state, the saved catalog, token renewal and logout work end to end. It also
 * checks streamed chat events, tool calls that need permission, plan mode, abort, models with
 * special behaviour, and image planning and generation. Chat sends one message and returns the
 * streamed events as JSON objects, which OfType filters by type and Text joins into answer text.
 * The last two tests swap the stub for Canned, a server that gives fixed status and body pairs per
 * path, to check how NewApiClient turns failures into ApiException.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace ReverieDesktop.Tests;

public class OnlineTests
{
    [Fact]
    public async Task Login_state_catalog_restart_renewal_and_logout()
    {
        // The two-second span passed here is waited out further down, so the refresh step runs
        // after that span has passed.
        using var o = new Online(TimeSpan.FromSeconds(2));
        var d = o.Desktop;
        // A wrong password gives an error in the body, yet the state below still names alice, so a
        // failed login leaves the existing login in place.
        var wrong = await d.Post("api/login", new { baseUrl = o.Stub.BaseUrl, username = "alice", password = "nope" });
        Assert.Contains("密码错误", (string?)wrong["error"]);

        var state = await d.Get("api/state");
        Assert.Equal("alice", (string?)state["user"]!["username"]);
        Assert.Contains(state["groups"]!.AsArray(), g => g!["models"]!.AsArray().Any(m => (string?)m!["id"] == "stub:chat"));

        // A restart starts from config.json alone: the catalog is there before any request.
        var restarted = new AppService(new AppStore());
        // A new AppService over a new AppStore knows nothing of the running desktop, so finding
        // stub:image in its groups shows the catalog was saved to config.json.
        Assert.Contains(restarted.BuildState().Groups, g => g.Models.Any(m => m.Id == "stub:image"));

        // An expired access token is renewed with the refresh cookie.
        var oldToken = d.Service.Store.Config.AccessToken;
        // Waits 2.5 s, longer than the 2 s given to Online, so the access token read just before
        // is stale when refresh is posted.
        await Task.Delay(2500);
        var refreshed = await d.Post("api/refresh", new { });
        Assert.Equal("alice", (string?)refreshed["user"]!["username"]);
        Assert.NotEqual(oldToken, d.Service.Store.Config.AccessToken);

        var after = await d.Post("api/logout", new { });
        Assert.False((bool)after["loggedIn"]!);
        // After logout the saved config holds an empty access token, which a fresh AppStore read
        // confirms.
        Assert.Equal("", new AppStore().Config.AccessToken);
    }

    [Fact]
    public async Task Chat_streams_reasoning_text_usage_and_gets_a_title()
    {
        using var o = new Online();
        var d = o.Desktop;
        var id = await d.NewSession();
        // Text() must give exactly the stub's echo of the prompt, and the reasoning text must
        // contain medium, so reasoning and answer text arrive as separate event kinds.
        var events = await d.Chat(id, "hello agent");
        Assert.Equal("收到：hello agent", events.Text());
        Assert.Contains("medium", events.Text("reasoning"));
        Assert.Single(events.OfType("usage"));
        Assert.Single(events.OfType("done"));
        // A single done event with no error field marks a clean finish, and the later tests use
        // the same check.
        Assert.Null(events.OfType("done").Single()["error"]);

        var session = await d.Get($"api/sessions/{id}");
        Assert.Equal(new[] { "user", "assistant" }, session["messages"]!.AsArray().Select(m => (string?)m!["role"]));
        Assert.NotEqual("新会话", (string?)session["title"]);
        // The stored title must equal the last title event, so the session title can change during
        // the chat and the final event wins.
        Assert.Equal((string?)events.OfType("title").Last()["title"], (string?)session["title"]);
    }

    [Fact]
    public async Task Tool_calls_ask_permission_and_run_only_when_allowed()
    {
        using var o = new Online();
        var d = o.Desktop;
        var ws = Directory.CreateTempSubdirectory("reverie-chat").FullName;
        var id = await d.NewSession(ws);
        // Called for every streamed event. Only permission events are answered, by posting the
        // request id back with allow set to true or false.
        async Task Answer(JsonObject e, bool allow)
        {
            if ((string?)e["type"] == "permission")
                await d.Post("api/permission", new { id = (string?)e["request"]!["id"], allow });
        }

        // A /bash message here leads to a bash tool call, as the permission detail shows, and
        // denying it gives a failed tool result and creates no file.
        var denied = await d.Chat(id, "/bash touch denied.txt", onEvent: e => Answer(e, false));
        Assert.Equal("touch denied.txt", (string?)denied.OfType("permission").Single()["request"]!["detail"]);
        Assert.False((bool)denied.OfType("tool-result").Single()["ok"]!);
        Assert.False(File.Exists(Path.Combine(ws, "denied.txt")));

        var allowed = await d.Chat(id, "/bash echo ran > allowed.txt", onEvent: e => Answer(e, true));
        Assert.Single(allowed.OfType("permission-closed"));
        Assert.True((bool)allowed.OfType("tool-result").Single()["ok"]!);
        Assert.True(File.Exists(Path.Combine(ws, "allowed.txt")));
        // The answer after an approved call names the count of tool results, 1 in this case.
        Assert.Contains("1 个工具结果", allowed.Text());

        var todos = await d.Chat(id, """/todo {"todos":[{"content":"写测试","status":"pending"}]}""");
        Assert.Equal("写测试", (string?)todos.OfType("todos").Single()["todos"]![0]!["content"]);

        var stored = (await d.Get($"api/sessions/{id}"))["messages"]!.AsArray();
        Assert.Equal(3, stored.Count(m => (string?)m!["role"] == "tool"));
    }

    [Fact]
    public async Task Plan_mode_refuses_mutating_tools()
    {
        using var o = new Online();
        var d = o.Desktop;
        var ws = Directory.CreateTempSubdirectory("reverie-plan").FullName;
        // autoApprove is on, so no permission prompt stops the write; the failed result comes from
        // plan mode alone.
        await d.Post("api/settings", new { mode = "plan", autoApprove = true });
        var events = await d.Chat(await d.NewSession(ws), """/write {"file_path":"x.txt","content":"x"}""");
        Assert.False((bool)events.OfType("tool-result").Single()["ok"]!);
        Assert.False(File.Exists(Path.Combine(ws, "x.txt")));
    }

    [Fact]
    public async Task Abort_ends_a_running_chat()
    {
        using var o = new Online();
        var d = o.Desktop;
        // autoApprove skips the permission prompt, so tool-start is reached without any answer
        // from the test.
        await d.Post("api/settings", new { autoApprove = true });
        var id = await d.NewSession();
        var events = await d.Chat(id, "/bash sleep 30", onEvent: async e =>
        {
            // The abort is posted as soon as the tool starts, so the sleep 30 command is stopped
            // long before it would finish.
            if ((string?)e["type"] == "tool-start") await d.Post("api/abort", new { sessionId = id });
        });
        // The final event reports cancelled, and IsRunning is false right after Chat returns, so
        // no run is left behind for the session.
        Assert.True((bool)events.Last()["cancelled"]!);
        Assert.False(d.Service.IsRunning(id));
        // The stopped call has its result stored, so the session can go on.
        Assert.Null((await d.Chat(id, "go on")).OfType("done").Single()["error"]);
    }

    [Fact]
    public async Task A_model_that_rejects_optional_fields_still_answers()
    {
        using var o = new Online();
        // The stub:strict model must still answer with the normal echo and end without an error.
        var events = await o.Desktop.Chat(await o.Desktop.NewSession(), "strict please", "stub:strict");
        Assert.Equal("收到：strict please", events.Text());
        Assert.Null(events.OfType("done").Single()["error"]);
    }

    [Fact]
    public async Task A_model_without_a_token_is_reported()
    {
        using var o = new Online();
        var events = await o.Desktop.Chat(await o.Desktop.NewSession(), "hi", "other:model");
        // A model with no token yields exactly one event, and that event carries the error instead
        // of a stream.
        Assert.Contains("没有可用令牌", (string?)events.Single()["error"]);
    }

    [Fact]
    public async Task Images_are_planned_generated_saved_and_served()
    {
        using var o = new Online();
        var d = o.Desktop;
        // Planning returns a prompt built from the request text, here checked to contain 橘猫.
        var plan = await d.Post("api/image/plan", new { request = "橘猫", imageModel = "stub:image" });
        Assert.Contains("橘猫", (string?)plan["prompt"]);

        var id = await d.NewSession();
        // Generating saves the image under AppService.ImagesDir and returns a message whose
        // meta.file names the saved file.
        var made = await d.Post("api/image/generate", new { sessionId = id, request = "狐狸", prompt = "a red fox", imageModel = "stub:image", size = "64x32" });
        var file = (string)made["message"]!["meta"]!["file"]!;
        Assert.True(File.Exists(Path.Combine(AppService.ImagesDir, file)));

        var png = await d.Http.GetByteArrayAsync($"api/images/{file}");
        // The bytes served must start with the PNG signature. Bytes 16 to 19 hold the big-endian
        // IHDR width, which must be 64 from the requested size 64x32.
        Assert.Equal("\x89PNG", Encoding.Latin1.GetString(png, 0, 4));
        Assert.Equal(64, (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19]);
        var messages = (await d.Get($"api/sessions/{id}"))["messages"]!.AsArray();
        Assert.Equal("image", (string?)messages.Last()!["role"]);
        // The session title is taken from the request text, 狐狸, not from the English prompt.
        Assert.Equal("狐狸", (string?)made["sessionTitle"]);
    }

    [Fact]
    public async Task Client_maps_http_errors_rate_limits_and_unsuccessful_answers()
    {
        // Each path gets a fixed status and body, one for each failure kind that NewApiClient has
        // to map.
        using var server = new Canned(new()
        {
            ["/api/status"] = (500, """{"error":{"message":"boom"}}"""),
            ["/api/user/self"] = (429, "{}"),
            ["/api/user/self/groups"] = (200, """{"success":false,"message":"无权访问"}"""),
            ["/api/token/"] = (502, "Bad Gateway"),
        });
        // Disposing one client leaves the shared connections to every other client.
        new NewApiClient(server.BaseUrl).Dispose();
        // This client is created after another client was disposed above, and it still reaches the
        // server.
        var client = new NewApiClient(server.BaseUrl, "t");
        var e500 = await Assert.ThrowsAsync<ApiException>(() => client.StatusAsync());
        // A JSON error body gives its message together with the HTTP status, here boom and 500.
        Assert.Equal(("boom", 500), (e500.Message, e500.Status));
        var limited = await Assert.ThrowsAsync<ApiException>(() => client.SelfAsync());
        // A 429 gets a fixed rate-limit message in place of the empty body.
        Assert.Equal(("请求过于频繁，已被服务器限流，请稍后再试", 429), (limited.Message, limited.Status));
        var unsuccessful = await Assert.ThrowsAsync<ApiException>(() => client.GroupsAsync());
        // A 200 reply with success set to false still throws, using the server's message and
        // status 0.
        Assert.Equal(("无权访问", 0), (unsuccessful.Message, unsuccessful.Status));
        // A non-JSON body such as the 502 text becomes the exception message as it stands.
        Assert.Equal("Bad Gateway", (await Assert.ThrowsAsync<ApiException>(() => client.TokensAsync())).Message);
    }

    [Fact]
    public async Task Login_is_refused_when_the_token_belongs_to_another_account()
    {
        // Login succeeds for alice, but the self lookup with the returned token names a different
        // user.
        using var server = new Canned(new()
        {
            ["/api/user/login"] = (200, """{"success":true,"data":{"access_token":"t","user":{"username":"alice"}}}"""),
            ["/api/user/self"] = (200, """{"success":true,"data":{"username":"mallory"}}"""),
        });
        using var d = new Desktop();
        var answer = await d.Post("api/login", new { baseUrl = server.BaseUrl, username = "alice", password = "x" });
        Assert.Contains("账号校验失败", (string?)answer["error"]);
        // The mismatch is reported as an account check error, and the desktop is left logged out.
        Assert.False(d.Service.LoggedIn);
    }
}
