/*
 * Manages the desktop app's state on top of an AppStore and a NewApiClient. It logs in and
 * cross-checks identity, builds a per-group model catalog with one cached API key per group, runs
 * chat turns and image generation, and brokers tool-permission prompts. Login and RefreshAsync
 * replace Client and _groups. Most other methods look a model up in _groups to find the group
 * whose key can call it, so a catalog must be loaded or restored from config before chats or
 * images can run. Running chats are tracked by session id and pending approvals by request id, so
 * the UI can abort or answer them from separate calls.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ReverieDesktop;

/// 业务核心：登录、模型目录、聊天运行、对话命名、生图、权限审批。
public sealed class AppService
{
    public AppStore Store { get; }
    /// <summary>
    /// Replaced on login, logout and every refresh, so code holding an older instance keeps that
    /// instance's token.
    /// </summary>
    public NewApiClient Client { get; private set; }
    /// <summary>
    /// Supplied by the host UI; when it is null or returns empty, PickFolder leaves the workspace
    /// unchanged.
    /// </summary>
    public Func<string?>? FolderPicker { get; set; }

    private UserInfo? _user;
    private List<GroupInfo> _groups = new();
    private ServerMeta? _meta;
    /// <summary>
    /// MinValue makes the first EnsureCatalogAsync treat the catalog as stale.
    /// </summary>
    private DateTime _lastRefresh = DateTime.MinValue;
    /// <summary>
    /// One linked cancellation source per running session id; its presence is what IsRunning
    /// reports and what rejects a second concurrent run of the same session.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _running = new();
    /// <summary>
    /// Pending approval waits keyed by request id, completed either by ResolvePermission or by
    /// cancellation of the run.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> _permissions = new();

    public AppService(AppStore store)
    {
        Store = store;
        Client = new NewApiClient(store.Config.BaseUrl, store.Config.AccessToken)
        { RefreshCookie = store.Config.RefreshToken };
        if (store.Config.Catalog.Count > 0) _groups = store.Config.Catalog; // 离线也有模型可选
        if (!string.IsNullOrEmpty(store.Config.AccessToken))
            _user = new UserInfo { Username = store.Config.Username, DisplayName = store.Config.Username };
    }

    public bool LoggedIn => !string.IsNullOrEmpty(Store.Config.AccessToken);

    /// 登录后再次核对「当前身份」：必须与登录返回的账号一致，防止登录时串到别人 Token
    public async Task<AuthState> LoginAsync(string baseUrl, string username, string password)
    {
        var normalized = NewApiClient.Normalize(baseUrl);
        // A fresh client with no token is used, so a failed login or identity mismatch leaves
        // Client and the stored config untouched; config is overwritten only after the check
        // passes.
        var client = new NewApiClient(normalized, "");
        var (token, user) = await client.LoginAsync(username, password);
        client.AccessToken = token;
        var actual = await client.SelfAsync().ConfigureAwait(false); // 身份核对：/api/user/self 返回的才是真相
        var claimed = user?.Username ?? "";
        // The check is skipped when either name is empty, so only two present, differing names
        // fail.
        if (!string.IsNullOrEmpty(claimed) && !string.IsNullOrEmpty(actual.Username) && claimed != actual.Username)
            throw new ApiException($"账号校验失败：登录返回 {claimed}，实际身份 {actual.Username}", 0);

        Store.Config.BaseUrl = normalized;
        Store.Config.AccessToken = token;
        Store.Config.RefreshToken = client.RefreshCookie;
        Store.Config.Username = username;
        // Group tokens belong to the previous account; they are cleared so RefreshAsync recreates
        // them under the new one.
        Store.Config.GroupTokens.Clear();
        Store.Save();
        Client = client;
        // RefreshAsync rebuilds Client from the stored config, so the refresh token saved just
        // above is the one carried forward.
        await RefreshAsync(force: true).ConfigureAwait(false);
        return BuildState();
    }

    public void Logout()
    {
        Store.Config.AccessToken = "";
        Store.Config.RefreshToken = "";
        Store.Config.Username = "";
        Store.Config.GroupTokens.Clear();
        Store.Save();
        _user = null;
        // Only the in-memory catalog is cleared; Store.Config.Catalog is kept and will be restored
        // by the constructor on the next start.
        _groups = new List<GroupInfo>();
        Client = new NewApiClient(Store.Config.BaseUrl, "");
    }

    public void UpdateSettings(string? model, string? mode, bool? autoApprove, int? effort, string? workspace, string? theme, string? uiScale = null)
    {
        // Null or empty arguments keep the current setting, except workspace, where an empty
        // string clears it; effort is clamped, e.g. 7 becomes 4 and -1 becomes 0.
        if (!string.IsNullOrEmpty(model)) Store.Config.Model = model;
        if (!string.IsNullOrEmpty(mode)) Store.Config.Mode = mode;
        if (autoApprove != null) Store.Config.AutoApprove = autoApprove.Value;
        if (effort != null) Store.Config.Effort = Math.Clamp(effort.Value, 0, 4);
        if (workspace != null) Store.Config.Workspace = workspace;
        if (!string.IsNullOrEmpty(theme)) Store.Config.Theme = theme;
        if (!string.IsNullOrEmpty(uiScale)) Store.Config.UiScale = uiScale;
        Store.Save();
    }

    public string? PickFolder()
    {
        var dir = FolderPicker?.Invoke();
        if (!string.IsNullOrEmpty(dir))
        {
            Store.Config.Workspace = dir;
            Store.Save();
        }
        return dir;
    }

    /// 刷新模型目录：按分组 Token 拉可用模型；同时刷新服务器状态与当前身份。
    public async Task<AuthState> RefreshAsync(bool force = false, CancellationToken ct = default)
    {
        // When logged out, returns the current state without any network call.
        if (!LoggedIn) return BuildState();
        var baseUrl = Store.Config.BaseUrl;
        // Rebuilt from the stored config so that tokens renewed by GuardAsync or set by login are
        // the ones used.
        Client = new NewApiClient(baseUrl, Store.Config.AccessToken) { RefreshCookie = Store.Config.RefreshToken };
        // Not wrapped in GuardAsync, so a failure here propagates and aborts the whole refresh.
        _meta = await Client.StatusAsync(baseUrl, ct).ConfigureAwait(false);
        _user = await GuardAsync(() => Client.SelfAsync(ct)).ConfigureAwait(false);
        var groups = await GuardAsync(() => Client.GroupsAsync(ct)).ConfigureAwait(false);

        var result = new List<GroupInfo>();
        foreach (var (name, meta) in groups)
        {
            var previous = Store.Config.Catalog.FirstOrDefault(c => c.Name == name);
            var gi = new GroupInfo { Name = name, Desc = meta.Desc, Ratio = meta.Ratio };
            try
            {
                // 每个分组复用服务器上的令牌，并拉取完整 Key
                int tokenId;
                // A cached entry supplies the token id; without one, the server token for this
                // group is ensured and its full key fetched and cached.
                var cached = Store.GetGroupToken(name);
                if (cached != null) tokenId = cached.TokenId;
                else tokenId = await GuardAsync(() => Client.EnsureTokenAsync(name, "ReverieDesktop", ct)).ConfigureAwait(false);
                var key = cached?.Key;
                if (string.IsNullOrEmpty(key))
                {
                    key = await GuardAsync(() => Client.TokenKeyAsync(tokenId, ct)).ConfigureAwait(false); // 不入日志
                    Store.SetGroupToken(name, tokenId, key);
                }
                gi.TokenId = tokenId;
                var ids = await Client.ModelsAsync(key, ct).ConfigureAwait(false);
                foreach (var id in ids)
                {
                    // Vendor is the text before the first colon, e.g. "cn:model-x" gives "cn"; ids
                    // without a colon get "api".
                    var vendor = id.Contains(':') ? id.Split(':')[0] : "api";
                    gi.Models.Add(new ModelInfo { Id = id, Group = name, Vendor = vendor });
                }
                // An empty model list from the server keeps the previous models instead of wiping
                // the group.
                if (ids.Count == 0 && previous != null && previous.Models.Count > 0)
                    gi.Models = previous.Models;
            }
            catch (Exception ex)
            {
                gi.Error = ex.Message;
                if (previous != null && previous.Models.Count > 0)
                {
                    gi.Models = previous.Models; // 列表拉/拼不出就留着上次的模型清单
                    gi.TokenId = previous.TokenId;
                }
                // 缓存的令牌被服务器判废 → 丢弃重建（绝不自动退回别账号的 Token）
                if ((ex.Message ?? "").Contains("Invalid token") || (ex.Message ?? "").Contains("令牌") || (ex.Message ?? "").Contains("无权"))
                {
                    Store.Config.GroupTokens.Remove(name);
                    Store.Save();
                }
            }
            result.Add(gi);
        }
        // 只保留能拉到模型清单或出错的分组
        _groups = result.Where(g => g.Models.Count > 0 || g.Error != null).ToList();

        _lastRefresh = DateTime.UtcNow;
        var known = _groups.SelectMany(g => g.Models).Select(m => m.Id).ToHashSet();
        // If the selected model is no longer offered, it falls back to the first model of the
        // first group, or to empty when the catalog is empty; an empty selection stays empty.
        if (!string.IsNullOrEmpty(Store.Config.Model) && !known.Contains(Store.Config.Model))
            Store.Config.Model = _groups.SelectMany(g => g.Models).Select(m => m.Id).FirstOrDefault() ?? "";
        // Groups that carry an error are saved too, so the UI can show why they have no fresh
        // list.
        Store.Config.Catalog = _groups;
        Store.Save();
        return BuildState();
    }

    /// 401 时用 refresh_token 自动续期后重试一次
    private async Task<T> GuardAsync<T>(Func<Task<T>> action)
    {
        // Retries only once; a second 401, or a failure of RefreshSessionAsync itself, propagates
        // to the caller.
        try { return await action().ConfigureAwait(false); }
        catch (ApiException ex) when (ex.Status == 401 && !string.IsNullOrEmpty(Store.Config.RefreshToken))
        {
            var newToken = await Client.RefreshSessionAsync().ConfigureAwait(false);
            Store.Config.AccessToken = newToken;
            Store.Config.RefreshToken = Client.RefreshCookie;
            Store.Save();
            return await action().ConfigureAwait(false);
        }
    }

    public async Task<AuthState> EnsureCatalogAsync(CancellationToken ct = default)
    {
        if (!LoggedIn) return BuildState();
        // Refreshes when the catalog is empty or older than ten minutes, e.g. a last refresh
        // twelve minutes ago triggers it; any error is swallowed and the cached list is returned.
        if (_groups.Count == 0 || (DateTime.UtcNow - _lastRefresh) > TimeSpan.FromMinutes(10))
        {
            try { await RefreshAsync(ct: ct).ConfigureAwait(false); } catch { /* 拉不到就先用缓存清单 */ }
        }
        return BuildState();
    }

    public AuthState BuildState() => new()
    {
        LoggedIn = LoggedIn && _user != null,
        BaseUrl = Store.Config.BaseUrl,
        User = _user, Groups = _groups, Meta = _meta,
        Model = Store.Config.Model, Mode = Store.Config.Mode,
        AutoApprove = Store.Config.AutoApprove, Effort = Store.Config.Effort,
        Workspace = Store.Config.Workspace, Theme = Store.Config.Theme,
        UiScale = Store.Config.UiScale,
    };

    /// 找到一个能调用该模型的令牌
    public string? KeyForModel(string model)
    {
        // When several groups offer the same id, the first group in catalog order wins; returns
        // null if the model is not listed or that group has no cached key.
        var grp = _groups.FirstOrDefault(g => g.Models.Any(m => m.Id == model));
        if (grp == null) return null;
        return Store.GetGroupToken(grp.Name)?.Key;
    }

    public string GroupForModel(string model)
        => _groups.FirstOrDefault(g => g.Models.Any(m => m.Id == model))?.Name ?? "";

    // ───────── 聊天运行 ─────────
    public bool IsRunning(string sessionId) => _running.ContainsKey(sessionId);

    public void Abort(string sessionId)
    {
        // Only signals cancellation; the entry is removed and the source disposed in
        // RunChatAsync's finally block.
        if (_running.TryGetValue(sessionId, out var cts))
        {
            try { cts.Cancel(); } catch { }
        }
    }

    public void ResolvePermission(string id, bool allow)
    {
        // Unknown or already answered ids are ignored.
        if (_permissions.TryRemove(id, out var tcs)) tcs.TrySetResult(allow);
    }

    /// 核心闭环：跑 Agent → 流式事件经 emit 推给前端 →（随后）自动命名。
    /// emit 由调用方（窗口/命令行）实现成推送函数。
    public async Task RunChatAsync(Session session, string text, Action<Dictionary<string, object?>> emit, CancellationToken external)
    {
        // A fixed default model is used when none is selected.
        var model = string.IsNullOrEmpty(Store.Config.Model) ? "cn:deepseek-v4.1-flash" : Store.Config.Model;
        session.Model = model;
        var key = KeyForModel(model);
        if (string.IsNullOrEmpty(key))
        {
            emit(new Dictionary<string, object?> { ["type"] = "done", ["error"] = $"当前模型 {model} 没有可用令牌，请重新登录或刷新模型列表" });
            return;
        }
        // Linked so that either the caller's token or Abort stops the run and any pending
        // permission wait.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(external);
        if (!_running.TryAdd(session.Id, cts))
        {
            emit(new Dictionary<string, object?> { ["type"] = "done", ["error"] = "该会话正在运行中" });
            return;
        }

        var run = new AgentRun
        {
            Session = session, Model = model, ApiKey = key, BaseUrl = Store.Config.BaseUrl,
            Mode = Store.Config.Mode, AutoApprove = Store.Config.AutoApprove, Effort = Store.Config.Effort,
            Emit = emit,
            Persist = s => Store.SaveSession(s),
            Todos = todos => emit(new Dictionary<string, object?> { ["type"] = "todos", ["todos"] = todos }),
            Permission = async req =>
            {
                // Continuations run asynchronously so the caller of ResolvePermission does not
                // execute the agent's next steps inline.
                var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _permissions[req.Id] = tcs;
                emit(new Dictionary<string, object?> { ["type"] = "permission", ["request"] = new Dictionary<string, object?>
                {
                    ["id"] = req.Id, ["tool"] = req.Tool, ["title"] = req.Title, ["detail"] = req.Detail, ["risk"] = req.Risk,
                } });
                using var reg = cts.Token.Register(() => tcs.TrySetResult(false)); // 中止时拒绝
                var allow = await tcs.Task.ConfigureAwait(false);
                // Needed when cancellation completed the wait, because ResolvePermission then
                // never removed the entry.
                _permissions.TryRemove(req.Id, out _);
                return allow;
            },
        };

        try
        {
            await AgentLoop.RunAsync(run, text, cts.Token).ConfigureAwait(false);
            // 仅首轮（用户消息只有 1 条）自动生成标题；失败再退启发式
            var userCount = session.Messages.Count(m => m.Role == "user");
            // Counted after the loop has run, so the turn that added the session's first user
            // message is the one that gets titled.
            if (userCount == 1)
            {
                var title = await AutoTitleAsync(session, key, model, cts.Token).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(title))
                {
                    session.Title = title;
                    Store.SaveSession(session);
                    emit(new Dictionary<string, object?> { ["type"] = "title", ["title"] = title });
                }
            }
        }
        catch (OperationCanceledException)
        {
            emit(new Dictionary<string, object?> { ["type"] = "done", ["cancelled"] = true });
        }
        catch (ApiException ex)
        {
            emit(new Dictionary<string, object?> { ["type"] = "done", ["error"] = ex.Message });
        }
        catch (Exception ex)
        {
            emit(new Dictionary<string, object?> { ["type"] = "done", ["error"] = ex.GetType().Name + ": " + ex.Message });
        }
        finally
        {
            // Runs on success, cancellation and error alike, freeing the session slot so it can
            // run again and persisting whatever messages were added.
            _running.TryRemove(session.Id, out _);
            Store.SaveSession(session);
            try { cts.Dispose(); } catch { }
        }
    }

    /// 用一次轻量大模型调用生成中文短标题
    private async Task<string?> AutoTitleAsync(Session session, string key, string model, CancellationToken ct)
    {
        try
        {
            // The prompt sends the first user message cut to 500 characters and the first
            // non-empty assistant reply cut to 300.
            var user = session.Messages.FirstOrDefault(m => m.Role == "user")?.Content ?? "";
            var asst = session.Messages.FirstOrDefault(m => m.Role == "assistant" && m.Content.Length > 0)?.Content ?? "";
            // Returning empty makes RunChatAsync keep the existing title.
            if (string.IsNullOrWhiteSpace(user)) return "";

            var body = new JsonObject
            {
                ["model"] = model,
                ["messages"] = new JsonArray
                {
                    new JsonObject { ["role"] = "system", ["content"] =
                        "你是会话命名器。根据用户请求生成一个 4-12 个字的简短中文标题，概括任务主题。只输出标题本身，不要引号、标点或解释。" },
                    new JsonObject { ["role"] = "user", ["content"] =
                        $"用户请求：{user[..Math.Min(user.Length, 500)]}" + (asst.Length > 0 ? $"\n助手回复摘要：{asst[..Math.Min(asst.Length, 300)]}" : "") },
                },
                ["max_tokens"] = 300, // 含 reasoning 模型的隐藏推理，给足以免标题输出被截空
            };
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // A timeout throws into the catch below, which falls back to the heuristic title.
            timeout.CancelAfter(TimeSpan.FromSeconds(25));
            var raw = (await Client.ChatOnceAsync(key, body, timeout.Token).ConfigureAwait(false) ?? "").Trim()
                .Trim('"', '“', '”', '。', '.', '\n', ' ');
            // Keeps only the first line and at most 24 characters; anything shorter than 2
            // characters is replaced by the heuristic title.
            if (raw.Contains('\n')) raw = raw.Split('\n')[0].Trim();
            if (raw.Length > 24) raw = raw[..24];
            return raw.Length >= 2 ? raw : HeuristicTitle(user);
        }
        catch { return HeuristicTitle(session.Messages.FirstOrDefault(m => m.Role == "user")?.Content ?? ""); }
    }

    /// 无模型兜底：截取用户消息开头作标题
    private static string HeuristicTitle(string text)
    {
        var t = (text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        // Each stop mark cuts the text only when it appears after index 3, applied in order to the
        // already cut text: "Fix the login bug. Then test" is cut at the period to "Fix the login
        // bug", then capped at 16 characters as "Fix the login bu".
        foreach (var stop in new[] { "。", "，", "？", "！", "；", ".", ",", "?", "!" })
        {
            var i = t.IndexOf(stop, StringComparison.Ordinal);
            if (i > 3) t = t[..i];
        }
        if (t.Length > 16) t = t[..16];
        return t.Trim();
    }

    // ───────── 生图工坊 ─────────
    // 先用语言模型扩写提示词，再带图像分辨率调用生图专用模型。

    public static string ImagesDir => Path.Combine(AppStore.RootDir, "images");

    /// 按模型 ID 关键词判断是否为图像模型
    private static bool IsImageModelId(string id)
    {
        // A case-insensitive substring test; any id containing one of these keywords counts as an
        // image model.
        var k = (id ?? "").ToLowerInvariant();
        return k.Contains("image") || k.Contains("dall-e") || k.Contains("dalle") || k.Contains("flux")
            || k.Contains("sdxl") || k.Contains("midjourney") || k.Contains("seedream") || k.Contains("kolors");
    }

    /// 从模型目录里挑一个「语言/对话」模型（不是图像模型）
    public string ResolveChatModel()
    {
        // Prefers the selected model unless it looks like an image model, then the first non-image
        // model in catalog order, and finally the selected model even if it is an image model.
        if (!string.IsNullOrEmpty(Store.Config.Model) && !IsImageModelId(Store.Config.Model))
            return Store.Config.Model;
        return _groups.SelectMany(g => g.Models).Select(m => m.Id).Where(id => !IsImageModelId(id)).FirstOrDefault()
               ?? Store.Config.Model;
    }

    /// 清理语言模型的输出：去代码块 / 去标题 / 去说明 / 去空行
    private static string CleanPrompt(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var s = raw.Replace("\r", "").Trim();
        // The body of the first fenced block replaces the text only when it is longer than 20
        // characters after trimming.
        var fence = Regex.Match(s, @"```[a-zA-Z]*\s*([\s\S]*?)```");
        if (fence.Success && fence.Groups[1].Value.Trim().Length > 20) s = fence.Groups[1].Value.Trim();

        // Each line loses list and quote markers and surrounding emphasis or quote marks; blank
        // lines, headings and label-like lines are dropped.
        var lines = s.Split('\n')
            .Select(l => l.Trim().TrimStart('>', '-', '*', ' ').Trim()) // 去列表符与引用符
            .Select(l => l.Trim('*', '`', '"', '“', '”', ' '))
            .Where(l => l.Length > 0)
            .Where(l => !l.StartsWith("#"))
            .Where(l => !Regex.IsMatch(l, @"^(中文|英文)?提示词|^Prompt|^Negative|^可直接|^以下是|^说明|^注"))
            .ToList();
        // If every line was filtered out, the unfiltered text, possibly the fence body, is
        // returned.
        if (lines.Count == 0) return s;
        // 最终提示词通常是最长的那一行（单行提示词）
        return lines.OrderByDescending(l => l.Length).First().Trim();
    }

    /// 只返回扩写后的英文生图提示词，不落地会话、不出图（供前端先改后发）
    public async Task<string> PlanImagePromptAsync(string request, string imageModel, CancellationToken ct = default)
    {
        // The expansion is sent with the chat model and its group's key, not the image model's.
        var chatModel = ResolveChatModel();
        var key = KeyForModel(chatModel);
        if (string.IsNullOrEmpty(key)) throw new ApiException("没有可用的语言模型令牌，请刷新模型列表", 0);

        var body = new JsonObject
        {
            ["model"] = chatModel,
            ["messages"] = new JsonArray
            {
                new JsonObject { ["role"] = "system", ["content"] =
                    "You are an expert prompt engineer for image models. Rewrite the user request into ONE English prompt line covering subject, composition/lens, lighting, material, color, style and quality words. Keep every explicit element from the user, never invent brands or real people. Output the prompt text only - no explanation, no title, no markdown, no quotes, no prefix, single line." },
                new JsonObject { ["role"] = "user", ["content"] = $"生图模型：{imageModel}\n用户需求：{request}" },
            },
            ["max_tokens"] = 700,
            ["temperature"] = 0.7,
        };
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // On timeout the cancellation exception reaches the caller rather than being converted to
        // an ApiException.
        timeout.CancelAfter(TimeSpan.FromSeconds(60));
        var raw = await Client.ChatOnceAsync(key, body, timeout.Token).ConfigureAwait(false) ?? "";
        var cleaned = CleanPrompt(raw);
        return cleaned.Length == 0
            ? throw new ApiException("语言模型没有返回可用的提示词，请换一个模型再试", 0)
            : cleaned;
    }

    public async Task<ChatMessage> GenerateImageAsync(Session session, string request, string prompt, string imageModel, string size, CancellationToken ct = default)
    {
        var key = KeyForModel(imageModel);
        if (string.IsNullOrEmpty(key)) throw new ApiException($"模型 {imageModel} 没有可用令牌，请刷新模型列表", 0);

        // The prompt is sent exactly as given; the request text is only recorded in the session.
        var bytes = await Client.GenerateImageAsync(key, imageModel, prompt, size, ct).ConfigureAwait(false);
        if (bytes.Length == 0) throw new ApiException("生图接口返回了空图片", 0);

        Directory.CreateDirectory(ImagesDir);
        // Local timestamp plus six hex characters of a new GUID, so two images made in the same
        // second get different names.
        var name = $"{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..6]}.png";
        await File.WriteAllBytesAsync(Path.Combine(ImagesDir, name), bytes, ct).ConfigureAwait(false);

        // Messages are added only after the file is written, so a failed generation leaves the
        // session unchanged.
        session.Messages.Add(new ChatMessage { Role = "user", Content = request });
        var msg = new ChatMessage
        {
            Role = "image",
            Content = prompt,
            Name = imageModel,
            Meta = new Dictionary<string, object?>
            {
                ["file"] = name, ["model"] = imageModel, ["size"] = size, ["bytes"] = bytes.Length, ["request"] = request,
            },
        };
        session.Messages.Add(msg);
        // Only untitled sessions are named; a request longer than 24 characters is cut to 24,
        // trimmed and given an ellipsis.
        if (session.Title is "新会话" or "" or null)
            session.Title = request.Length > 24 ? request[..24].Trim() + "…" : request.Trim();
        Store.SaveSession(session);
        return msg;
    }

    public List<JsonObject> UsageRows() => new();

    /// <summary>
    /// Stays at MinValue until a refresh completes.
    /// </summary>
    public DateTime LastRefresh => _lastRefresh;
}
