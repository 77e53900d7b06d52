/*
 * Keeps client settings and chat sessions as JSON files under the user's application-data folder.
 * The constructor creates the folders and loads the config once. Callers then change `Config` in
 * memory and call `Save` to write it. Tokens pass through `Protect` on save and `Unprotect` on
 * load, so the file holds only prefixed encoded forms. Each session is its own `<id>.json` file,
 * read, written and deleted by id, and both kinds of write go through a temp file that is then
 * moved over the target.
 */
using System.Text.Json;
using System.Text.Encodings.Web;

namespace ReverieDesktop;

/// <summary>Persisted client configuration. Stored at %APPDATA%/ReverieDesktop/config.json</summary>
public sealed class AppConfig
{
    public string BaseUrl { get; set; } = "https://api.chat-backend.example";
    public string AccessToken { get; set; } = "";      // JWT for /api (DPAPI-encrypted at rest)
    public string RefreshToken { get; set; } = "";
    public string Username { get; set; } = "";
    public string Model { get; set; } = "";
    public string Mode { get; set; } = "build";         // build | plan | explore
    public bool AutoApprove { get; set; } = false;
    public int Effort { get; set; } = 2;                // 0..4
    public string Workspace { get; set; } = "";
    public string LastSession { get; set; } = "";
    public string Theme { get; set; } = "dark";
    public string UiScale { get; set; } = "auto";       // auto | system | custom

    // Window geometry (physical pixels). WindowWidth/Height = 0 means "not set".
    public int WindowWidth { get; set; } = 0;
    public int WindowHeight { get; set; } = 0;
    public bool WindowMaximized { get; set; } = false;

    // sk-* group tokens cached per group: group name -> key (also token id for mapping)
    public Dictionary<string, GroupToken> GroupTokens { get; set; } = new();

    public List<GroupInfo> Catalog { get; set; } = new();
}

public sealed class GroupToken
{
    public int TokenId { get; set; }
    public string Key { get; set; } = "";
}

