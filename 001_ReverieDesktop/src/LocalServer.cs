using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace ReverieDesktop;

/// <summary>
/// Serves the embedded SPA (wwwroot) and a small REST API over loopback.
/// </summary>
public sealed class LocalServer : IDisposable
{
    /// <summary>
    /// Replaced with a fresh listener on every bind attempt in Start; the initial instance is the
    /// one Dispose stops only if Start was never called.
    /// </summary>
    private HttpListener _listener = new();
    private readonly AppService _service;
    private readonly string _root;
    /// <summary>
    /// Created once binding succeeds; the accept loop checks it each turn and Dispose cancels it.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Assigned only after a successful bind, so it stays 0 until Start returns.
    /// </summary>
    public int Port { get; private set; }
    /// <summary>
    /// Receives the raw action string posted to /api/window; when null the request still answers
    /// ok.
    /// </summary>
    public Action<string>? WindowAction { get; set; }

    public LocalServer(AppService service, string wwwroot)
    {
        _service = service;
        _root = wwwroot;
    }

    public void Start()
    {
        // Pick a free port in a friendly range, retry if taken.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            // This tries up to 20 random ports in the range 41900 to 45899; the 20th failure
            // rethrows. Each try uses a new listener, because one whose Start failed is disposed.
            var port = Random.Shared.Next(41900, 45900);
            try
            {
                _listener = new HttpListener();
                _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                _listener.Start();
                Port = port;
                break;
            }
            catch (HttpListenerException) { if (attempt == 19) throw; }
        }
        // The loop is started fire-and-forget, so Start returns as soon as the port is bound.
        _cts = new CancellationTokenSource();
        _ = Task.Run(LoopAsync);
    }

    /// <summary>
    /// Exits when the listener stops, the token is cancelled, or GetContextAsync throws, which is
    /// how Dispose ends it.
    /// </summary>
    private async Task LoopAsync()
    {
        while (_listener.IsListening && _cts?.IsCancellationRequested == false)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            // Not awaited, so a slow request such as a chat stream never blocks accepting the next
            // connection.
            _ = Task.Run(() => HandleAsync(ctx));
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        try
        {
            var req = ctx.Request;
            var path = req.Url?.AbsolutePath ?? "/";

            // Runs before the CORS headers are written, so a foreign page's preflight gets 403
            // rather than allow headers; static files skip this check.
            if ((req.HttpMethod == "OPTIONS" || path.StartsWith("/api/")) && IsCrossOrigin(req))
            {
                ctx.Response.StatusCode = 403;
                ctx.Response.Close();
                return;
            }

            // A same-origin preflight gets 204 with CORS headers and no body.
            if (req.HttpMethod == "OPTIONS")
            {
                WriteCors(ctx);
                ctx.Response.StatusCode = 204;
                ctx.Response.Close();
                return;
            }

            if (path.StartsWith("/api/"))
            {
                WriteCors(ctx);
                await HandleApiAsync(ctx, path).ConfigureAwait(false);
                return;
            }

            await ServeStaticAsync(ctx, path).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The response may already be closed or half written, for example after a chat stream;
            // any failure writing the 500 body is swallowed.
            try
            {
                if (ctx.Response.OutputStream.CanWrite)
                {
                    var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { error = ex.Message }, Json));
                    ctx.Response.StatusCode = 500;
                    ctx.Response.ContentType = "application/json";
                    await ctx.Response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
                    ctx.Response.Close();
                }
            }
            catch { /* ignore */ }
        }
    }

    private static string OwnOrigin(HttpListenerRequest req)
    {
        return req.Url?.GetLeftPart(UriPartial.Authority) ?? "";
    }

    private static bool IsCrossOrigin(HttpListenerRequest req)
    {
        var origin = req.Headers["Origin"];
        if (!string.IsNullOrEmpty(origin) &&
            !string.Equals(origin.TrimEnd('/'), OwnOrigin(req), StringComparison.OrdinalIgnoreCase))
            return true;
        var site = req.Headers["Sec-Fetch-Site"];
        return string.Equals(site, "cross-site", StringComparison.OrdinalIgnoreCase)
            || string.Equals(site, "same-site", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Allow-Origin echoes the server's own origin rather than the caller's, so browsers permit
    /// only pages served by this listener.
    /// </summary>
    private static void WriteCors(HttpListenerContext ctx)
    {
        ctx.Response.Headers["Access-Control-Allow-Origin"] = OwnOrigin(ctx.Request);
        ctx.Response.Headers["Vary"] = "Origin";
        ctx.Response.Headers["Access-Control-Allow-Headers"] = "Content-Type, Authorization";
        ctx.Response.Headers["Access-Control-Allow-Methods"] = "GET, POST, DELETE, OPTIONS";
        ctx.Response.Headers["Cache-Control"] = "no-store";
    }

    /// <summary>
    /// Reads the whole body as UTF-8 and never throws on bad input: blank text, malformed JSON or a
    /// non-object such as an array all become an empty object, so handlers see absent keys as null
    /// and use their defaults.
    /// </summary>
    private async Task<JsonObject> BodyAsync(HttpListenerContext ctx)
    {
        using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
        var raw = await reader.ReadToEndAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(raw)) return new JsonObject();
        try { return (JsonNode.Parse(raw) as JsonObject) ?? new JsonObject(); }
        catch { return new JsonObject(); }
    }

    /// <summary>
    /// Closes the response after writing, so a handler must call it once and return; property names
    /// are camel-cased through Json.
    /// </summary>
    private static async Task JsonAsync(HttpListenerContext ctx, object? payload, int status = 200)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, Json);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
        ctx.Response.Close();
    }

    /// <summary>
    /// Dispatches on the exact path; only /api/sessions and /api/sessions/{id} branch on the HTTP
    /// method, all other routes act on any method. Exceptions from the service come back as an
    /// error object with status 200, so clients must check for an error field.
    /// </summary>
    private async Task HandleApiAsync(HttpListenerContext ctx, string path)
    {
        var method = ctx.Request.HttpMethod;
        try
        {
            switch (path)
            {
                case "/api/state":
                    await JsonAsync(ctx, await _service.EnsureCatalogAsync().ConfigureAwait(false), 200); return;

                case "/api/login":
                {
                    var body = await BodyAsync(ctx);
                    var state = await _service.LoginAsync(
                        body?["baseUrl"]?.ToString() ?? "",
                        body?["username"]?.ToString() ?? "",
                        body?["password"]?.ToString() ?? "").ConfigureAwait(false);
                    await JsonAsync(ctx, state); return;
                }

                case "/api/logout":
                    _service.Logout();
                    await JsonAsync(ctx, _service.BuildState()); return;

                case "/api/refresh":
                    await JsonAsync(ctx, await _service.RefreshAsync(true).ConfigureAwait(false));
                    return;

                case "/api/sessions":
                    // POST creates a session; any other method lists the stored sessions.
                    if (method == "POST")
                    {
                        var body = await BodyAsync(ctx);
                        // The workspace falls back to the configured one when the body omits it or
                        // sends an empty string; model and mode always come from the current
                        // config.
                        var session = new Session
                        {
                            Workspace = string.IsNullOrEmpty(body?["workspace"]?.ToString()) ? _service.Store.Config.Workspace : body!["workspace"]!.ToString(),
                            Model = _service.Store.Config.Model,
                            Mode = _service.Store.Config.Mode,
                        };
                        _service.Store.SaveSession(session);
                        await JsonAsync(ctx, session);
                    }
                    else
                    {
                        await JsonAsync(ctx, _service.Store.ListSessions());
                    }
                    return;

                case "/api/settings":
                {
                    var body = await BodyAsync(ctx);
                    // GetValue throws when effort or autoApprove holds a value of the wrong type;
                    // the catch below turns that into an error response. Keys that are absent are
                    // passed on as null.
                    var effort = body?["effort"] is { } el ? (int?)el.GetValue<int>() : null;
                    _service.UpdateSettings(
                        body?["model"]?.ToString(),
                        body?["mode"]?.ToString(),
                        body?["autoApprove"] is { } al ? al.GetValue<bool>() : null,
                        effort,
                        body?["workspace"]?.ToString(),
                        body?["theme"]?.ToString(),
                        body?["uiScale"]?.ToString());
                    await JsonAsync(ctx, _service.BuildState());
                    return;
                }

                case "/api/image/plan":
                {
                    var body = await BodyAsync(ctx);
                    var requestPrompt = body?["request"]?.ToString() ?? "";
                    var imageModel = body?["imageModel"]?.ToString() ?? "";
                    var prompt = await _service.PlanImagePromptAsync(requestPrompt, imageModel).ConfigureAwait(false);
                    await JsonAsync(ctx, new { prompt });
                    return;
                }

                case "/api/image/generate":
                {
                    var body = await BodyAsync(ctx);
                    var sessionId = body?["sessionId"]?.ToString() ?? "";
                    var session = _service.Store.LoadSession(sessionId);
                    // A missing session gets the error object with status 200, unlike the 404 used
                    // by chat and session lookup.
                    if (session is null) { await JsonAsync(ctx, new { error = "会话不存在" }); return; }

                    var requestPrompt = body?["request"]?.ToString() ?? "";
                    var imagePrompt = body?["prompt"]?.ToString() ?? "";
                    var imageModel = body?["imageModel"]?.ToString() ?? "";
                    // Defaults to 1024x1024 when the body omits a size.
                    var size = body?["size"]?.ToString() ?? "1024x1024";
                    var msg = await _service.GenerateImageAsync(
                            session, requestPrompt, imagePrompt, imageModel, size)
                        .ConfigureAwait(false);
                    await JsonAsync(ctx, new { message = msg, sessionTitle = session.Title });
                    return;
                }

                case "/api/fs/list":
                    // A missing query parameter becomes an empty path, which FsList treats as the
                    // home folder.
                    await JsonAsync(ctx, FsList(ctx.Request.QueryString["path"] ?? ""));
                    return;

                case "/api/fs/drives":
                    await JsonAsync(ctx, DriveInfo.GetDrives()
                        .Where(d => d.IsReady)
                        .Select(d => new { name = d.Name.TrimEnd('\\'), path = d.RootDirectory.FullName, label = d.VolumeLabel })
                        .ToList());
                    return;

                case "/api/pick-folder":
                {
                    var picked = _service.PickFolder();
                    await JsonAsync(ctx, new { path = picked ?? "", state = _service.BuildState() }); return;
                }

                case "/api/abort":
                {
                    var body = await BodyAsync(ctx);
                    _service.Abort(body?["sessionId"]?.ToString() ?? "");
                    await JsonAsync(ctx, new { ok = true }); return;
                }

                case "/api/permission":
                {
                    var body = await BodyAsync(ctx);
                    _service.ResolvePermission(
                        body?["id"]?.ToString() ?? "",
                        body?["allow"] is { } a && a.GetValue<bool>());
                    await JsonAsync(ctx, new { ok = true }); return;
                }

                case "/api/window":
                {
                    var body = await BodyAsync(ctx);
                    WindowAction?.Invoke(body?["action"]?.ToString() ?? "");
                    await JsonAsync(ctx, new { ok = true }); return;
                }

                case "/api/chat":
                    await ChatAsync(ctx).ConfigureAwait(false);
                    return;

                default:
                    if (path.StartsWith("/api/images/"))
                    {
                        // Generated images are served back from the image directory.
                        var fileName = Path.GetFileName(
                            Uri.UnescapeDataString(path["/api/images/".Length..]));
                        var file = Path.Combine(AppService.ImagesDir, fileName);
                        if (!File.Exists(file)) { ctx.Response.StatusCode = 404; ctx.Response.Close(); return; }
                        var bytes = await File.ReadAllBytesAsync(file).ConfigureAwait(false);
                        ctx.Response.StatusCode = 200;
                        ctx.Response.ContentType = "image/png";
                        ctx.Response.Headers["Cache-Control"] = "public, max-age=86400";
                        ctx.Response.ContentLength64 = bytes.Length;
                        await ctx.Response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
                        ctx.Response.Close();
                        return;
                    }
                    if (path.StartsWith("/api/sessions/"))
                    {
                        // Everything after the prefix is the id, unescaped; DELETE answers ok
                        // after the store call, any other method loads and returns the session or
                        // 404.
                        var id = path["/api/sessions/".Length..];
                        if (method == "DELETE")
                        {
                            _service.Store.DeleteSession(id);
                            await JsonAsync(ctx, new { ok = true }); return;
                        }
                        var session = _service.Store.LoadSession(id);
                        if (session is null) { await JsonAsync(ctx, new { error = "会话不存在" }, 404); return; }
                        await JsonAsync(ctx, session); return;
                    }
                    await JsonAsync(ctx, new { error = "not found" }, 404); return;
            }
        }
        catch (ApiException ex) { await JsonAsync(ctx, new { error = ex.Message }); }
        catch (Exception ex) { await JsonAsync(ctx, new { error = ex.Message }); }
    }

    /// <summary>
    /// Resolves the folder to list through a fallback chain: blank path becomes home (or the
    /// current directory if home is empty), an unparseable path becomes home, and a missing folder
    /// becomes its drive root if that exists, otherwise home. E.g. D:\gone\x with D:\ present lists
    /// D:\.
    /// </summary>
    private static object FsList(string path)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var target = string.IsNullOrWhiteSpace(path) ? (string.IsNullOrEmpty(home) ? Environment.CurrentDirectory : home) : path;
        try { target = Path.GetFullPath(target); } catch { target = home; }
        if (!Directory.Exists(target))
        {
            var root = Path.GetPathRoot(target);
            target = (!string.IsNullOrEmpty(root) && Directory.Exists(root)) ? root : home;
        }
        var dirs = new List<object>();
        try
        {
            // Sorted case-insensitively; hidden, system, $-prefixed and System Volume Information
            // folders are skipped, and at most 400 entries are returned.
            foreach (var d in Directory.EnumerateDirectories(target).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            {
                var info = new DirectoryInfo(d);
                if (info.Attributes.HasFlag(FileAttributes.Hidden) || info.Attributes.HasFlag(FileAttributes.System)) continue;
                var name = info.Name;
                if (name.StartsWith("$") || name.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase)) continue;
                var hasChildren = false;
                // hasChildren stays false when the subfolder can't be read, so an access error
                // never drops the entry itself.
                try { hasChildren = info.EnumerateDirectories().Any(); } catch { }
                dirs.Add(new { name, path = info.FullName, hasChildren });
                if (dirs.Count >= 400) break;
            }
        }
        catch { /* unreadable */ }
        // Empty at a drive root, which has no parent.
        var parent = Directory.GetParent(target)?.FullName ?? "";
        return new
        {
            path = target,
            parent,
            dirs,
            drives = DriveInfo.GetDrives().Where(d => d.IsReady)
                .Select(d => new { name = d.Name.TrimEnd('\\'), path = d.RootDirectory.FullName, label = d.VolumeLabel })
                .ToList(),
        };
    }


    /// <summary>
    /// Validation errors are sent as plain JSON before any stream header is written, because once
    /// the event stream starts the status can no longer change. A non-empty model in the body is
    /// saved to config before the run and stays as the default afterwards.
    /// </summary>
    private async Task ChatAsync(HttpListenerContext ctx)
    {
        var body = await BodyAsync(ctx);
        var sessionId = body?["sessionId"]?.ToString() ?? "";
        var text = body?["text"]?.ToString() ?? "";
        var model = body?["model"]?.ToString();

        var session = _service.Store.LoadSession(sessionId);
        if (session is null)
        {
            await JsonAsync(ctx, new { error = "会话不存在" }, 404);
            return;
        }
        if (string.IsNullOrWhiteSpace(text))
        {
            await JsonAsync(ctx, new { error = "消息不能为空" });
            return;
        }
        if (!string.IsNullOrEmpty(model))
        {
            _service.Store.Config.Model = model;
            _service.Store.Save();
        }

        ctx.Response.StatusCode = 200;
        ctx.Response.ContentType = "text/event-stream; charset=utf-8";
        ctx.Response.Headers["Cache-Control"] = "no-cache, no-transform";
        ctx.Response.Headers["X-Accel-Buffering"] = "no";
        // Chunked encoding lets each event be flushed as it is produced without a known total
        // length.
        ctx.Response.SendChunked = true;
        var stream = ctx.Response.OutputStream;
        var gate = new object();
        var closed = false;

        // Frames each payload as a server-sent event, data: followed by JSON and a blank line. The
        // lock keeps concurrent calls from interleaving bytes, and the first write failure sets
        // closed so later events are dropped quietly while the run carries on.
        void Write(Dictionary<string, object?> payload)
        {
            lock (gate)
            {
                if (closed) return;
                try
                {
                    var json = JsonSerializer.Serialize(payload, Json);
                    var bytes = Encoding.UTF8.GetBytes("data: " + json + "\n\n");
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush();
                }
                catch { closed = true; }
            }
        }

        try
        {
            // The stream is not tied to a token here, so a client disconnect does not stop the
            // run; /api/abort is the route that calls Abort.
            await _service.RunChatAsync(session, text, Write, CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            // Runs on success and on failure alike: the [DONE] marker is sent only if the stream
            // is still writable, and closed is set so no late Write can follow it.
            lock (gate)
            {
                if (!closed)
                {
                    try
                    {
                        var done = Encoding.UTF8.GetBytes("data: [DONE]\n\n");
                        stream.Write(done, 0, done.Length);
                        stream.Flush();
                    }
                    catch { /* ignore */ }
                    closed = true;
                }
            }
            try { ctx.Response.Close(); } catch { /* ignore */ }
        }
    }

    private async Task ServeStaticAsync(HttpListenerContext ctx, string path)
    {
        // The root path maps to index.html.
        var rel = path.TrimStart('/');
        if (string.IsNullOrEmpty(rel)) rel = "index.html";
        // GetFullPath collapses .. segments, and the result must start with the full web root, so
        // /../x gets 403.
        var full = Path.GetFullPath(Path.Combine(_root, rel.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(Path.GetFullPath(_root), StringComparison.OrdinalIgnoreCase))
        {
            ctx.Response.StatusCode = 403;
            ctx.Response.Close();
            return;
        }
        // Paths with no file behind them, such as /settings, get index.html so the app's own
        // router can handle them.
        if (!File.Exists(full)) full = Path.Combine(_root, "index.html");   // SPA fallback
        if (!File.Exists(full))
        {
            ctx.Response.StatusCode = 404;
            ctx.Response.Close();
            return;
        }

        var ext = Path.GetExtension(full).ToLowerInvariant();
        ctx.Response.ContentType = ext switch
        {
            ".html" => "text/html; charset=utf-8",
            ".js" => "text/javascript; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".json" => "application/json; charset=utf-8",
            ".svg" => "image/svg+xml",
            ".png" => "image/png",
            ".jpeg" or ".jpg" => "image/jpeg",
            ".woff2" => "font/woff2",
            ".woff" => "font/woff",
            ".ttf" => "font/ttf",
            ".ico" => "image/x-icon",
            _ => "application/octet-stream",
        };
        // HTML is never cached so a new build loads at once; other assets may be cached for an
        // hour.
        ctx.Response.Headers["Cache-Control"] = ext == ".html" ? "no-store" : "public, max-age=3600";
        var bytes = await File.ReadAllBytesAsync(full).ConfigureAwait(false);
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
        ctx.Response.Close();
    }

    /// <summary>
    /// Cancelling first makes the loop's condition false; stopping the listener makes the pending
    /// GetContextAsync throw so the loop returns.
    /// </summary>
    public void Dispose()
    {
        try { _cts?.Cancel(); _listener.Stop(); _listener.Close(); } catch { }
    }

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}
