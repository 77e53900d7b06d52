/*
 * Runs one user turn of a tool-using chat agent against an OpenAI-style streaming chat endpoint.
 * RunAsync stores the user message and then repeats up to MaxSteps times. In each step,
 * BuildMessages turns the stored Session history into a trimmed request, and HandleChunk folds the
 * streamed reply into text, reasoning and tool-call accumulators. Each requested tool then runs
 * through its Toolbox descriptor, with user approval where the descriptor asks for it. Every new
 * message is added to the shared Session and handed to Persist at once, while progress reaches the
 * host through Emit as dictionaries keyed by "type". The loop stops when a reply requests no tools
 * or the steps run out, and cancellation throws out of it.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ReverieDesktop;

/// <summary>Everything the loop needs from the outside world.</summary>
public sealed class AgentRun
{
    public Session Session { get; init; } = new Session();
    public string Model { get; init; } = "";
    public string ApiKey { get; init; } = "";
    public string BaseUrl { get; init; } = "";
    public string Mode { get; init; } = "build";
    public bool AutoApprove { get; init; }
    /// <summary>Reasoning budget: 0 off, 1 low, 2 medium, 3 high.</summary>
    public int Effort { get; init; }
    /// <summary>
    /// Receives every UI event of the run; each dictionary carries a "type" key such as "text",
    /// "tool-start" or "done".
    /// </summary>
    public required Action<Dictionary<string, object?>> Emit { get; init; }
    /// <summary>
    /// Awaited before any tool whose descriptor sets NeedsApproval, unless AutoApprove is true; a
    /// false answer turns the call into a denial error result.
    /// </summary>
    public required Func<PermissionRequest, Task<bool>> Permission { get; init; }
    public Action<List<Dictionary<string, object?>>> Todos { get; init; } = _ => { };
    /// <summary>
    /// Called after the user message and after every assistant or tool message is appended, so the
    /// stored session tracks the run message by message.
    /// </summary>
    public Action<Session> Persist { get; init; } = _ => { };
}

/// <summary>
/// The agentic core: plan → call model → run tools → feed results back → repeat,
/// until the model stops asking for tools.
/// </summary>
public static class AgentLoop
{
    /// <summary>
    /// One step is one model call plus the tools it requests; on the last step a status event warns
    /// that the task may be unfinished.
    /// </summary>
    private const int MaxSteps = 24;
    /// <summary>
    /// Rough size limit used by BuildMessages, counted in characters of content, reasoning and tool
    /// arguments plus 60 per message, not in tokens.
    /// </summary>
    private const int CharBudget = 320_000;

    public static async Task RunAsync(AgentRun run, string userText, CancellationToken ct)
    {
        var session = run.Session;
        var emit = run.Emit;
        var mode = run.Mode;
        // In plan mode, descriptors flagged Mutating are left out of both the schema sent and the
        // lookup used to run calls, so write and edit vanish while bash stays.
        var tools = Toolbox.All.Where(t => mode != "plan" || !t.Mutating).ToList();

        session.Messages.Add(new ChatMessage { Role = "user", Content = userText });
        // The title is set only while it is the default placeholder, empty or null; for example, a
        // 40-character first message becomes its first 26 characters, trimmed, plus an ellipsis.
        if (session.Title is "新会话" or "" or null)
        {
            session.Title = userText.Length > 26 ? userText[..26].Trim() + "…" : userText.Trim();
            emit(new Dictionary<string, object?> { ["type"] = "title", ["title"] = session.Title });
        }
        // The user message is saved before any network call, so it survives a failed request.
        run.Persist(session);

        // Built once per run; the filtered tool list is passed so the prompt describes only the
        // tools the model may call.
        var system = Prompt.System(session.Workspace, mode, tools, run.Model);
        var client = new NewApiClient(run.BaseUrl, run.ApiKey);
        // These totals live across all steps of the run; the usage event reports them as they
        // stand after each step.
        var totalPrompt = 0; var totalCompletion = 0; double totalCredit = 0;

        for (var step = 1; step <= MaxSteps; step++)
        {
            ct.ThrowIfCancellationRequested();
            emit(new Dictionary<string, object?> { ["type"] = "step", ["n"] = step, ["max"] = MaxSteps });

            // Rebuilt every step from the session, so it includes the assistant and tool messages
            // of earlier steps; the nudge below fires on steps 9, 14, 19 and 24.
            var messages = BuildMessages(system, session);
            // From step 9 on, periodically push the model to conclude instead of doing
            // more aimless exploration. Injected as a transient turn, never stored.
            if (step >= 9 && step % 5 == 4)
                messages.Add(new JsonObject { ["role"] = "system", ["content"] = "已经收集到足够信息。请立刻停止调用工具，用简洁的中文直接给出最终结论。" });

            var payload = new JsonObject
            {
                ["model"] = run.Model,
                ["messages"] = messages,
                ["stream"] = true,
                ["stream_options"] = new JsonObject { ["include_usage"] = true },
            };
            // The tools and tool_choice keys are sent only when at least one tool is visible.
            if (tools.Count > 0) { payload["tools"] = Toolbox.SchemaFor(tools); payload["tool_choice"] = "auto"; }
            // Effort maps 1 to low and 2 to medium, and any other positive value to high; for
            // example, 5 also sends "high".
            if (run.Effort > 0) payload["reasoning_effort"] = run.Effort switch { 1 => "low", 2 => "medium", _ => "high" };

            var content = new StringBuilder();
            var reasoning = new StringBuilder();
            // Keyed by the stream's tool-call index, and sorted so that calls come out in index
            // order whatever order their fragments arrive in.
            var callIndex = new SortedDictionary<int, CallAcc>();
            // Both flags, together with callIndex, tell the retry filter whether anything has
            // already been streamed to the UI.
            var gotContent = false;
            var usageSeen = false;

            // Called once per decoded stream chunk. An "error" object raises ApiException with
            // status 0, which the 400-only retry filter below never catches.
            void HandleChunk(JsonElement chunk)
            {
                if (chunk.TryGetProperty("error", out var err))
                {
                    var emsg = err.ValueKind == JsonValueKind.Object && err.TryGetProperty("message", out var m) ? m.GetString() : err.ToString();
                    throw new ApiException(emsg ?? "模型调用失败", 0);
                }
                // Chunks with no choices, such as the usage-only chunk that include_usage adds at
                // the end, only feed the usage totals.
                if (!chunk.TryGetProperty("choices", out var choices) || choices.ValueKind != JsonValueKind.Array || choices.GetArrayLength() == 0)
                {
                    if (chunk.TryGetProperty("usage", out var lu)) AccumulateUsage(lu);
                    return;
                }
                var choice = choices[0];
                if (choice.TryGetProperty("usage", out var u)) AccumulateUsage(u);
                if (!choice.TryGetProperty("delta", out var delta)) return;

                if (delta.TryGetProperty("content", out var c) && c.ValueKind == JsonValueKind.String)
                {
                    var piece = c.GetString();
                    if (!string.IsNullOrEmpty(piece)) { content.Append(piece); gotContent = true; emit(new Dictionary<string, object?> { ["type"] = "text", ["delta"] = piece }); }
                }
                // "reasoning_content" wins; the plain "reasoning" field is read only when that one
                // is absent or not a string.
                if (delta.TryGetProperty("reasoning_content", out var r) && r.ValueKind == JsonValueKind.String)
                {
                    var piece = r.GetString();
                    if (!string.IsNullOrEmpty(piece)) { reasoning.Append(piece); emit(new Dictionary<string, object?> { ["type"] = "reasoning", ["delta"] = piece }); }
                }
                else if (delta.TryGetProperty("reasoning", out var r2) && r2.ValueKind == JsonValueKind.String)
                {
                    var piece = r2.GetString();
                    if (!string.IsNullOrEmpty(piece)) { reasoning.Append(piece); emit(new Dictionary<string, object?> { ["type"] = "reasoning", ["delta"] = piece }); }
                }
                if (delta.TryGetProperty("tool_calls", out var tcs) && tcs.ValueKind == JsonValueKind.Array)
                {
                    foreach (var tc in tcs.EnumerateArray())
                    {
                        // Fragments of the same call share an index, with 0 when it is missing.
                        // Name pieces are concatenated, argument pieces appended, and the id is
                        // replaced whenever one arrives.
                        var idx = tc.TryGetProperty("index", out var iEl) ? iEl.GetInt32() : 0;
                        if (!callIndex.TryGetValue(idx, out var acc)) { acc = new CallAcc(); callIndex[idx] = acc; }
                        if (tc.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String) acc.Id = id.GetString() ?? acc.Id;
                        if (tc.TryGetProperty("function", out var fn))
                        {
                            if (fn.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String) acc.Name += name.GetString();
                            if (fn.TryGetProperty("arguments", out var args) && args.ValueKind == JsonValueKind.String) acc.Args.Append(args.GetString());
                        }
                    }
                }
            }

            // Prompt and completion counts are overwritten with the latest report, while credit is
            // summed over every report in the run.
            void AccumulateUsage(JsonElement u)
            {
                usageSeen = true;
                if (u.TryGetProperty("prompt_tokens", out var pt) && pt.ValueKind == JsonValueKind.Number) totalPrompt = pt.GetInt32();
                if (u.TryGetProperty("completion_tokens", out var ct2) && ct2.ValueKind == JsonValueKind.Number) totalCompletion = ct2.GetInt32();
                if (u.TryGetProperty("credit", out var cr) && cr.ValueKind == JsonValueKind.Number) totalCredit += cr.GetDouble();
            }

            // Some proxies reject the richer OpenAI extensions; retry, dropping them one at a time.
            var optional = new[] { "stream_options", "reasoning_effort", "tool_choice" };
            // On a 400 before any text or tool call has streamed, the first optional key still
            // present is removed and the request sent again. The first 400 drops stream_options,
            // the second reasoning_effort, the third tool_choice, and then the error propagates.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    await client.ChatStreamAsync(run.ApiKey, payload, HandleChunk, ct);
                    break;
                }
                catch (ApiException ex) when (ex.Status == 400 && attempt < optional.Length
                                              && !gotContent && callIndex.Count == 0)
                {
                    var removed = false;
                    foreach (var key in optional)
                        if (payload.ContainsKey(key)) { payload.Remove(key); removed = true; break; }
                    if (!removed) throw;
                }
            }

            // Accumulators without a name are dropped. A missing id is replaced by "call_" plus 12
            // hex digits, so the tool message can still reference it.
            var calls = callIndex.Values
                .Where(a => !string.IsNullOrEmpty(a.Name))
                .Select(a => new ToolCall
                {
                    Id = string.IsNullOrEmpty(a.Id) ? "call_" + Guid.NewGuid().ToString("N")[..12] : a.Id,
                    Name = a.Name,
                    Arguments = a.Args.ToString(),
                })
                .ToList();

            // Stored even when it is empty; reasoning and tool calls stay null when nothing
            // arrived for them.
            var assistant = new ChatMessage
            {
                Role = "assistant",
                Content = content.ToString(),
                Reasoning = reasoning.Length > 0 ? reasoning.ToString() : null,
                ToolCalls = calls.Count > 0 ? calls : null,
                Model = run.Model,
            };
            session.Messages.Add(assistant);
            run.Persist(session);

            if (usageSeen)
                emit(new Dictionary<string, object?> { ["type"] = "usage", ["usage"] = new Dictionary<string, object?>
                {
                    ["promptTokens"] = totalPrompt,
                    ["completionTokens"] = totalCompletion,
                    ["credit"] = totalCredit,
                } });

            // A reply without tool calls ends the turn; the status event flags a reply that was
            // entirely empty.
            if (calls.Count == 0)
            {
                if (!gotContent && content.Length == 0)
                    emit(new Dictionary<string, object?> { ["type"] = "status", ["text"] = "模型未返回内容" });
                break;
            }

            // Calls run one after another in index order, and each one gets a stored tool message,
            // whatever its outcome.
            foreach (var call in calls)
            {
                // The lookup searches the filtered list, so a name the mode hides resolves to null
                // just like an unknown name.
                var descriptor = tools.FirstOrDefault(t => t.Name == call.Name);
                // Never throws: bad argument JSON becomes an empty object, and the tool then sees
                // missing arguments.
                var args = ParseArgs(call.Arguments);
                emit(new Dictionary<string, object?> { ["type"] = "tool-start", ["id"] = call.Id, ["name"] = call.Name, ["args"] = call.Arguments });

                ToolResult result;
                // After a stop each remaining call still gets a result, so no stored tool call is
                // left unanswered.
                if (ct.IsCancellationRequested)
                {
                    result = ToolResult.Error("The user stopped the run.");
                }
                else if (descriptor == null)
                {
                    result = ToolResult.Error($"Unknown tool: {call.Name}");
                }
                else if (mode == "plan" && descriptor.Mutating)
                {
                    result = ToolResult.Error("Plan mode is read-only. Describe the change instead of applying it.");
                }
                else
                {
                    var ok = true;
                    // Only bash is labelled high risk; every other approval-gated tool is medium.
                    if (descriptor.NeedsApproval && !run.AutoApprove)
                    {
                        var req = new PermissionRequest
                        {
                            Id = call.Id,
                            Tool = call.Name,
                            Title = PermissionTitle(call.Name),
                            Detail = PermissionDetail(call.Name, args),
                            Risk = call.Name == "bash" ? "high" : "medium",
                        };
                        ok = await run.Permission(req);
                        // Sent whether the answer was yes or no, so the UI can close its prompt.
                        emit(new Dictionary<string, object?> { ["type"] = "permission-closed", ["id"] = req.Id });
                    }

                    if (!ok) result = ToolResult.Error("User denied this action. Ask before trying again.");
                    else
                    {
                        var toolCtx = new ToolContext
                        {
                            Workspace = session.Workspace,
                            Mode = mode,
                            Emit = emit,
                            SetTodos = run.Todos,
                            RequestPermission = run.Permission,
                        };
                        // A tool exception becomes an error result instead of ending the turn. A
                        // cancellation counts as a stop only when the run's own token was
                        // cancelled.
                        try { result = await descriptor.Run(args, toolCtx, ct); }
                        catch (OperationCanceledException) when (ct.IsCancellationRequested) { result = ToolResult.Error("The user stopped the run."); }
                        catch (Exception ex) { result = ToolResult.Error($"{call.Name} failed: {ex.Message}"); }
                    }
                }

                var toolMsg = new ChatMessage
                {
                    Role = "tool",
                    ToolCallId = call.Id,
                    Name = call.Name,
                    Content = result.Content,
                    Ok = result.Ok,
                    Meta = result.Meta,
                };
                // ToolCallId links this result to its assistant tool call when BuildMessages
                // replays the history.
                session.Messages.Add(toolMsg);
                run.Persist(session);

                // Only the UI event is capped; for example, a 10,000-character result shows its
                // first 6,000 characters plus an ellipsis, while the session keeps the full text.
                var preview = result.Content.Length > 6000 ? result.Content[..6000] + "\n…" : result.Content;
                emit(new Dictionary<string, object?> { ["type"] = "tool-result", ["id"] = call.Id, ["name"] = call.Name, ["ok"] = result.Ok, ["output"] = preview, ["meta"] = result.Meta });
            }

            // Checked only after every call has a stored result; a stopped run throws here and
            // never emits "done".
            ct.ThrowIfCancellationRequested();
            if (step == MaxSteps)
                emit(new Dictionary<string, object?> { ["type"] = "status", ["text"] = "已达到最大步数，任务可能未完成" });
        }

        emit(new Dictionary<string, object?> { ["type"] = "done" });
    }

    /// <summary>
    /// Empty, unparsable or non-object input, for example "[1]", yields an empty object.
    /// </summary>
    private static JsonObject ParseArgs(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return new JsonObject();
        try { return JsonNode.Parse(raw) as JsonObject ?? new JsonObject(); } catch { return new JsonObject(); }
    }

    private static string PermissionTitle(string tool) => tool switch
    {
        "bash" => "执行终端命令",
        "write" => "写入文件",
        "edit" => "修改文件",
        _ => $"调用工具 {tool}",
    };

    /// <summary>
    /// Get returns "" for a missing or non-string argument. Write shows the path and the content
    /// length, and tools without their own case show the raw argument JSON.
    /// </summary>
    private static string PermissionDetail(string tool, JsonObject args)
    {
        string Get(string name) => args[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
        return tool switch
        {
            "bash" => Get("command"),
            "write" => $"{Get("file_path")}  ({Get("content").Length} 字符)",
            "edit" => Get("file_path"),
            _ => args.ToJsonString(),
        };
    }

    /// <summary>Convert stored history into OpenAI messages, bounded by a char budget.</summary>
    private static JsonArray BuildMessages(string system, Session session)
    {
        var converted = new List<JsonObject>();
        var msgs = session.Messages;

        // Drop from the start until the rest fits.
        var start = 0;
        // Each message is counted as its content, reasoning and tool-argument lengths plus a fixed
        // 60 characters.
        var sizes = msgs.Select(m => (m.Content?.Length ?? 0) + (m.Reasoning?.Length ?? 0)
                                     + (m.ToolCalls?.Sum(t => t.Arguments.Length) ?? 0) + 60).ToList();
        var total = sizes.Sum();
        // At least the last two messages are always kept. For example, five messages of 100,060
        // each total 500,300; dropping two leaves 300,180, which is within budget.
        while (total > CharBudget && start < msgs.Count - 2) { total -= sizes[start]; start++; }

        for (var i = start; i < msgs.Count; i++)
        {
            var m = msgs[i];
            // Messages with any other role are skipped.
            switch (m.Role)
            {
                case "user":
                    converted.Add(new JsonObject { ["role"] = "user", ["content"] = m.Content });
                    break;
                case "assistant":
                    // Empty or null assistant content is sent as an empty string.
                    var am = new JsonObject { ["role"] = "assistant", ["content"] = string.IsNullOrEmpty(m.Content) ? "" : m.Content };
                    if (m.ToolCalls is { Count: > 0 })
                    {
                        var tcs = new JsonArray();
                        foreach (var tc in m.ToolCalls)
                            tcs.Add(new JsonObject
                            {
                                ["id"] = tc.Id,
                                ["type"] = "function",
                                ["function"] = new JsonObject { ["name"] = tc.Name, ["arguments"] = string.IsNullOrWhiteSpace(tc.Arguments) ? "{}" : tc.Arguments },
                            });
                        am["tool_calls"] = tcs;
                    }
                    converted.Add(am);
                    break;
                case "tool":
                    converted.Add(new JsonObject { ["role"] = "tool", ["tool_call_id"] = m.ToolCallId ?? "", ["content"] = m.Content });
                    break;
            }
        }

        // The first retained message must not be an orphan tool result.
        while (converted.Count > 0 && (string?)converted[0]["role"] == "tool") converted.RemoveAt(0);

        // The system prompt always comes first and is not counted against the budget.
        var result = new JsonArray { new JsonObject { ["role"] = "system", ["content"] = system } };
        foreach (var m in converted) result.Add(m);
        return result;
    }

    /// <summary>
    /// Collects the streamed fragments of one tool call until the stream ends.
    /// </summary>
    private sealed class CallAcc
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public StringBuilder Args { get; } = new();
    }
}
