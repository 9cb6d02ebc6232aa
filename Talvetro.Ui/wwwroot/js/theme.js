// Theme module behind ThemeInterop: applies theme, accent, surface and density to <html> and keeps
// them in localStorage. The page also loads it as a module script, so a reload applies the stored
// appearance before the circuit starts.

import { load, store } from "./layout.js";

const KINDS = ["theme", "accent", "surface", "density"];
const KEY = kind => "talvetro." + kind;
const dark = window.matchMedia("(prefers-color-scheme: dark)");
const subscribers = new Map();
let nextId = 1;
let effective = null;

const read = kind => load(KEY(kind));

function resolve(theme) {
    if (theme === "dark" || theme === "light") return theme;
    return dark.matches ? "dark" : "light";
}

function apply() {
    const root = document.documentElement;
    const theme = resolve(read("theme") ?? "system");
    root.dataset.theme = theme;
    root.dataset.surface = read("surface") ?? "ink";
    root.dataset.density = read("density") ?? "regular";
    const accent = read("accent");
    if (accent) root.style.setProperty("--accent", accent);
    else root.style.removeProperty("--accent");
    if (theme !== effective) {
        const first = effective === null;
        effective = theme;
        if (!first) {
            for (const ref of subscribers.values()) {
                ref.invokeMethodAsync("OnThemeChanged", theme).catch(() => { });
            }
        }
    }
}

/** The stored settings; keys that were never set are absent. */
export function get() {
    const out = {};
    for (const kind of KINDS) {
        const v = read(kind);
        if (v !== null) out[kind] = v;
    }
    return out;
}

/** Stores and applies one setting. */
export function set(kind, value) {
    store(KEY(kind), value); // storage off: applies for this page only
    apply();
}

/** The theme in effect, "dark" or "light". */
export function getTheme() {
    return effective ?? resolve(read("theme") ?? "system");
}

export function subscribe(dotnetRef) {
    const id = nextId++;
    subscribers.set(id, dotnetRef);
    return id;
}

export function unsubscribe(id) {
    subscribers.delete(id);
}

dark.addEventListener("change", apply);
apply();