/// <summary>同一套 JSON 配置。config.json 存加密后的 token（Windows DPAPI）。</summary>
public sealed class AppStore
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static string RootDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ReverieDesktop");
    public static string SessionsDir { get; } = Path.Combine(RootDir, "sessions");
    private string ConfigPath => Path.Combine(RootDir, "config.json");
    private readonly object _lock = new();

    public AppConfig Config { get; private set; } = new();

    public AppStore()
    {
        // Both folders exist before anything reads or writes, so `ListSessions` can enumerate the
        // folder and the saves can write into it.
        Directory.CreateDirectory(RootDir);
        Directory.CreateDirectory(SessionsDir);
        Load();
    }

    /// <summary>
    /// Any failure, such as malformed JSON or an unreadable file, replaces the config with defaults
    /// rather than throwing. A missing file leaves the defaults in place.
    /// </summary>
    private void Load()
    {
        try
        {
            if (File.Exists(ConfigPath))
            {
                var json = File.ReadAllText(ConfigPath, System.Text.Encoding.UTF8);
                var raw = JsonSerializer.Deserialize<ConfigFile>(json, JsonOpts);
                if (raw is not null)
                {
                    // Missing string keys fall back to the same defaults `AppConfig` uses, but
                    // missing numbers come from `ConfigFile` and stay 0. A file with no `effort`
                    // key therefore gives Effort 0, not 2.
                    Config = new AppConfig
                    {
                        BaseUrl = raw.BaseUrl ?? "https://api.chat-backend.example",
                        AccessToken = Unprotect(raw.AccessToken),
                        RefreshToken = Unprotect(raw.RefreshToken),
                        Username = raw.Username ?? "",
                        Model = raw.Model ?? "",
                        Mode = raw.Mode ?? "build",
                        AutoApprove = raw.AutoApprove,
                        Effort = raw.Effort,
                        Workspace = raw.Workspace ?? "",
                        LastSession = raw.LastSession ?? "",
                        Theme = raw.Theme ?? "dark",
                        UiScale = raw.UiScale ?? "auto",
                        WindowWidth = raw.WindowWidth,
                        WindowHeight = raw.WindowHeight,
                        WindowMaximized = raw.WindowMaximized,
                        GroupTokens = raw.GroupTokens ?? new(),
                        Catalog = raw.Catalog ?? new(),
                    };
                }
            }
        }
        catch { Config = new AppConfig(); }
    }

    public void Save()
    {
        // The lock stops concurrent `Save` calls from writing the same temp file at once. It does
        // not guard callers that change `Config` meanwhile.
        lock (_lock)
        {
            var raw = new ConfigFile
            {
                BaseUrl = Config.BaseUrl,
                AccessToken = Protect(Config.AccessToken),
                RefreshToken = Protect(Config.RefreshToken),
                Username = Config.Username,
                Model = Config.Model,
                Mode = Config.Mode,
                AutoApprove = Config.AutoApprove,
                Effort = Config.Effort,
                Workspace = Config.Workspace,
                LastSession = Config.LastSession,
                Theme = Config.Theme,
                UiScale = Config.UiScale,
                WindowWidth = Config.WindowWidth,
                WindowHeight = Config.WindowHeight,
                WindowMaximized = Config.WindowMaximized,
                GroupTokens = Config.GroupTokens,
                Catalog = Config.Catalog,
            };
            var json = JsonSerializer.Serialize(raw, JsonOpts);
            // The text goes to `config.json.tmp` first and is then moved over the real file, so a
            // failed write leaves the previous config intact.
            var tmp = ConfigPath + ".tmp";
            File.WriteAllText(tmp, json, new System.Text.UTF8Encoding(false));
            File.Move(tmp, ConfigPath, true);
        }
    }

    /// <summary>
    /// Mirrors `AppConfig` with nullable strings so absent keys can be told apart from empty ones
    /// during `Load`.
    /// </summary>
    private sealed class ConfigFile
    {
        public string? BaseUrl { get; set; }
        public string? AccessToken { get; set; }
        public string? RefreshToken { get; set; }
        public string? Username { get; set; }
        public string? Model { get; set; }
        public string? Mode { get; set; }
        public bool AutoApprove { get; set; }
        public int Effort { get; set; }
        public string? Workspace { get; set; }
        public string? LastSession { get; set; }
        public string? Theme { get; set; }
        public string? UiScale { get; set; }
        public int WindowWidth { get; set; }
        public int WindowHeight { get; set; }
        public bool WindowMaximized { get; set; }
        public Dictionary<string, GroupToken>? GroupTokens { get; set; }
        public List<GroupInfo>? Catalog { get; set; }
    }

    /// <summary>
    /// Returns "" for empty input, so a blank token stays blank on disk. Otherwise it tries
    /// per-user DPAPI and marks the result "dpapi:". If that throws, it falls back to plain Base64
    /// marked "b64:", which only encodes the value.
    /// </summary>
    private static string Protect(string value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        try
        {
            var bytes = System.Security.Cryptography.ProtectedData.Protect(
                System.Text.Encoding.UTF8.GetBytes(value), null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return "dpapi:" + Convert.ToBase64String(bytes);
        }
        catch { return "b64:" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value)); }
    }

    /// <summary>
    /// Undoes `Protect` by prefix. "dpapi:" text is six characters, so `value[6..]` is the Base64
    /// payload. Text with no known prefix, or whose decoding throws, comes back unchanged, prefix
    /// included.
    /// </summary>
    private static string Unprotect(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        try
        {
            if (value.StartsWith("dpapi:"))
            {
                var bytes = Convert.FromBase64String(value[6..]);
                var plain = System.Security.Cryptography.ProtectedData.Unprotect(
                    bytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return System.Text.Encoding.UTF8.GetString(plain);
            }
            if (value.StartsWith("b64:"))
            {
                return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(value[4..]));
            }
        }
        catch { }
        return value;
    }

    /// <summary>
    /// Overwrites any entry for the group and saves the whole config right away.
    /// </summary>
    public void SetGroupToken(string group, int tokenId, string key)
    {
        Config.GroupTokens[group] = new GroupToken { TokenId = tokenId, Key = key };
        Save();
    }

    /// <summary>
    /// Returns null both when the group is absent and when its stored key is empty, so callers
    /// treat an empty key as having no token.
    /// </summary>
    public GroupToken? GetGroupToken(string group) =>
        Config.GroupTokens.TryGetValue(group, out var t) && !string.IsNullOrEmpty(t.Key) ? t : null;

    // ---------- sessions ----------

    public List<SessionSummary> ListSessions()
    {
        // Files that fail to read or parse are skipped silently, so one damaged session does not
        // hide the rest.
        var list = new List<SessionSummary>();
        foreach (var f in Directory.EnumerateFiles(SessionsDir, "*.json"))
        {
            try
            {
                var json = File.ReadAllText(f, System.Text.Encoding.UTF8);
                var s = JsonSerializer.Deserialize<Session>(json, JsonOpts);
                if (s is null) continue;
                list.Add(new SessionSummary
                {
                    Id = s.Id,
                    Title = string.IsNullOrWhiteSpace(s.Title) ? "新会话" : s.Title,
                    Workspace = s.Workspace,
                    Model = s.Model,
                    UpdatedAt = s.UpdatedAt,
                    MessageCount = s.Messages.Count,
                });
            }
            catch { }
        }
        // `UpdatedAt` is Unix milliseconds, so descending order puts the most recently saved
        // session first.
        return list.OrderByDescending(x => x.UpdatedAt).ToList();
    }

    public Session? LoadSession(string id)
    {
        // The id becomes part of the file name directly, so it must be a valid file-name fragment.
        var p = Path.Combine(SessionsDir, $"{id}.json");
        if (!File.Exists(p)) return null;
        try
        {
            // A corrupt file yields null, the same result as a missing one.
            return JsonSerializer.Deserialize<Session>(File.ReadAllText(p, System.Text.Encoding.UTF8), JsonOpts);
        }
        catch { return null; }
    }

    public void SaveSession(Session session)
    {
        // The timestamp is set on the passed object before serializing, so the caller's session
        // also carries the new time.
        session.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var p = Path.Combine(SessionsDir, $"{session.Id}.json");
        var json = JsonSerializer.Serialize(session, JsonOpts);
        // Uses the same temp-then-move write as `Save` so an interrupted write keeps the old
        // session file. Unlike `Save`, it takes no lock.
        var tmp = p + ".tmp";
        File.WriteAllText(tmp, json, new System.Text.UTF8Encoding(false));
        File.Move(tmp, p, true);
    }

    public void DeleteSession(string id)
    {
        var p = Path.Combine(SessionsDir, $"{id}.json");
        // Deleting an id that has no file does nothing.
        if (File.Exists(p)) File.Delete(p);
    }
}
