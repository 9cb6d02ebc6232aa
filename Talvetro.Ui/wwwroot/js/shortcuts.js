// App-wide keyboard shortcuts, reported to MainLayout.OnShortcut(action).
// ⌘ on macOS, Ctrl elsewhere. Inside a terminal, where Ctrl+letter belongs to the shell, the
// non-mac form also needs Shift.

const isMac = /Mac|iPhone|iPad/.test(navigator.platform || navigator.userAgent);
let listener = null;

function actionFor(e) {
    const mod = isMac ? e.metaKey && !e.ctrlKey : e.ctrlKey && !e.metaKey;
    if (!mod || e.altKey) return null;
    const inTerminal = !!(e.target && e.target.closest && e.target.closest(".xterm"));
    if (inTerminal && !isMac && !e.shiftKey) return null;
    switch (e.code) {
        case "KeyN": return "new";
        case "Comma": return "settings";
        case "KeyB": return "toggle-sidebar";
        case "Backslash": return "toggle-files";
        case "KeyP": return e.shiftKey ? "toggle-preview" : null;
        default: return null;
    }
}

export function register(dotnetRef) {
    unregister();
    listener = e => {
        const action = actionFor(e);
        if (!action) return;
        e.preventDefault();
        e.stopPropagation();
        dotnetRef.invokeMethodAsync("OnShortcut", action).catch(() => { });
    };
    window.addEventListener("keydown", listener, true);
}

export function unregister() {
    if (listener) window.removeEventListener("keydown", listener, true);
    listener = null;
}
