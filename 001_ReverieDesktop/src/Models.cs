/*
 * Plain mutable data classes with no behaviour besides property defaults: a chat session and a
 * lighter summary of one, chat messages with their tool calls, a permission prompt, and the
 * account, group, model and server details held in a logged-in state. Every non-nullable string or
 * list property starts non-null (empty, a new list, or a set value), so only members declared
 * nullable can be null on a fresh instance.
 */
namespace ReverieDesktop;

public sealed class Session
{
    /// <summary>
    /// Built from the UTC time to the second as 14 digits, a dash and the first 8 hex digits of a
    /// new Guid, 23 characters in all; the fixed width makes ordinal order of Ids follow creation
    /// time, and the Guid part makes clashes within one second unlikely.
    /// </summary>
    public string Id { get; set; } = DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N")[..8];
    public string Title { get; set; } = "新会话";
    public string Workspace { get; set; } = "";
    public string Model { get; set; } = "";
    public string Mode { get; set; } = "build";
    public List<ChatMessage> Messages { get; set; } = new();
    public long UpdatedAt { get; set; }
}

/// <summary>
/// Session's fields without Mode and Messages, with MessageCount in place of the message list.
/// </summary>
public sealed class SessionSummary
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Workspace { get; set; } = "";
    public string Model { get; set; } = "";
    public long UpdatedAt { get; set; }
    public int MessageCount { get; set; }
}

public sealed class ChatMessage
{
    public string Role { get; set; } = "";
    public string Content { get; set; } = "";
    public string? Reasoning { get; set; }
    public List<ToolCall>? ToolCalls { get; set; }
    public string? ToolCallId { get; set; }
    public string? Name { get; set; }
    public bool? Ok { get; set; }
    public Dictionary<string, object?>? Meta { get; set; }
    public string? Model { get; set; }
}

public sealed class ToolCall
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Arguments { get; set; } = "";
}

public sealed class PermissionRequest
{
    public string Id { get; set; } = "";
    public string Tool { get; set; } = "";
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Risk { get; set; } = "";
}

public sealed class UserInfo
{
    public int Id { get; set; }
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Group { get; set; } = "";
    public long Quota { get; set; }
    public long UsedQuota { get; set; }
    public int RequestCount { get; set; }
}

/// <summary>
/// Desc and Ratio match an entry of the stub's /api/user/self/groups answer; TokenId, Models and
/// Error are not in it.
/// </summary>
public sealed class GroupInfo
{
    public string Name { get; set; } = "";
    public string Desc { get; set; } = "";
    public double Ratio { get; set; }
    public int TokenId { get; set; }
    public List<ModelInfo> Models { get; set; } = new();
    public string? Error { get; set; }
}

public sealed class ModelInfo
{
    public string Id { get; set; } = "";
    public string Group { get; set; } = "";
    public string Vendor { get; set; } = "";
}

public sealed class ServerMeta
{
    public string BaseUrl { get; set; } = "";
    public string SystemName { get; set; } = "";
    public double QuotaPerUnit { get; set; }
    public double UsdExchangeRate { get; set; }
    public double Price { get; set; }
}

public sealed class AuthState
{
    public bool LoggedIn { get; set; }
    public string BaseUrl { get; set; } = "";
    public UserInfo? User { get; set; }
    public List<GroupInfo> Groups { get; set; } = new();
    public ServerMeta? Meta { get; set; }
    public string Model { get; set; } = "";
    public string Mode { get; set; } = "build";
    public bool AutoApprove { get; set; }
    public int Effort { get; set; }
    public string Workspace { get; set; } = "";
    public string Theme { get; set; } = "";
    public string UiScale { get; set; } = "";
}
