using System.Text.Json.Nodes;

namespace ReverieDesktop;

/// <summary>Everything a tool needs to act inside the app without knowing about WinForms/WebView2.</summary>
public sealed class ToolContext
{
    public string Workspace { get; set; } = "";
    public string Mode { get; set; } = "build"; // build | plan
    /// <summary>
    /// The defaults approve every request and ignore events, so a context built without wiring
    /// never blocks a tool.
    /// </summary>
    public Func<PermissionRequest, Task<bool>> RequestPermission { get; set; } = _ => Task.FromResult(true);
    public Action<Dictionary<string, object?>> Emit { get; set; } = _ => { };
    public Action<List<Dictionary<string, object?>>> SetTodos { get; set; } = _ => { };
}

public sealed class ToolResult
{
    public string Content { get; set; } = "";
    /// <summary>
    /// Results count as successful unless they were created through Error.
    /// </summary>
    public bool Ok { get; set; } = true;
    public Dictionary<string, object?>? Meta { get; set; }

    public static ToolResult Error(string message) => new() { Content = message, Ok = false };
}

public sealed class ToolDescriptor
{
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public JsonObject Parameters { get; init; } = new(); // JSON-schema object
    public bool Mutating { get; init; }
    /// <summary>
    /// NeedsApproval is independent of Mutating; AgentLoop asks the user only when this flag is set
    /// and AutoApprove is off.
    /// </summary>
    public bool NeedsApproval { get; init; }
    public Func<JsonObject, ToolContext, CancellationToken, Task<ToolResult>> Run { get; init; }
        = (_, _, _) => Task.FromResult(new ToolResult());
}
