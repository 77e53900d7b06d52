// Stand-in for the Reverie API server (a new-api style account, group and token service with an
// OpenAI-style /v1 model service), which cannot be reached here. It also stands in for the web
// search page that the agent's `search` tool reads and for GitHub's REST search API (`github`).
// Every answer is computed from the request and this server's own state; the "model" is a small
// rule: a user line "/TOOL ARGS" becomes a call of that tool, tool results get a summary, and any
// other text gets a reply built from that text.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using BigGustave;

namespace ReverieApiStub;

public sealed class ApiStub : IDisposable
{
    private sealed class Account
    {
        public int Id;
        public string Name = "", Password = "";
        public long Quota = 50_000_000, UsedQuota;
        public int RequestCount;
    }

    private sealed record ApiToken(int Id, Account Owner, string Name, string Group, string Key);

    /// <summary>Group name → (description, ratio, models). The model "stub:strict" rejects the optional OpenAI fields.</summary>
    private static readonly Dictionary<string, (string Desc, double Ratio, string[] Models)> Groups = new()
    {
        ["default"] = ("默认分组", 1, new[] { "stub:chat", "stub:strict", "stub:image" }),
        ["vip"] = ("高速分组", 2, new[] { "stub:chat-pro" }),
    };

    private static readonly JsonSerializerOptions Readable = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private static readonly string[] OptionalFields = { "stream_options", "reasoning_effort", "tool_choice" };

    private readonly HttpListener _listener;
    private readonly object _gate = new();
    private readonly Dictionary<string, Account> _accounts = new();
    private readonly Dictionary<string, (Account Owner, DateTime Expires)> _access = new();
    private readonly Dictionary<string, Account> _refresh = new();
    private readonly List<ApiToken> _tokens = new();
    private readonly JsonObject _data;

    public string BaseUrl { get; }
    /// <summary>How long an access token stays valid; the refresh cookie renews it.</summary>
    public TimeSpan AccessTokenLifetime { get; set; } = TimeSpan.FromHours(1);

