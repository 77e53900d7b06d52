"use strict";

const $ = (id) => document.getElementById(id);
let state = null;
let sessionId = "";
let running = false;

async function api(path, body, method) {
  const res = await fetch(path, {
    method: method || (body === undefined ? "GET" : "POST"),
    headers: { "Content-Type": "application/json" },
    body: body === undefined ? undefined : JSON.stringify(body),
  });
  const data = await res.json();
  if (data && data.error) throw new Error(data.error);
  return data;
}

function el(tag, cls, text) {
  const e = document.createElement(tag);
  if (cls) e.className = cls;
  if (text !== undefined) e.textContent = text;
  return e;
}

// ───────── state, settings, catalog ─────────
function applyState(s) {
  state = s;
  document.documentElement.dataset.theme = s.theme === "light" ? "light" : "dark";
  $("login").classList.toggle("hidden", s.loggedIn);
  $("main").classList.toggle("hidden", !s.loggedIn);
  $("logout").classList.toggle("hidden", !s.loggedIn);
  if (!s.loggedIn) {
    $("login").baseUrl.value = $("login").baseUrl.value || s.baseUrl || "";
    $("account").textContent = "";
    return;
  }
  const u = s.user || {};
  const perUnit = (s.meta && s.meta.quotaPerUnit) || 500000;
  $("account").textContent = `${u.displayName || u.username || ""} · 余额 $${((u.quota || 0) / perUnit).toFixed(2)} · 已用 $${((u.usedQuota || 0) / perUnit).toFixed(2)}`;
  fillModels($("model"), s.model);
  fillModels($("image-model"), $("image-model").value || (allModels().find((m) => /image|dall-e|flux|sdxl|seedream|kolors|midjourney/i.test(m)) || ""));
  $("group-errors").textContent = (s.groups || []).filter((g) => g.error).map((g) => `${g.name}：${g.error}`).join("\n");
  $("mode").value = s.mode;
  $("effort").value = s.effort;
  $("effort-value").textContent = s.effort;
  $("autoApprove").checked = s.autoApprove;
  $("theme").value = s.theme;
  $("uiScale").value = s.uiScale;
  $("workspace").textContent = s.workspace || "（未设置）";
}

function allModels() {
  return (state.groups || []).flatMap((g) => g.models.map((m) => m.id));
}

function fillModels(select, current) {
  select.innerHTML = "";
  for (const g of state.groups || []) {
    const og = el("optgroup");
    og.label = `${g.name}${g.desc ? " · " + g.desc : ""}${g.ratio ? " ×" + g.ratio : ""}`;
    for (const m of g.models) og.appendChild(new Option(m.id, m.id));
    select.appendChild(og);
  }
  if (current) select.value = current;
}

async function saveSettings(patch) {
  try { applyState(await api("/api/settings", patch)); } catch (e) { setStatus(e.message); }
}

$("model").onchange = () => saveSettings({ model: $("model").value });
$("mode").onchange = () => saveSettings({ mode: $("mode").value });
$("effort").onchange = () => saveSettings({ effort: Number($("effort").value) });
$("effort").oninput = () => ($("effort-value").textContent = $("effort").value);
$("autoApprove").onchange = () => saveSettings({ autoApprove: $("autoApprove").checked });
$("theme").onchange = () => saveSettings({ theme: $("theme").value });
$("uiScale").onchange = () => saveSettings({ uiScale: $("uiScale").value });
$("refresh").onclick = async () => {
  setStatus("正在刷新模型…");
  try { applyState(await api("/api/refresh", {})); setStatus("模型列表已刷新"); } catch (e) { setStatus(e.message); }
};

// ───────── login ─────────
$("login").onsubmit = async (ev) => {
  ev.preventDefault();
  const f = $("login");
  $("login-error").textContent = "";
  try {
    applyState(await api("/api/login", { baseUrl: f.baseUrl.value, username: f.username.value, password: f.password.value }));
    f.password.value = "";
    await loadSessions();
  } catch (e) { $("login-error").textContent = e.message; }
};
$("logout").onclick = async () => applyState(await api("/api/logout", {}));

// After "close" the program may end before it answers.
document.querySelectorAll("[data-window]").forEach((b) => (b.onclick = () => api("/api/window", { action: b.dataset.window }).catch(() => {})));

// ───────── workspace ─────────
$("pick-folder").onclick = async () => {
  const picked = await api("/api/pick-folder", {});
  if (picked.path) { applyState(picked.state); return; }
  await browse(state.workspace || "");
  $("browser").showModal();
};

