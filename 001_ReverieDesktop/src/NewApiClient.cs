/*
 * Wraps one process-wide HttpClient to talk to a server's user API (login, session refresh,
 * groups, tokens) and to its /v1 endpoints for model lists, chat and image generation. JSON API
 * calls go through Build, which adds Accept, User-Agent, the refresh cookie and a bearer token,
 * and then SendAsync, which turns transport errors, non-2xx codes and a false "success" field into
 * ApiException and captures any new refresh cookie. AccessToken and RefreshCookie are per-instance
 * state shared by these calls: LoginAsync and RefreshSessionAsync set the token, and any response
 * may replace the cookie. The chat and image methods build their own requests with a
 * caller-supplied secret key and send no cookie. Str and Num read loosely typed JSON values with
 * fallbacks.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ReverieDesktop;

/// <summary>
/// Reverie 官方服务（new-api）的客户端：流式对话、文生图、用户与令牌管理。
/// </summary>
public sealed class NewApiClient : IDisposable
{
    // 静态共享，跨请求复用连接池；
    // PooledConnectionLifetime 保证 DNS 变更时能重新解析。
    private static readonly HttpClient Http;

    /// <summary>
    /// Build, ChatOnceAsync and the image requests send this header; ChatStreamAsync does not add
    /// it.
    /// </summary>
    private const string UserAgent = "ReverieDesktop/1.0 (Windows)";

    public string BaseUrl { get; private set; }
    /// <summary>
    /// Build uses this as the bearer token when no explicit token is passed; an empty value means
    /// no Authorization header.
    /// </summary>
    public string AccessToken { get; set; } = "";
    /// <summary>new_api_refresh 刷新令牌（HttpOnly Cookie），从响应的 Set-Cookie 捕获。</summary>
    public string RefreshCookie { get; set; } = "";

    /// <summary>
    /// Runs once per process, so every instance shares one handler and its connection pool.
    /// </summary>
    static NewApiClient()
    {
        // With UseCookies off, the shared handler keeps no cookie jar. The refresh cookie lives in
        // each instance's RefreshCookie and is written into requests by hand, so separate
        // instances do not share sessions.
        var handler = new SocketsHttpHandler
        {
            // 连接池中连接的生命周期
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            // 响应 gzip/deflate 透明解压
            AutomaticDecompression = DecompressionMethods.All,
            ConnectTimeout = TimeSpan.FromSeconds(15),
            UseCookies = false,
            AllowAutoRedirect = true,
        };
        // The 90-second Timeout applies to each SendAsync. With ResponseHeadersRead it stops
        // counting once headers arrive, so ChatStreamAsync bounds the body read with its own
        // 10-minute token instead.
        Http = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(90)
        };
    }

    /// <param name="baseUrl">服务器地址</param>
    /// <param name="accessToken">可选：登录返回的访问令牌，用于 /api/user 接口</param>
    public NewApiClient(string baseUrl, string accessToken = "")
    {
        // Every path is later appended to BaseUrl, so it must be normalized before any request is
        // built.
        BaseUrl = Normalize(baseUrl);
        AccessToken = accessToken ?? "";
    }

    public static string Normalize(string? url)
    {
        // Null, empty or whitespace-only input falls back to the built-in default server.
        string s = string.IsNullOrWhiteSpace(url) ? "https://chat-hub.example" : url.Trim();
        if (!s.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            s = "https://" + s;
        return s.TrimEnd('/');
    }

    /// <summary>
    /// Callers pass a path that starts with "/" and may include a query string, such as
    /// "/api/token/?p=0&amp;size=100".
    /// </summary>
    private HttpRequestMessage Build(string path, HttpMethod method, string? token, object? body)
    {
        var req = new HttpRequestMessage(method, BaseUrl + path);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        req.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
        // Once captured, the refresh cookie goes out on every JSON API request, not only on the
        // refresh call.
        if (!string.IsNullOrEmpty(RefreshCookie))
            req.Headers.TryAddWithoutValidation("Cookie", "new_api_refresh=" + RefreshCookie);
        // A null token means "use AccessToken"; an explicit value such as a secret key in
        // ModelsAsync overrides it, and an empty string sends no Authorization header.
        var t = token ?? AccessToken;
        if (!string.IsNullOrEmpty(t))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", t);
        if (body != null)
        {
            // Anonymous objects serialize with property names exactly as written, so callers use
            // snake_case members to get the server's keys; new { } sends "{}".
            string json = JsonSerializer.Serialize(body);
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }
        return req;
    }

    private async Task<JsonNode?> SendAsync(string path, HttpMethod method, string? token = null,
        object? body = null, CancellationToken ct = default)
    {
        using var req = Build(path, method, token, body);
        HttpResponseMessage res;
        try
        {
            res = await Http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the caller's token was not cancelled, so the cancellation came
            // from the client timeout; cancellation by the caller propagates unchanged.
            throw new ApiException("请求超时，请检查服务器地址与网络");
        }
        catch (HttpRequestException e)
        {
            throw new ApiException("无法连接服务器：" + e.Message);
        }
        // Declared after the try because res is assigned inside it; this disposes the response
        // when the method exits.
        using var _ = res;

        // Captured before the status check, so a failing response can still update the stored
        // cookie.
        CaptureRefreshCookie(res);
        string text = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        JsonNode? obj = null;
        // Parse failures are swallowed and obj stays null, so a non-JSON body such as an HTML
        // error page still reaches the message fallback below.
        try { if (!string.IsNullOrWhiteSpace(text)) obj = JsonNode.Parse(text); } catch { }

        if (!res.IsSuccessStatusCode)
        {
            // The message is taken from top-level "message", then "error.message", then the first
            // 300 characters of the body, or "HTTP 502" for a 502 with an empty body.
            string? msg = obj?["message"]?.GetValue<string>()
                          ?? obj?["error"]?["message"]?.GetValue<string>()
                          ?? (string.IsNullOrWhiteSpace(text) ? $"HTTP {(int)res.StatusCode}" : text[..Math.Min(text.Length, 300)]);
            // HTTP 429：接口级限流，与“余额不足”无关
            if (res.StatusCode == HttpStatusCode.TooManyRequests)
                msg = "请求过于频繁，已被服务器限流，请稍后再试";
            throw new ApiException(msg, (int)res.StatusCode);
        }
        // new_api 风格：{"success": false, "message": "..."}
        if (obj is JsonObject o && o["success"] is JsonValue sv
            && sv.TryGetValue<bool>(out bool ok) && !ok)
        {
            // This handles a 2xx response whose body reports failure; no status code is attached
            // here.
            string? msg = o["message"]?.GetValue<string>();
            throw new ApiException(msg ?? "请求失败");
        }
        // Returns the whole root node; callers read their own "data" member from it.
        return obj;
    }

    private void CaptureRefreshCookie(HttpResponseMessage res)
    {
        // Each matching Set-Cookie value keeps only the part before the first ';' and the text
        // after the first '='; "new_api_refresh=abc; Path=/; HttpOnly" stores "abc".
        if (!res.Headers.TryGetValues("Set-Cookie", out var cookies)) return;
        foreach (var raw in cookies)
        {
            if (!raw.StartsWith("new_api_refresh=", StringComparison.OrdinalIgnoreCase)) continue;
            var val = raw.Split(';')[0];
            var eq = val.IndexOf('=');
            if (eq < 0) continue;
            var v = val[(eq + 1)..].Trim();
            // An empty value, such as a clearing cookie, leaves the stored cookie unchanged; if
            // several match, the last non-empty one wins.
            if (v.Length > 0) RefreshCookie = v;
        }
    }

    /// <summary>用刷新 Cookie 换取新的访问令牌（AccessToken 过期时的静默续期）。</summary>
    public async Task<string> RefreshSessionAsync(CancellationToken ct = default)
    {
        // Passing a null token still sends the current, possibly expired AccessToken; the request
        // depends on the refresh cookie Build attaches, and the body is "{}".
        var c = (await SendAsync("/api/user/auth/refresh", HttpMethod.Post, null, new { }, ct)
            .ConfigureAwait(false))?["data"];
        var t = Str(c?["access_token"]) ?? "";
        if (string.IsNullOrEmpty(t))
            throw new ApiException("会话刷新失败，请重新登录");
        // Later Build calls pick up the new token with no further action from callers.
        AccessToken = t;
        return t;
    }

    /// <summary>读取服务器元信息（无需令牌）。</summary>
    public async Task<ServerMeta?> StatusAsync(string? baseUrl = null, CancellationToken ct = default)
    {
        // The baseUrl argument only labels the returned ServerMeta; the request always goes to
        // this instance's BaseUrl. Missing fields fall back to the defaults below.
        var data = (await SendAsync("/api/status", HttpMethod.Get, null, null, ct).ConfigureAwait(false))?["data"];
        if (data == null) return null;
        return new ServerMeta
        {
            BaseUrl = baseUrl ?? BaseUrl,
            SystemName = Str(data["system_name"]) ?? "Reverie API",
            QuotaPerUnit = Num(data["quota_per_unit"], 500_000),
            UsdExchangeRate = Num(data["usd_exchange_rate"], 7.3),
            Price = Num(data["price"], 7.3)
        };
    }

    /// <summary>登录，返回访问令牌与用户信息。</summary>
    public async Task<(string Token, UserInfo User)> LoginAsync(string username, string password,
        CancellationToken ct = default)
    {
        // SendAsync captures any refresh cookie from this response, which RefreshSessionAsync
        // later depends on.
        var data = (await SendAsync("/api/user/login", HttpMethod.Post,
            null, new { username, password }, ct).ConfigureAwait(false))?["data"];
        string token = Str(data?["access_token"]) ?? "";
        if (string.IsNullOrEmpty(token))
            throw new ApiException("登录失败：服务器未返回访问令牌");
        // The token is stored before the user is parsed, so it stays set even if user parsing then
        // throws.
        AccessToken = token;
        return (token, ParseUser(data?["user"]) ?? throw new ApiException("无法解析用户信息"));
    }

    /// <summary>读取当前登录用户（需要访问令牌）。</summary>
    public async Task<UserInfo> SelfAsync(CancellationToken ct = default)
    {
        var data = (await SendAsync("/api/user/self", HttpMethod.Get, null, null, ct).ConfigureAwait(false))?["data"];
        return ParseUser(data) ?? throw new ApiException("无法读取账号信息");
    }

    /// <summary>读取用户可用的分组及其倍率。</summary>
    public async Task<Dictionary<string, (string Desc, double Ratio)>> GroupsAsync(CancellationToken ct = default)
    {
        // Each property of the "data" object becomes one entry, with a missing ratio read as 1; a
        // non-object "data" yields an empty dictionary.
        var groups = new Dictionary<string, (string, double)>();
        var data = (await SendAsync("/api/user/self/groups", HttpMethod.Get, null, null, ct).ConfigureAwait(false))?["data"];
        if (data is JsonObject o)
        {
            foreach (var kv in o)
            {
                var g = kv.Value;
                groups[kv.Key] = (Str(g?["desc"]) ?? "", Num(g?["ratio"], 1));
            }
        }
        return groups;
    }

    /// <summary>读取当前账号的令牌列表。</summary>
    public async Task<List<JsonObject>> TokensAsync(CancellationToken ct = default)
    {
        var list = new List<JsonObject>();
        // Reads only the first page of at most 100 tokens; entries that are not objects are
        // skipped.
        var data = (await SendAsync("/api/token/?p=0&size=100", HttpMethod.Get, null, null, ct).ConfigureAwait(false))?["data"]?["items"];
        if (data is JsonArray arr)
            foreach (var t in arr)
                if (t is JsonObject o) list.Add(o);
        return list;
    }

    /// <summary>创建或更新指定分组的令牌，返回令牌 ID（用于配置别名）。</summary>
    public async Task<int> EnsureTokenAsync(string group, string name, CancellationToken ct = default)
    {
        // A token matches only when both name and group are equal; the first match wins, and a
        // missing id comes back as 0.
        foreach (var t in await TokensAsync(ct).ConfigureAwait(false))
        {
            if ((Str(t["name"]) ?? "") == name && (Str(t["group"]) ?? "") == group)
                return (int)Num(t["id"], 0);
        }
        // The new token has unlimited quota, never expires (expired_time -1), and has no model or
        // IP limits.
        var body = new
        {
            name,
            remain_quota = 0,
            expired_time = -1,
            unlimited_quota = true,
            model_limits_enabled = false,
            model_limits = "",
            allow_ips = "",
            group
        };
        await SendAsync("/api/token/", HttpMethod.Post, null, body, ct).ConfigureAwait(false);
        // The creation response is not read for an id, so the list is fetched again; if the new
        // token is not on the first page of 100, the exception below is thrown.
        foreach (var t in await TokensAsync(ct).ConfigureAwait(false))
        {
            if ((Str(t["name"]) ?? "") == name && (Str(t["group"]) ?? "") == group)
                return (int)Num(t["id"], 0);
        }
        throw new ApiException("令牌创建成功但无法读取令牌 ID");
    }

    /// <summary>读取令牌的完整密钥（调用接口需要）。</summary>
    public async Task<string> TokenKeyAsync(int tokenId, CancellationToken ct = default)
    {
        var data = (await SendAsync($"/api/token/{tokenId}/key", HttpMethod.Post, null, new { }, ct).ConfigureAwait(false))?["data"];
        return Str(data?["key"]) ?? throw new ApiException("无法读取令牌密钥");
    }

    /// <summary>读取某个令牌密钥可用的模型列表（/v1/models）。</summary>
    public async Task<List<string>> ModelsAsync(string secretKey, CancellationToken ct = default)
    {
        var list = new List<string>();
        // The secret key replaces AccessToken as the bearer; entries without an "id" are skipped.
        var data = (await SendAsync("/v1/models", HttpMethod.Get, secretKey, null, ct).ConfigureAwait(false))?["data"];
        if (data is JsonArray arr)
            foreach (var m in arr)
            {
                string? id = Str(m?["id"]);
                if (!string.IsNullOrEmpty(id)) list.Add(id);
            }
        return list;
    }

    /// <summary>
    /// 流式对话（chat/completions）。data-only SSE：每个 data 行都是一个 chunk JSON，直至结束。
    /// </summary>
    public async Task ChatStreamAsync(string secretKey, JsonObject payload,
        Action<JsonElement> onData, CancellationToken ct = default)
    {
        // This request bypasses Build, so it sends no cookie. The payload is sent as given, so the
        // caller must set any "stream" flag.
        var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/v1/chat/completions");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secretKey);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
        req.Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json");

        // 流式对话可能耗时很久，给 10 分钟上限（连接/头部阶段仍有默认超时）
        using var sseCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source cancels when the caller cancels or after 10 minutes, whichever comes
        // first.
        sseCts.CancelAfter(TimeSpan.FromMinutes(10));

        HttpResponseMessage res;
        try
        {
            // ResponseHeadersRead returns as soon as headers arrive, so chunks can be read while
            // the body is still being produced.
            res = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, sseCts.Token).ConfigureAwait(false);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // Covers both the client timeout and the 10-minute limit; cancellation while reading
            // the body below is not caught and propagates as OperationCanceledException.
            throw new ApiException("连接模型服务超时");
        }
        catch (HttpRequestException e)
        {
            throw new ApiException("无法连接模型服务：" + e.Message);
        }
        using var _ = res;

        if (!res.IsSuccessStatusCode)
        {
            string body = await res.Content.ReadAsStringAsync(sseCts.Token).ConfigureAwait(false);
            string msg = body;
            try
            {
                var o = JsonNode.Parse(body);
                // Unlike SendAsync, "error.message" is preferred over top-level "message" here;
                // the result is cut to 400 characters.
                msg = o?["error"]?["message"]?.GetValue<string>() ?? o?["message"]?.GetValue<string>() ?? body;
            }
            catch { }
            throw new ApiException(msg[..Math.Min(msg.Length, 400)], (int)res.StatusCode);
        }

        string? contentType = res.Content.Headers.ContentType?.MediaType;
        await using var stream = await res.Content.ReadAsStreamAsync(sseCts.Token).ConfigureAwait(false);
        using var reader = new StreamReader(stream, Encoding.UTF8);

        if (contentType?.Contains("event-stream", StringComparison.OrdinalIgnoreCase) == true)
        {
            while (true)
            {
                string? line = await reader.ReadLineAsync(sseCts.Token).ConfigureAwait(false);
                if (line == null) break;
                // Blank lines and ":" comment lines are skipped, and a "data:" prefix is removed;
                // any other line is tried as JSON as it stands, so "event: x" fails to parse and
                // is dropped.
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith(":")) continue;
                if (line.StartsWith("data:", StringComparison.Ordinal))
                    line = line[5..].Trim();
                // "[DONE]" ends the loop early; otherwise reading stops when the server closes the
                // stream.
                if (line == "[DONE]") break;
                // Only JsonException is swallowed, so a malformed line is skipped, while any other
                // exception, including one thrown by onData, stops the stream.
                try
                {
                    using var doc = JsonDocument.Parse(line);
                    // Clone lets the element outlive the disposed JsonDocument after the callback
                    // returns.
                    onData(doc.RootElement.Clone());
                }
                catch (JsonException) { }
            }
        }
        else
        {
            // 非 event-stream 响应：按整段 JSON 处理
            string rest = await reader.ReadToEndAsync(sseCts.Token).ConfigureAwait(false);
            // The whole body goes to onData once; a parse error here is not caught.
            if (!string.IsNullOrWhiteSpace(rest))
            {
                using var doc = JsonDocument.Parse(rest);
                onData(doc.RootElement.Clone());
            }
        }
    }

    /// <summary>非流式对话，返回首条回复文本。</summary>
    public async Task<string> ChatOnceAsync(string secretKey, JsonObject payload, CancellationToken ct = default)
    {
        // Transport errors are not wrapped in ApiException here, unlike SendAsync.
        var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/v1/chat/completions");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secretKey);
        req.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
        // This overwrites "stream" on the caller's own payload object, which stays changed after
        // the call.
        payload["stream"] = false;
        req.Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json");
        using HttpResponseMessage res = await Http.SendAsync(req, ct).ConfigureAwait(false);
        string body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode)
            throw new ApiException(body[..Math.Min(body.Length, 300)], (int)res.StatusCode);
        var root = JsonNode.Parse(body);
        // Returns the first choice's message content, or "" when any part of that path is missing.
        return root?["choices"]?[0]?["message"]?["content"]?.GetValue<string>() ?? "";
    }

    /// <summary>文生图：返回图片字节。优先尝试返回 base64 图片的接口。</summary>
    public async Task<byte[]> GenerateImageAsync(string secretKey, string model, string prompt, string? size,
        CancellationToken ct = default)
    {
        // HTTP and format problems come back as an error string rather than an exception, so the
        // caller can retry in the other format.
        async Task<(byte[]? Bytes, string Error)> Attempt(bool base64)
        {
            var body = new JsonObject
            {
                ["model"] = model,
                ["prompt"] = prompt,
                ["n"] = 1
            };
            // A blank size or "auto" leaves "size" out and lets the server pick.
            if (!string.IsNullOrWhiteSpace(size) && size != "auto") body["size"] = size;
            if (base64) body["response_format"] = "b64_json";

            var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/v1/images/generations");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secretKey);
            req.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
            req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            using HttpResponseMessage res = await Http.SendAsync(req, ct).ConfigureAwait(false);
            string text = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode)
                return (null, text[..Math.Min(text.Length, 300)]);

            JsonNode? root;
            try { root = JsonNode.Parse(text); }
            catch { return (null, "生图接口返回了无法解析的数据"); }

            var item = root?["data"]?[0];
            if (item == null)
                return (null, root?["error"]?["message"]?.GetValue<string>() ?? "生图接口未返回图片");

            string? b64 = item["b64_json"]?.GetValue<string>();
            if (!string.IsNullOrEmpty(b64))
            {
                // Strips a data-URI prefix up to the first comma, so "data:image/png;base64,AAAA"
                // becomes "AAAA"; invalid base64 throws FormatException from the next line.
                if (b64.Contains(',')) b64 = b64[(b64.IndexOf(',') + 1)..];
                return (Convert.FromBase64String(b64), "");
            }
            string? url = item["url"]?.GetValue<string>();
            if (!string.IsNullOrEmpty(url))
                return (await Http.GetByteArrayAsync(url, ct).ConfigureAwait(false), "");
            return (null, "生图接口未返回可用的图片数据");
        }

        // Asks for base64 first, then retries once without response_format whatever caused the
        // failure; the second error is reported unless it is empty.
        var first = await Attempt(true).ConfigureAwait(false);
        if (first.Bytes != null) return first.Bytes;

        var second = await Attempt(false).ConfigureAwait(false);
        if (second.Bytes != null) return second.Bytes;
        throw new ApiException(second.Error.Length > 0 ? second.Error : first.Error);
    }

    // The shared HttpClient lives as long as the process; an instance holds nothing of its own.
    public void Dispose() { }

    // ---------- JSON 读取辅助 ----------
    private static string? Str(JsonNode? node)
    {
        // Strings are returned as they are; other scalar values become their JSON text without
        // quotes (42 becomes "42", true becomes "true"). Objects, arrays and missing nodes give
        // null.
        if (node is JsonValue v)
        {
            if (v.TryGetValue<string>(out string? s)) return s;
            return v.ToJsonString().Trim('"');
        }
        return null;
    }

    /// <summary>
    /// Tries a double, then a long, then a numeric string, so "1.5" gives 1.5; anything else,
    /// including a missing node, returns the fallback.
    /// </summary>
    private static double Num(JsonNode? node, double fallback)
    {
        if (node is JsonValue v)
        {
            if (v.TryGetValue<double>(out double d)) return d;
            if (v.TryGetValue<long>(out long l)) return l;
            if (v.TryGetValue<string>(out string? s) && double.TryParse(s, out double parsed)) return parsed;
        }
        return fallback;
    }

    /// <summary>
    /// A non-object gives null, which callers turn into an ApiException. The display name falls
    /// back to the username when missing or empty, a missing group becomes "default", and numbers
    /// are truncated by the casts.
    /// </summary>
    private static UserInfo? ParseUser(JsonNode? data)
    {
        if (data is not JsonObject o) return null;
        return new UserInfo
        {
            Id = (int)Num(o["id"], 0),
            Username = Str(o["username"]) ?? "",
            DisplayName = Str(o["display_name"]) is { Length: > 0 } d ? d : Str(o["username"]) ?? "",
            Group = Str(o["group"]) ?? "default",
            Quota = (long)Num(o["quota"], 0),
            UsedQuota = (long)Num(o["used_quota"], 0),
            RequestCount = (int)Num(o["request_count"], 0)
        };
    }
}