    public ApiStub(IEnumerable<string> users, int port = 0)
    {
        foreach (var u in users)
        {
            var i = u.IndexOf(':');
            if (i > 0) _accounts[u[..i]] = new Account { Id = _accounts.Count + 1, Name = u[..i], Password = u[(i + 1)..] };
        }
        // Without a port, a free one is taken; one that was only just freed may still be registered
        // by a closed listener, so another is tried (a failed listener cannot be started again).
        for (var attempt = 0; ; attempt++)
        {
            var chosen = port;
            if (chosen == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                chosen = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            BaseUrl = $"http://127.0.0.1:{chosen}";
            _listener = new HttpListener();
            _listener.Prefixes.Add(BaseUrl + "/");
            try { _listener.Start(); break; }
            catch (HttpListenerException) when (port == 0 && attempt < 5) { }
        }
        _data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))!.AsObject();
    }

    public static async Task Main(string[] args)
    {
        var port = 0;
        var users = new List<string>();
        string? ttl = null;
        for (var i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--port") port = int.Parse(args[++i]);
            else if (args[i] == "--user") users.Add(args[++i]);
            else if (args[i] == "--token-ttl") ttl = args[++i];
        }
        using var stub = new ApiStub(users, port);
        if (ttl != null) stub.AccessTokenLifetime = TimeSpan.FromSeconds(int.Parse(ttl));
        stub.Start();
        Console.WriteLine(stub.BaseUrl);
        await Task.Delay(Timeout.Infinite);
    }

    public void Start()
    {
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                _ = Task.Run(() => HandleAsync(ctx));
            }
        });
    }

    public void Dispose()
    {
        try { _listener.Stop(); _listener.Close(); } catch { }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        try
        {
            var path = ctx.Request.Url!.AbsolutePath;
            var body = JsonNode.Parse(await new StreamReader(ctx.Request.InputStream).ReadToEndAsync() is { Length: > 0 } raw ? raw : "{}") as JsonObject ?? new JsonObject();
            if (path.StartsWith("/v1/")) await ModelServiceAsync(ctx, path, body);
            else if (path.StartsWith("/api/")) await Write(ctx, AccountApi(ctx, path, body));
            else await WebAsync(ctx, path);
        }
        catch (Exception ex)
        {
            try { await Write(ctx, (500, new JsonObject { ["success"] = false, ["message"] = ex.Message })); } catch { }
        }
    }

    private static Task Write(HttpListenerContext ctx, (int Status, JsonNode Body) answer) =>
        Send(ctx, answer.Status, "application/json", Encoding.UTF8.GetBytes(answer.Body.ToJsonString(Readable)));

    private static async Task Send(HttpListenerContext ctx, int status, string type, byte[] bytes)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }

    private static (int, JsonNode) Ok(JsonNode? data) => (200, new JsonObject { ["success"] = true, ["message"] = "", ["data"] = data });

    private static (int, JsonNode) Fail(string message, int status = 200) => (status, new JsonObject { ["success"] = false, ["message"] = message });

    private static string NewSecret(string prefix) => prefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    private static JsonObject UserJson(Account a) => new()
    {
        ["id"] = a.Id, ["username"] = a.Name, ["display_name"] = a.Name, ["group"] = "default",
        ["quota"] = a.Quota, ["used_quota"] = a.UsedQuota, ["request_count"] = a.RequestCount,
    };

    private string IssueAccess(Account a)
    {
        var token = NewSecret("at-");
        _access[token] = (a, DateTime.UtcNow + AccessTokenLifetime);
        return token;
    }

    private void IssueRefresh(HttpListenerContext ctx, Account a)
    {
        var cookie = NewSecret("rt-");
        _refresh[cookie] = a;
        ctx.Response.Headers.Add("Set-Cookie", $"new_api_refresh={cookie}; Path=/; HttpOnly");
    }

    private static string Bearer(HttpListenerContext ctx) =>
        ctx.Request.Headers["Authorization"] is { } h && h.StartsWith("Bearer ") ? h[7..].Trim() : "";

    /// <summary>The /api routes: status, login, self, refresh, groups and tokens.</summary>
    private (int, JsonNode) AccountApi(HttpListenerContext ctx, string path, JsonObject body)
    {
        lock (_gate)
        {
            if (path == "/api/status")
                return Ok(new JsonObject { ["system_name"] = "Reverie API (stand-in)", ["quota_per_unit"] = 1_000_000, ["usd_exchange_rate"] = 7.1, ["price"] = 2.5 });
            if (path == "/api/user/login")
            {
                var name = body["username"]?.ToString() ?? "";
                if (!_accounts.TryGetValue(name, out var a) || a.Password != (body["password"]?.ToString() ?? ""))
                    return Fail("用户名或密码错误，或用户已被封禁");
                IssueRefresh(ctx, a);
                return Ok(new JsonObject { ["access_token"] = IssueAccess(a), ["user"] = UserJson(a) });
            }
            if (path == "/api/user/auth/refresh")
            {
                var cookie = ctx.Request.Cookies["new_api_refresh"]?.Value ?? "";
                if (!_refresh.Remove(cookie, out var a)) return Fail("刷新令牌无效，请重新登录", 401);
                IssueRefresh(ctx, a);
                return Ok(new JsonObject { ["access_token"] = IssueAccess(a) });
            }

            if (!_access.TryGetValue(Bearer(ctx), out var session) || session.Expires <= DateTime.UtcNow)
                return Fail("未登录或访问令牌已过期", 401);
            var me = session.Owner;
            if (path == "/api/user/self") return Ok(UserJson(me));
            if (path == "/api/user/self/groups")
                return Ok(new JsonObject(Groups.Select(g => KeyValuePair.Create(g.Key, (JsonNode?)new JsonObject { ["desc"] = g.Value.Desc, ["ratio"] = g.Value.Ratio }))));
            if (path == "/api/token/" && ctx.Request.HttpMethod == "GET")
            {
                var mine = _tokens.Where(t => t.Owner == me)
                    .Select(t => (JsonNode)new JsonObject { ["id"] = t.Id, ["name"] = t.Name, ["group"] = t.Group, ["key"] = t.Key[..6] + "****" });
                return Ok(new JsonObject { ["items"] = new JsonArray(mine.ToArray()), ["total"] = _tokens.Count(t => t.Owner == me) });
            }
            if (path == "/api/token/")
            {
                var group = body["group"]?.ToString() ?? "default";
                if (!Groups.ContainsKey(group)) return Fail($"分组 {group} 不存在");
                _tokens.Add(new ApiToken(_tokens.Count + 1, me, body["name"]?.ToString() ?? "", group, NewSecret("sk-")));
                return Ok(null);
            }
            var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts is ["api", "token", var id, "key"])
                return _tokens.FirstOrDefault(t => t.Id.ToString() == id && t.Owner == me) is { } token
                    ? Ok(new JsonObject { ["key"] = token.Key })
                    : Fail("令牌不存在");
            return Fail("not found", 404);
        }
    }

    private static (int, JsonNode) OpenAiError(int status, string message) =>
        (status, new JsonObject { ["error"] = new JsonObject { ["message"] = message, ["type"] = "invalid_request_error" } });

    /// <summary>The /v1 routes, authorised by a token key and limited to the models of its group.</summary>
    private async Task ModelServiceAsync(HttpListenerContext ctx, string path, JsonObject body)
    {
        ApiToken? token;
        lock (_gate) token = _tokens.FirstOrDefault(t => t.Key == Bearer(ctx));
        if (token is null) { await Write(ctx, OpenAiError(401, "Invalid token")); return; }
        var models = Groups[token.Group].Models;
        if (path == "/v1/models")
        {
            var list = models.Select(m => (JsonNode)new JsonObject { ["id"] = m, ["object"] = "model", ["owned_by"] = m.Split(':')[0] });
            await Write(ctx, (200, new JsonObject { ["object"] = "list", ["data"] = new JsonArray(list.ToArray()) }));
            return;
        }
        var model = body["model"]?.ToString() ?? "";
        if (!models.Contains(model)) { await Write(ctx, OpenAiError(400, $"分组 {token.Group} 下没有模型 {model}")); return; }
        if (path == "/v1/images/generations") await ImageAsync(ctx, body);
        else if (path == "/v1/chat/completions") await ChatAsync(ctx, body, token);
        else await Write(ctx, OpenAiError(404, "not found"));
    }

    private async Task ChatAsync(HttpListenerContext ctx, JsonObject body, ApiToken token)
    {
        var model = body["model"]!.ToString();
        if (model == "stub:strict" && OptionalFields.FirstOrDefault(body.ContainsKey) is { } field)
        {
            await Write(ctx, OpenAiError(400, $"Unsupported parameter: {field}"));
            return;
        }
        var messages = (body["messages"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
        // As the real API does, a tool call that no tool message answers is refused.
        var answered = messages.Select(m => m["tool_call_id"]?.ToString()).ToHashSet();
        if (messages.SelectMany(m => m["tool_calls"] as JsonArray ?? new JsonArray()).Select(c => c?["id"]?.ToString()).FirstOrDefault(id => !answered.Contains(id)) is { } unanswered)
        {
            await Write(ctx, OpenAiError(400, $"tool_call {unanswered} has no tool message"));
            return;
        }
        var (reasoning, content, calls) = Think(messages, body["tools"] as JsonArray, body["reasoning_effort"]?.ToString());
        // Token counts here are a quarter of the character count plus one, where the OpenAI API
        // counts tokenizer tokens; 40 characters of message content give 40 / 4 + 1 = 11 prompt
        // tokens.
        var promptTokens = messages.Sum(m => m["content"]?.ToString().Length ?? 0) / 4 + 1;
        var completionTokens = (reasoning.Length + content.Length + calls.Sum(c => c.Args.Length)) / 4 + 1;
        lock (_gate)
        {
            token.Owner.UsedQuota += (long)((promptTokens + completionTokens) * Groups[token.Group].Ratio);
            token.Owner.RequestCount++;
        }
        var usage = new JsonObject { ["prompt_tokens"] = promptTokens, ["completion_tokens"] = completionTokens, ["total_tokens"] = promptTokens + completionTokens };
        var finish = calls.Count > 0 ? "tool_calls" : "stop";

        if (body["stream"]?.GetValue<bool>() != true)
        {
            var message = new JsonObject { ["role"] = "assistant", ["content"] = content };
            if (reasoning.Length > 0) message["reasoning_content"] = reasoning;
            if (calls.Count > 0) message["tool_calls"] = new JsonArray(calls.Select(c => (JsonNode)CallJson(c.Id, c.Name, c.Args)).ToArray());
            // This completion carries no created timestamp, which the OpenAI API includes in every
            // chat.completion object.
            await Write(ctx, (200, new JsonObject
            {
                ["id"] = NewSecret("chatcmpl-"), ["object"] = "chat.completion", ["model"] = model,
                ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = finish }),
                ["usage"] = usage,
            }));
            return;
        }

        ctx.Response.StatusCode = 200;
        ctx.Response.ContentType = "text/event-stream";
        ctx.Response.SendChunked = true;
        var output = ctx.Response.OutputStream;
        async Task Chunk(JsonObject delta, string? finishReason = null, JsonObject? usageField = null)
        {
            // Chunks here have no id or created field, unlike the OpenAI API, which sends both on
            // every chat.completion.chunk.
            var chunk = new JsonObject
            {
                ["object"] = "chat.completion.chunk", ["model"] = model,
                ["choices"] = usageField is null ? new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = delta, ["finish_reason"] = finishReason }) : new JsonArray(),
            };
            if (usageField is not null) chunk["usage"] = usageField;
            await output.WriteAsync(Encoding.UTF8.GetBytes("data: " + chunk.ToJsonString(Readable) + "\n\n"));
            await output.FlushAsync();
        }
        await Chunk(new JsonObject { ["role"] = "assistant", ["content"] = "" });
        foreach (var piece in Pieces(reasoning)) await Chunk(new JsonObject { ["reasoning_content"] = piece });
        foreach (var piece in Pieces(content)) await Chunk(new JsonObject { ["content"] = piece });
        for (var i = 0; i < calls.Count; i++)
        {
            var head = CallJson(calls[i].Id, calls[i].Name, "");
            head["index"] = i;
            await Chunk(new JsonObject { ["tool_calls"] = new JsonArray(head) });
            foreach (var piece in Pieces(calls[i].Args))
                await Chunk(new JsonObject { ["tool_calls"] = new JsonArray(new JsonObject { ["index"] = i, ["function"] = new JsonObject { ["arguments"] = piece } }) });
        }
        await Chunk(new JsonObject(), finish);
        // This stub always sends the usage chunk; the OpenAI API sends it only when stream_options
        // asks for include_usage.
        await Chunk(new JsonObject(), null, usage);
        await output.WriteAsync(Encoding.UTF8.GetBytes("data: [DONE]\n\n"));
        ctx.Response.Close();
    }

    private static JsonObject CallJson(string id, string name, string args) => new()
    {
        ["id"] = id, ["type"] = "function", ["function"] = new JsonObject { ["name"] = name, ["arguments"] = args },
    };

    private static IEnumerable<string> Pieces(string text)
    {
        // Deltas are cut every 12 characters, so 30 characters stream as 12, 12 and 6, where the
        // OpenAI API streams at token boundaries.
        for (var i = 0; i < text.Length; i += 12) yield return text.Substring(i, Math.Min(12, text.Length - i));
    }

    /// <summary>The stand-in model: reasoning, reply text and tool calls computed from the conversation.</summary>
    private static (string Reasoning, string Content, List<(string Id, string Name, string Args)> Calls) Think(
        List<JsonObject> messages, JsonArray? tools, string? effort)
    {
        var calls = new List<(string, string, string)>();
        var last = messages.LastOrDefault();
        var text = last?["content"]?.ToString() ?? "";
        string content;
        if (last?["role"]?.ToString() == "tool")
        {
            var results = messages.AsEnumerable().Reverse().TakeWhile(m => m["role"]?.ToString() == "tool")
                .Reverse().Select(m => m["content"]?.ToString() ?? "").ToList();
            content = $"共收到 {results.Count} 个工具结果：\n" + string.Join("\n", results.Select(r =>
                "- " + (r.Length > 300 ? r[..300] + "…" : r).Replace("\n", " ")));
        }
        else
        {
            foreach (var line in text.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith('/') && l.Length > 1))
            {
                var space = line.IndexOf(' ');
                var name = space < 0 ? line[1..] : line[1..space];
                var rest = space < 0 ? "" : line[(space + 1)..].Trim();
                JsonObject args;
                if (rest.StartsWith('{')) args = JsonNode.Parse(rest)!.AsObject();
                else
                {
                    var schema = tools?.OfType<JsonObject>().Select(t => t["function"]).FirstOrDefault(f => f?["name"]?.ToString() == name)?["parameters"];
                    var first = schema?["required"]?[0]?.ToString() ?? "input";
                    var isArray = schema?["properties"]?[first]?["type"]?.ToString() == "array";
                    args = rest.Length == 0 ? new JsonObject() : new JsonObject { [first] = isArray ? new JsonArray(rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => (JsonNode)s).ToArray()) : rest };
                }
                calls.Add(("call_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant(), name, args.ToJsonString(Readable)));
            }
            content = calls.Count > 0 ? "" : $"收到：{text.ReplaceLineEndings(" ")}";
        }
        var reasoning = effort is null ? "" : $"（推理强度 {effort}）上一条消息有 {text.Length} 个字符，{(calls.Count > 0 ? $"需要调用 {calls.Count} 个工具" : "直接回答")}。";
        return (reasoning, content, calls);
    }

    private async Task ImageAsync(HttpListenerContext ctx, JsonObject body)
    {
        var prompt = body["prompt"]?.ToString() ?? "";
        var size = (body["size"]?.ToString() ?? "256x256").Split('x');
        // Any WxH size is taken and clamped to 1 to 2048 per side, a missing or unreadable height
        // copies the width ("512" gives 512x512) and an unreadable width gives 256; the OpenAI API
        // answers 400 for sizes outside its fixed list.
        var width = Math.Clamp(int.TryParse(size[0], out var w) ? w : 256, 1, 2048);
        var height = Math.Clamp(size.Length > 1 && int.TryParse(size[1], out var h) ? h : width, 1, 2048);
        // One vertical band per prompt byte, its colour taken from the prompt's hash and that byte.
        var bytes = Encoding.UTF8.GetBytes(prompt.Length > 0 ? prompt : " ");
        var hash = SHA256.HashData(bytes);
        var png = PngBuilder.Create(width, height, false);
        for (var x = 0; x < width; x++)
        {
            var b = bytes[x * bytes.Length / width];
            for (var y = 0; y < height; y++)
                png.SetPixel((byte)(hash[0] ^ b), (byte)(hash[1] + y * 255 / height), (byte)(hash[2] ^ (b * 7)), x, y);
        }
        var image = png.Save();
        var item = new JsonObject { ["b64_json"] = Convert.ToBase64String(image) };
        await Write(ctx, (200, new JsonObject { ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["data"] = new JsonArray(item) }));
    }

    /// <summary>The web search page with the pages it finds, and GitHub-shaped search.</summary>
    private async Task WebAsync(HttpListenerContext ctx, string path)
    {
        var query = ctx.Request.QueryString["q"] ?? "";
        var pages = _data["pages"]!.AsArray().OfType<JsonObject>().ToList();
        if (path == "/html/")
        {
            var html = new StringBuilder("<html><body><div class=\"results\">");
            foreach (var page in Match(pages, query, "title", "text"))
            {
                var target = Uri.EscapeDataString($"{BaseUrl}/pages/{page["slug"]}");
                var text = page["text"]!.ToString();
                html.Append($"<div class=\"result\"><h2><a rel=\"nofollow\" class=\"result__a\" href=\"/l/?uddg={target}&amp;rut=0\">{WebUtility.HtmlEncode(page["title"]!.ToString())}</a></h2>")
                    .Append($"<a class=\"result__snippet\" href=\"/l/?uddg={target}\">{WebUtility.HtmlEncode(text.Length > 120 ? text[..120] + "…" : text)}</a></div>");
            }
            await Send(ctx, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(html.Append("</div></body></html>").ToString()));
            return;
        }
        if (path.StartsWith("/pages/") && pages.FirstOrDefault(p => "/pages/" + p["slug"] == path) is { } found)
        {
            var html = $"<html><head><title>{found["title"]}</title><style>body{{color:#333}}</style><script>var x = 1;</script></head>" +
                       $"<body><h1>{found["title"]}</h1><p>{WebUtility.HtmlEncode(found["text"]!.ToString())}</p></body></html>";
            await Send(ctx, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(html));
            return;
        }
        if (path is "/search/repositories" or "/search/issues")
        {
            var kind = path == "/search/issues" ? "issues" : "repositories";
            // Every match comes back in one answer, ordered by matched-word count, while GitHub
            // pages search results 30 at a time by default and ranks them by best match.
            var items = Match(_data[kind]!.AsArray().OfType<JsonObject>().ToList(), query, "full_name", "title", "description", "body")
                .Select(i => i.DeepClone()).ToArray();
            await Write(ctx, (200, new JsonObject { ["total_count"] = items.Length, ["incomplete_results"] = false, ["items"] = new JsonArray(items) }));
            return;
        }
        await Send(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("not found"));
    }

    /// <summary>Entries holding at least one query word in the given fields, most matched words first.</summary>
    private static IEnumerable<JsonObject> Match(List<JsonObject> entries, string query, params string[] fields)
    {
        // Words holding ':' are dropped, so GitHub qualifiers such as repo: or is:open filter
        // nothing here, while GitHub applies them.
        var words = query.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => !w.Contains(':')).ToList();
        return entries
            .Select(e => (e, score: words.Count(w => fields.Any(f => e[f]?.ToString().ToLowerInvariant().Contains(w) == true))))
            .Where(x => x.score > 0)
            .OrderByDescending(x => x.score)
            .Select(x => x.e);
    }
}