async function browse(path) {
  const list = await api("/api/fs/list?path=" + encodeURIComponent(path));
  $("browser-path").textContent = list.path;
  $("browser-path").dataset.parent = list.parent;
  const ul = $("browser-dirs");
  ul.innerHTML = "";
  for (const d of list.dirs) {
    const li = el("li", "", (d.hasChildren ? "📁 " : "📂 ") + d.name);
    li.onclick = () => browse(d.path);
    ul.appendChild(li);
  }
}

$("browser-up").onclick = () => $("browser-path").dataset.parent && browse($("browser-path").dataset.parent);
$("browser-cancel").onclick = () => $("browser").close();
$("browser-choose").onclick = async () => {
  await saveSettings({ workspace: $("browser-path").textContent });
  $("browser").close();
};
api("/api/fs/drives").then((drives) => {
  for (const d of drives) {
    const b = el("button", "", d.label ? `${d.name} ${d.label}` : d.name);
    b.onclick = () => browse(d.path);
    $("drives").appendChild(b);
  }
});

// ───────── sessions ─────────
async function loadSessions() {
  const list = await api("/api/sessions");
  const ul = $("sessions");
  ul.innerHTML = "";
  for (const s of list) {
    const li = el("li", s.id === sessionId ? "active" : "");
    li.appendChild(el("span", "", s.title));
    const del = el("button", "", "×");
    del.title = "删除会话";
    del.onclick = async (ev) => {
      ev.stopPropagation();
      if (!confirm(`删除会话「${s.title}」？`)) return;
      await api(`/api/sessions/${encodeURIComponent(s.id)}`, undefined, "DELETE");
      if (s.id === sessionId) { sessionId = ""; $("messages").innerHTML = ""; $("session-title").textContent = ""; }
      await loadSessions();
    };
    li.appendChild(del);
    li.onclick = () => openSession(s.id);
    ul.appendChild(li);
  }
}

async function newSession() {
  const s = await api("/api/sessions", { workspace: state.workspace || "" });
  sessionId = s.id;
  $("messages").innerHTML = "";
  $("todos").innerHTML = "";
  $("session-title").textContent = s.title;
  await loadSessions();
}

$("new-session").onclick = newSession;

async function openSession(id) {
  const s = await api(`/api/sessions/${encodeURIComponent(id)}`);
  sessionId = s.id;
  $("session-title").textContent = s.title;
  $("messages").innerHTML = "";
  $("todos").innerHTML = "";
  const tools = {};
  for (const m of s.messages) {
    if (m.role === "user") addMessage("user", m.content);
    else if (m.role === "assistant") {
      const b = assistantBubble();
      if (m.reasoning) reasoningOf(b).textContent = m.reasoning;
      textOf(b).textContent = m.content;
      for (const c of m.toolCalls || []) tools[c.id] = toolBlock(c.name, c.arguments);
    } else if (m.role === "tool") {
      const t = tools[m.toolCallId] || toolBlock(m.name || "tool", "");
      finishTool(t, m.ok !== false, m.content);
    } else if (m.role === "image") addImage(m);
  }
  await loadSessions();
}

// ───────── messages ─────────
function addMessage(cls, text) {
  const d = el("div", "msg " + cls, text);
  $("messages").appendChild(d);
  d.scrollIntoView({ block: "end" });
  return d;
}

function assistantBubble() {
  const b = addMessage("assistant", "");
  b.appendChild(el("span", "text"));
  return b;
}

function textOf(b) { return b.querySelector(".text"); }

function reasoningOf(b) {
  let d = b.querySelector("details");
  if (!d) {
    d = el("details");
    d.appendChild(el("summary", "", "思考过程"));
    d.appendChild(el("div", "reasoning"));
    b.insertBefore(d, b.firstChild);
  }
  return d.querySelector(".reasoning");
}

function toolBlock(name, args) {
  const d = addMessage("tool", "");
  d.appendChild(el("strong", "", "🔧 " + name));
  d.appendChild(el("code", "", " " + (args || "")));
  return d;
}

function finishTool(d, ok, output) {
  d.classList.toggle("failed", !ok);
  d.appendChild(el("pre", "", output));
}

function addImage(m) {
  const d = addMessage("image", m.content);
  const img = el("img");
  img.src = "/api/images/" + encodeURIComponent(m.meta.file);
  img.alt = m.content;
  d.appendChild(el("br"));
  d.appendChild(img);
}

function setStatus(text) { $("status").textContent = text; }

function showPermission(req) {
  const d = addMessage("permission", `${req.title}（风险：${req.risk}）\n${req.detail}\n`);
  d.id = "perm-" + req.id;
  for (const [label, allow] of [["允许", true], ["拒绝", false]]) {
    const b = el("button", "", label);
    b.onclick = () => api("/api/permission", { id: req.id, allow });
    d.appendChild(b);
    d.appendChild(document.createTextNode(" "));
  }
}

