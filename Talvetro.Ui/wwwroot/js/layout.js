// Layout helpers: panel resizers with persisted widths, the compact-viewport watch, per-folder
// dock flags, the preview frame watch and a few browser actions.

const SIZE_PREFIX = "talvetro.size.";
const COMPACT = "(max-width: 760px)";

export function store(key, value) {
    try { localStorage.setItem(key, value); } catch { /* storage off */ }
}
export function load(key) {
    try { return localStorage.getItem(key); } catch { return null; }
}

/** Restores every persisted panel width onto the root element. */
export function init() {
    try {
        for (let i = 0; i < localStorage.length; i++) {
            const key = localStorage.key(i);
            if (!key || !key.startsWith(SIZE_PREFIX)) continue;
            const saved = JSON.parse(localStorage.getItem(key));
            if (saved && saved.cssVar && saved.px > 0) {
                document.documentElement.style.setProperty(saved.cssVar, saved.px + "px");
            }
        }
    } catch { /* storage off or a foreign value */ }
}

/** Calls SetCompact(bool) whenever the viewport crosses the compact width; returns the current state. */
export function watchCompact(dotnetRef) {
    const mq = window.matchMedia(COMPACT);
    mq.addEventListener("change", e => dotnetRef.invokeMethodAsync("SetCompact", e.matches).catch(() => { }));
    return mq.matches;
}

/**
 * Makes the handle drag-resize a panel whose width lives in the CSS variable. side is where the
 * handle sits on the panel: "right" grows to the right (a left sidebar), "left" grows to the left
 * (a right dock). Safe to call again for the same handle.
 */
export function attachResizer(handle, cssVar, storageKey, side, min, max) {
    if (!handle || handle.__talvetroResizer) return;
    handle.__talvetroResizer = true;
    const root = document.documentElement;
    const key = SIZE_PREFIX + storageKey;

    function clamp(px) { return Math.round(Math.min(max, Math.max(min, px))); }
    function current() {
        const v = parseFloat(getComputedStyle(root).getPropertyValue(cssVar));
        return Number.isFinite(v) ? v : min;
    }

    handle.addEventListener("pointerdown", e => {
        if (e.button !== 0) return;
        e.preventDefault();
        const startX = e.clientX;
        const startW = current();
        let last = startW;
        handle.setPointerCapture(e.pointerId);
        document.body.classList.add("resizing");
        const move = ev => {
            const dx = ev.clientX - startX;
            last = clamp(side === "left" ? startW - dx : startW + dx);
            root.style.setProperty(cssVar, last + "px");
        };
        const up = () => {
            handle.removeEventListener("pointermove", move);
            handle.removeEventListener("pointerup", up);
            handle.removeEventListener("pointercancel", up);
            document.body.classList.remove("resizing");
            store(key, JSON.stringify({ cssVar, px: last }));
        };
        handle.addEventListener("pointermove", move);
        handle.addEventListener("pointerup", up);
        handle.addEventListener("pointercancel", up);
    });
    handle.addEventListener("dblclick", () => {
        root.style.removeProperty(cssVar);
        try { localStorage.removeItem(key); } catch { /* storage off */ }
    });
}

function dockFlag(name, folder, value) {
    const key = "talvetro.dock." + name + ":" + folder;
    if (value === undefined) return load(key) === "1";
    store(key, value ? "1" : "0");
}

export function getFilesDock(folder) { return dockFlag("files", folder); }
export function setFilesDock(folder, open) { dockFlag("files", folder, open); }
export function getDbDock(folder) { return dockFlag("db", folder); }
export function setDbDock(folder, open) { dockFlag("db", folder, open); }
export function getDotnetDock(folder) { return dockFlag("dotnet", folder); }
export function setDotnetDock(folder, open) { dockFlag("dotnet", folder, open); }
export function getRepoDock(folder) { return dockFlag("repo", folder); }
export function setRepoDock(folder, open) { dockFlag("repo", folder, open); }

/** Reports FrameLoaded(nonce) once the frame loads, or after timeoutMs at the latest. */
export function watchPreviewFrame(iframe, dotnetRef, nonce, timeoutMs) {
    if (!iframe) return;
    let done = false;
    const report = () => {
        if (done) return;
        done = true;
        clearTimeout(timer);
        dotnetRef.invokeMethodAsync("FrameLoaded", nonce).catch(() => { });
    };
    const timer = setTimeout(report, timeoutMs);
    iframe.addEventListener("load", report, { once: true });
}

/** Asks the host for the preview cookie before a preview frame loads. */
export async function mintPreviewSession() {
    try { await fetch("preview/session", { method: "POST", credentials: "include" }); }
    catch { /* the frame shows the proxy's own answer */ }
}

export function openExternal(url) {
    window.open(url, "_blank", "noopener,noreferrer");
}

export async function copyText(text) {
    try {
        await navigator.clipboard.writeText(text);
        return true;
    } catch {
        const ta = document.createElement("textarea");
        ta.value = text;
        ta.style.cssText = "position:fixed;opacity:0";
        document.body.appendChild(ta);
        ta.select();
        let ok = false;
        try { ok = document.execCommand("copy"); } catch { /* no clipboard */ }
        ta.remove();
        return ok;
    }
}
