// The terminal behind TerminalView: an xterm.js instance per handle, fitted to its host and wired to
// the session through the .NET callbacks OnInput, OnResize, OnLoopbackUrlClicked,
// OnExternalUrlClicked, OnFileRefClicked and OnSessionResetDetected. Raw PTY bytes come in through
// write(); typed text goes out as strings. xterm and its fit and WebGL addons are the page's globals
// (lib/xterm.js, lib/addon-fit.js, lib/addon-webgl.js). The debug page's globals __setTermOpts and
// __termDiag live here too, so the page also loads this file as a module script.

import { load, store, openExternal } from "./layout.js";

const DEFAULT_FONT = '"JetBrains Mono", "Cascadia Mono", Menlo, Consolas, "DejaVu Sans Mono", "Liberation Mono", monospace';
const LOOPBACK = new Set(["localhost", "127.0.0.1", "0.0.0.0", "[::1]", "[::]"]);
const URL_RE = /\bhttps?:\/\/[^\s"'`<>]+/g;
const TOKEN_RE = /[^\s"'`()<>\[\]{},;|]+/g;

const terminals = new Map();
let nextHandle = 1;

// Debug-page options, applied to the next mount.
const debugOpts = { renderer: "webgl", isolate: "", fontFamily: null, letterSpacing: 0 };
const ISOLATE = {
    "contain-paint": ["contain", "paint"],
    "contain-strict": ["contain", "strict"],
    "contain-layout-paint": ["contain", "layout paint style"],
    "will-change": ["willChange", "transform"],
    "translatez": ["transform", "translateZ(0)"],
    "isolation": ["isolation", "isolate"],
};

const ANSI_DARK = {
    black: "#1b1f24", red: "#f47067", green: "#57c785", yellow: "#e0b95a", blue: "#6cb6ff",
    magenta: "#dcbdfb", cyan: "#56d4dd", white: "#c9d1d9",
    brightBlack: "#6e7681", brightRed: "#ff938a", brightGreen: "#7ee2a8", brightYellow: "#f2cc60",
    brightBlue: "#96d0ff", brightMagenta: "#eedcff", brightCyan: "#83e5ec", brightWhite: "#f0f6fc",
};
const ANSI_LIGHT = {
    black: "#24292f", red: "#cf222e", green: "#116329", yellow: "#7d5600", blue: "#0550ae",
    magenta: "#8250df", cyan: "#0e7490", white: "#6e7781",
    brightBlack: "#57606a", brightRed: "#a40e26", brightGreen: "#1a7f37", brightYellow: "#633c01",
    brightBlue: "#0969da", brightMagenta: "#6639ba", brightCyan: "#0b5563", brightWhite: "#8c959f",
};

function themeFor(host, darkOnly) {
    const css = getComputedStyle(host);
    const v = (name, fallback) => css.getPropertyValue(name).trim() || fallback;
    const dark = darkOnly || document.documentElement.dataset.theme !== "light";
    return {
        ...(dark ? ANSI_DARK : ANSI_LIGHT),
        background: v("--term-bg", dark ? "#0e1116" : "#fbfbfa"),
        foreground: v("--term-fg", dark ? "#d6dde6" : "#1f2328"),
        cursor: v("--accent", dark ? "#45d68b" : "#1a7f37"),
        cursorAccent: v("--term-bg", dark ? "#0e1116" : "#fbfbfa"),
        selectionBackground: dark ? "rgba(120,160,220,.35)" : "rgba(60,110,200,.25)",
    };
}

// --- mount ------------------------------------------------------------------------------------

export function mount(host, dotnetRef, opts) {
    const o = opts || {};
    const handle = nextHandle++;
    const isolate = ISOLATE[debugOpts.isolate];
    if (isolate) host.style[isolate[0]] = isolate[1];

    const term = new window.Terminal({
        convertEol: !!o.convertEol,
        cursorBlink: true,
        fontFamily: debugOpts.fontFamily || DEFAULT_FONT,
        fontSize: 13,
        letterSpacing: debugOpts.letterSpacing || 0,
        scrollback: 10000,
        macOptionIsMeta: true,
        theme: themeFor(host, !!o.darkOnly),
    });
    const fit = new window.FitAddon.FitAddon();
    term.loadAddon(fit);
    term.open(host);

    const t = {
        handle, host, term, fit, ref: dotnetRef, darkOnly: !!o.darkOnly, newTab: !!o.externalLinksInNewTab,
        pending: "", sending: false, reported: null, live: false, lastReset: 0,
        mods: { ctrl: false, shift: false, alt: false }, bar: null, refs: null, webgl: null,
    };
    terminals.set(handle, t);
    if (debugOpts.renderer === "webgl") loadWebgl(t);

    term.onData(data => send(t, applyMods(t, data)));
    term.parser.registerCsiHandler({ final: "J" }, params => { if (params[0] === 3) resetSeen(t); return false; });
    term.parser.registerEscHandler({ final: "c" }, () => { resetSeen(t); return false; });
    term.registerLinkProvider({ provideLinks: (y, cb) => cb(linksOn(t, y)) });

    t.resize = new ResizeObserver(() => {
        clearTimeout(t.resizeTimer);
        t.resizeTimer = setTimeout(() => refit(t), 30);
    });
    t.resize.observe(host);
    // The root's style attribute changes on every resizer drag frame, so a theme is set only when it differs.
    t.themeJson = JSON.stringify(term.options.theme);
    t.themeWatch = new MutationObserver(() => {
        const theme = themeFor(host, t.darkOnly), json = JSON.stringify(theme);
        if (json !== t.themeJson) { t.themeJson = json; term.options.theme = theme; }
    });
    t.themeWatch.observe(document.documentElement, { attributes: true, attributeFilter: ["data-theme", "data-surface", "style"] });

    safeFit(t);
    return { handle, cols: term.cols, rows: term.rows };
}

// WebGL where a context can be had; without one, or once it is lost, the terminal stays on or goes
// back to xterm's DOM renderer.
function loadWebgl(t) {
    try {
        const gl = new window.WebglAddon.WebglAddon();
        gl.onContextLoss(() => { t.webgl = null; gl.dispose(); });
        t.term.loadAddon(gl);
        t.webgl = gl;
    } catch { /* no WebGL2: stay on DOM */ }
}

function safeFit(t) {
    try { t.fit.fit(); } catch { /* host not laid out yet */ }
}

// Fits to the host and tells the PTY when the size changed; a hidden host (inactive tab) keeps its size.
function refit(t) {
    if (!terminals.has(t.handle) || t.host.clientWidth === 0 || t.host.clientHeight === 0) return;
    safeFit(t);
    const { cols, rows } = t.term;
    if (t.reported && t.reported.cols === cols && t.reported.rows === rows) return;
    t.reported = { cols, rows };
    t.ref.invokeMethodAsync("OnResize", cols, rows).catch(() => { });
}

// Input is sent one call at a time, so keystrokes reach the PTY in order.
function send(t, data) {
    if (!data) return;
    t.pending += data;
    if (!t.sending) flush(t);
}

async function flush(t) {
    t.sending = true;
    while (t.pending) {
        const data = t.pending;
        t.pending = "";
        try { await t.ref.invokeMethodAsync("OnInput", data); } catch { /* circuit gone */ }
    }
    t.sending = false;
}

function resetSeen(t) {
    const now = Date.now();
    if (!t.live || now - t.lastReset < 1000) return;
    t.lastReset = now;
    t.ref.invokeMethodAsync("OnSessionResetDetected").catch(() => { });
}

export function write(handle, bytes) {
    terminals.get(handle)?.term.write(bytes);
}

/** After the replay snapshot: fit, show the bottom, and from now on watch for resets. */
export function syncViewport(handle) {
    const t = terminals.get(handle);
    if (!t) return;
    refit(t);
    t.term.scrollToBottom();
    t.live = true;
}

export function dispose(handle) {
    const t = terminals.get(handle);
    if (!t) return;
    terminals.delete(handle);
    clearTimeout(t.resizeTimer);
    t.resize.disconnect();
    t.themeWatch.disconnect();
    t.term.dispose();
}

// --- key bar ------------------------------------------------------------------------------------

const ARROW = { up: "A", down: "B", right: "C", left: "D" };

function modParam(m) {
    return 1 + (m.shift ? 1 : 0) + (m.alt ? 2 : 0) + (m.ctrl ? 4 : 0);
}

function clearMods(t) {
    t.mods = { ctrl: false, shift: false, alt: false };
    t.bar?.querySelectorAll(".kb-mod").forEach(b => b.classList.remove("armed"));
}

// Sticky modifiers from the key bar apply to the next typed key.
function applyMods(t, data) {
    const m = t.mods;
    if (!m.ctrl && !m.shift && !m.alt) return data;
    let out = data;
    if (data.length === 1) {
        let ch = m.shift ? data.toUpperCase() : data;
        if (m.ctrl) {
            const c = ch.toUpperCase().charCodeAt(0);
            if (c >= 64 && c <= 95) ch = String.fromCharCode(c - 64);
            else if (ch === " ") ch = "\x00";
            else if (ch === "?") ch = "\x7f";
        }
        out = (m.alt ? "\x1b" : "") + ch;
    }
    clearMods(t);
    return out;
}

function keySeq(t, key) {
    const m = t.mods;
    const any = m.ctrl || m.shift || m.alt;
    if (ARROW[key]) {
        if (any) return `\x1b[1;${modParam(m)}${ARROW[key]}`;
        return (t.term.modes.applicationCursorKeysMode ? "\x1bO" : "\x1b[") + ARROW[key];
    }
    switch (key) {
        case "esc": return (m.alt ? "\x1b" : "") + "\x1b";
        case "tab": return m.shift ? "\x1b[Z" : "\t";
        case "shift-tab": return "\x1b[Z";
        case "ctrl-c": return "\x03";
        default: return "";
    }
}

export function initKeyBar(handle, barEl) {
    const t = terminals.get(handle);
    if (!t || !barEl) return;
    t.bar = barEl;
    const collapsed = load("talvetro.keybar");
    barEl.classList.toggle("collapsed",
        collapsed === null ? window.matchMedia("(pointer: fine)").matches : collapsed === "1");

    let repeat = null, held = false;
    const stop = () => {
        clearTimeout(repeat); clearInterval(repeat); repeat = null;
        if (held) { held = false; clearMods(t); }
    };
    const press = key => {
        if (key === "ctrl" || key === "shift" || key === "alt") {
            t.mods[key] = !t.mods[key];
            barEl.querySelector(`[data-kb="${key}"]`)?.classList.toggle("armed", t.mods[key]);
            return;
        }
        send(t, keySeq(t, key));
        if (!held) clearMods(t);
    };

    // pointerdown keeps the focus in the terminal; repeatable keys repeat while held.
    barEl.addEventListener("pointerdown", e => {
        const btn = e.target.closest("button");
        if (!btn) return;
        e.preventDefault();
        if (btn.hasAttribute("data-kb-collapse") || btn.hasAttribute("data-kb-expand")) {
            const now = btn.hasAttribute("data-kb-collapse");
            barEl.classList.toggle("collapsed", now);
            store("talvetro.keybar", now ? "1" : "0");
            return;
        }
        const key = btn.dataset.kb;
        if (!key) return;
        stop();
        held = btn.classList.contains("repeatable");
        press(key);
        t.term.focus();
        if (held) {
            try { btn.setPointerCapture(e.pointerId); } catch { /* pointer already gone */ }
            repeat = setTimeout(() => { repeat = setInterval(() => press(key), 70); }, 400);
        }
    });
    for (const ev of ["pointerup", "pointerleave", "pointercancel"]) barEl.addEventListener(ev, stop);
}

// --- links: URLs and file references ---------------------------------------------------------------

export function setFileRefs(handle, root, paths, uniqueNames) {
    const t = terminals.get(handle);
    if (!t) return;
    const base = (root || "").replace(/[\\/]+$/, "");
    t.refs = { root: base, paths: new Set(paths || []), unique: uniqueNames || {} };
}

function linksOn(t, y) {
    const line = t.term.buffer.active.getLine(y - 1);
    if (!line) return undefined;
    const text = line.translateToString(true);
    const links = [];
    const taken = [];
    const link = (start, length, activate) => {
        taken.push([start, start + length]);
        links.push({
            range: { start: { x: start + 1, y }, end: { x: start + length, y } },
            text: text.substr(start, length),
            decorations: { underline: true, pointerCursor: true },
            activate: (_e, _text) => activate(),
        });
    };

    for (const m of text.matchAll(URL_RE)) {
        const url = m[0].replace(/[.,;:!?'")\]}]+$/, "");
        link(m.index, url.length, () => openUrl(t, url));
    }
    if (t.refs && (t.refs.paths.size > 0 || Object.keys(t.refs.unique).length > 0)) {
        for (const m of text.matchAll(TOKEN_RE)) {
            const start = m.index;
            if (taken.some(([a, b]) => start < b && start + m[0].length > a)) continue;
            const token = m[0].replace(/[.,:;!?]+$/, "");
            const ref = fileRef(t.refs, token);
            if (ref) link(start, token.length, () => t.ref.invokeMethodAsync("OnFileRefClicked", ref.path, ref.line).catch(() => { }));
        }
    }
    return links.length ? links : undefined;
}

// "src/a.cs", "./src/a.cs:12", "/abs/root/src/a.cs:12:4" or a unique "a.cs:12" → { path, line }.
function fileRef(refs, token) {
    const m = /^(.*?)(?::(\d+))?(?::\d+)?$/.exec(token);
    let p = m[1].replace(/\\/g, "/");
    const line = m[2] ? parseInt(m[2], 10) : 0;
    if (refs.root && p.startsWith(refs.root.replace(/\\/g, "/") + "/")) p = p.slice(refs.root.length + 1);
    if (p.startsWith("./")) p = p.slice(2);
    if (refs.paths.has(p)) return { path: p, line };
    if (!p.includes("/") && Object.prototype.hasOwnProperty.call(refs.unique, p)) return { path: refs.unique[p], line };
    return null;
}

function openUrl(t, url) {
    let parsed;
    try { parsed = new URL(url); } catch { return; }
    if (LOOPBACK.has(parsed.hostname) || LOOPBACK.has(`[${parsed.hostname}]`)) {
        const port = parsed.port ? parseInt(parsed.port, 10) : (parsed.protocol === "https:" ? 443 : 80);
        t.ref.invokeMethodAsync("OnLoopbackUrlClicked", port, url).catch(() => { });
    } else if (t.newTab) {
        openExternal(url);
    } else {
        t.ref.invokeMethodAsync("OnExternalUrlClicked", url).catch(() => { });
    }
}

// --- debug page ---------------------------------------------------------------------------------

window.__setTermOpts = opts => {
    Object.assign(debugOpts, opts || {});
};

window.__termDiag = () => ({
    devicePixelRatio: window.devicePixelRatio,
    userAgent: navigator.userAgent,
    requested: { ...debugOpts },
    webfontLoaded: document.fonts ? document.fonts.check('13px "JetBrains Mono"') : null,
    terminals: [...terminals.values()].map(t => {
        const screen = t.host.querySelector(".xterm-screen");
        return {
            handle: t.handle,
            cols: t.term.cols,
            rows: t.term.rows,
            renderer: t.webgl ? "webgl" : "dom",
            fontFamily: t.term.options.fontFamily,
            fontSize: t.term.options.fontSize,
            letterSpacing: t.term.options.letterSpacing,
            hostPx: [t.host.clientWidth, t.host.clientHeight],
            screenPx: screen ? [screen.clientWidth, screen.clientHeight] : null,
            cellPx: screen && t.term.cols ? [screen.clientWidth / t.term.cols, screen.clientHeight / t.term.rows] : null,
            isolate: debugOpts.isolate || "none",
            live: t.live,
        };
    }),
});