function renderTodos(todos) {
  const ul = $("todos");
  ul.innerHTML = "";
  for (const t of todos) ul.appendChild(el("li", t.status, t.content));
}

// ───────── chat ─────────
function setRunning(on) {
  running = on;
  $("send").disabled = on;
  $("stop").disabled = !on;
  $("new-session").disabled = on;
  $("sessions").classList.toggle("busy", on);
}

$("composer").onsubmit = async (ev) => {
  ev.preventDefault();
  const text = $("text").value.trim();
  if (!text || running) return;
  if (!sessionId) await newSession();
  $("text").value = "";
  addMessage("user", text);
  setRunning(true);
  try { await chat(text); } catch (e) { setStatus(e.message); }
  setRunning(false);
  await loadSessions();
};

$("text").onkeydown = (ev) => { if (ev.key === "Enter" && ev.ctrlKey) $("composer").requestSubmit(); };
$("stop").onclick = () => api("/api/abort", { sessionId });

async function chat(text) {
  const res = await fetch("/api/chat", {
    method: "POST",
    headers: { "Content-Type": "application/json" },
    body: JSON.stringify({ sessionId, text, model: $("model").value }),
  });
  if (!(res.headers.get("Content-Type") || "").includes("event-stream")) {
    const data = await res.json();
    throw new Error(data.error || "请求失败");
  }
  const reader = res.body.getReader();
  const decoder = new TextDecoder();
  const ctx = { bubble: null, tools: {} };
  let buffer = "";
  for (;;) {
    const { value, done } = await reader.read();
    if (done) return;
    buffer += decoder.decode(value, { stream: true });
    let cut;
    while ((cut = buffer.indexOf("\n\n")) >= 0) {
      const frame = buffer.slice(0, cut).trim();
      buffer = buffer.slice(cut + 2);
      if (!frame.startsWith("data:")) continue;
      const data = frame.slice(5).trim();
      if (data === "[DONE]") return;
      onEvent(JSON.parse(data), ctx);
    }
  }
}

function onEvent(e, ctx) {
  const bubble = () => (ctx.bubble = ctx.bubble || assistantBubble());
  switch (e.type) {
    case "title": $("session-title").textContent = e.title; loadSessions(); break;
    case "step": ctx.bubble = null; setStatus(`第 ${e.n}/${e.max} 步`); break;
    case "text": textOf(bubble()).textContent += e.delta; bubble().scrollIntoView({ block: "end" }); break;
    case "reasoning": reasoningOf(bubble()).textContent += e.delta; break;
    case "tool-start": ctx.bubble = null; ctx.tools[e.id] = toolBlock(e.name, e.args); break;
    case "tool-result": finishTool(ctx.tools[e.id] || toolBlock(e.name, ""), e.ok, e.output); break;
    case "permission": showPermission(e.request); break;
    case "permission-closed": { const p = $("perm-" + e.id); if (p) p.remove(); break; }
    case "todos": renderTodos(e.todos); break;
    case "usage": setStatus(`输入 ${e.usage.promptTokens} · 输出 ${e.usage.completionTokens} tokens · 费用 ${e.usage.credit}`); break;
    case "status": addMessage("status", e.text); break;
    case "done":
      if (e.error) addMessage("status error", "出错：" + e.error);
      else if (e.cancelled) addMessage("status", "已中止");
      break;
  }
}

// ───────── image workshop ─────────
$("tab-image").onclick = () => $("image").classList.toggle("hidden");

$("image-plan").onclick = async () => {
  $("image-status").textContent = "正在规划提示词…";
  try {
    const r = await api("/api/image/plan", { request: $("image-request").value, imageModel: $("image-model").value });
    $("image-prompt").value = r.prompt;
    $("image-status").textContent = "";
  } catch (e) { $("image-status").textContent = e.message; }
};

$("image-generate").onclick = async () => {
  $("image-status").textContent = "正在生成…";
  try {
    if (!sessionId) await newSession();
    const r = await api("/api/image/generate", {
      sessionId,
      request: $("image-request").value,
      prompt: $("image-prompt").value || $("image-request").value,
      imageModel: $("image-model").value,
      size: $("image-size").value,
    });
    addMessage("user", $("image-request").value);
    addImage(r.message);
    $("session-title").textContent = r.sessionTitle;
    $("image-status").textContent = "";
    await loadSessions();
  } catch (e) { $("image-status").textContent = e.message; }
};

// ───────── start ─────────
api("/api/state").then(async (s) => {
  applyState(s);
  if (s.loggedIn) await loadSessions();
}).catch((e) => setStatus(e.message));
