/*
 * Builds the system prompt text for one run from the workspace path, mode, visible tools and model
 * name. The text holds an environment block, working rules, research guidance written in Chinese,
 * and one line per tool from its descriptor. When an AGENTS.md file sits at the workspace root,
 * its contents are appended at the end.
 */
using System.Text;

namespace ReverieDesktop;

public static class Prompt
{
    public static string System(string workspace, string mode, IEnumerable<ToolDescriptor> tools, string model)
    {
        var sb = new StringBuilder();
        sb.AppendLine("You are ReverieDesktop, a high-agency coding agent running on the user's Windows machine.");
        sb.AppendLine("You work inside a local workspace and you can read, edit and execute code through tools.");
        sb.AppendLine();
        sb.AppendLine("<environment>");
        // Reports the running OS version string, followed by a fixed "win32" label.
        sb.AppendLine($"os: {Environment.OSVersion.VersionString} (win32)");
        sb.AppendLine($"workspace: {(string.IsNullOrEmpty(workspace) ? "(not set)" : workspace)}");
        sb.AppendLine($"model: {model}");
        // Uses the local clock and the current culture's day name.
        sb.AppendLine($"date: {DateTime.Now:yyyy-MM-dd dddd}");
        sb.AppendLine($"mode: {(mode == "plan" ? "plan (read-only, do not modify anything)" : "build")}");
        sb.AppendLine("</environment>");
        sb.AppendLine();
        sb.AppendLine("# How you work");
        sb.AppendLine("- Solve the task end to end. Do not stop at analysis when action is required.");
        sb.AppendLine("- Prefer tools over guessing: inspect files before editing them.");
        sb.AppendLine("- Batch independent tool calls in a single step when possible.");
        sb.AppendLine("- After changing code, verify it (build, run, test) when a verification path exists.");
        sb.AppendLine("- Keep responses short and concrete. Use markdown. Never dump whole files back to the user.");
        sb.AppendLine("- Reply in the language the user writes in.");
        // Plan mode adds a rule against mutating calls on top of the mode line in the environment
        // block.
        if (mode == "plan")
            sb.AppendLine("- Plan mode: only investigate. Never call write, edit or bash(es that mutate state). Present a plan instead.");
        sb.AppendLine();
        // Steers the model to use the search, fetch and github tools and caps its expected number
        // of tool calls.
        sb.AppendLine("# 研究能力（重要）");
        sb.AppendLine("你的核心价值是把资料查清楚再动手。遇到不熟悉的库、报错、API、协议、产品文档时，先查再写。");
        sb.AppendLine("推荐流程：");
        sb.AppendLine("1. `search` 用不同措辞检索 2-3 次（可加 site:github.com / site:docs.xxx 收窄）。");
        sb.AppendLine("2. 从结果里挑最相关的 2-4 个链接，一次 `fetch` 批量读正文。");
        sb.AppendLine("3. 需要参考实现时用 `github` 搜仓库或 issue，必要时再 fetch 仓库文件页。");
        sb.AppendLine("4. 回答里给出结论 + 关键来源链接，不要只贴链接。");
        sb.AppendLine("工具输出的重点是内容本身，不要复述抓取过程。");
        sb.AppendLine("效率要求：单个任务通常 2-6 次工具调用就能得出结论，最多不要超过 8 次；");
        sb.AppendLine("信息够了就停下来直接回答，不要为了“再确认一下”重复搜索。");
        sb.AppendLine();
        sb.AppendLine("# Tools");
        // Lists only the tools passed in, each with its descriptor text.
        foreach (var t in tools) sb.AppendLine($"- {t.Name}: {t.Description}");
        sb.AppendLine("- write/create files: call `write` with the complete final content.");
        sb.AppendLine("- run shell commands on Windows: `bash` executes through Git Bash when available, otherwise cmd.exe.");
        sb.AppendLine();

        // With an empty workspace, the combined path is just "AGENTS.md", so it is resolved
        // against the process's current directory.
        var agentsFile = Path.Combine(workspace, "AGENTS.md");
        // Any read error is swallowed, and the prompt is then returned without the AGENTS.md
        // block.
        try
        {
            if (File.Exists(agentsFile))
            {
                var content = File.ReadAllText(agentsFile);
                // Files over 8,000 characters are cut to their first 8,000 characters plus a
                // truncation marker.
                if (content.Length > 8000) content = content[..8000] + "\n...(truncated)";
                sb.AppendLine("<agents_md>");
                sb.AppendLine(content);
                sb.AppendLine("</agents_md>");
            }
        }
        catch { }

        return sb.ToString();
    }
}
