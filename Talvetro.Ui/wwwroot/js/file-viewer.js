// File viewer helpers: ⌘/Ctrl+A scoped to the shown file, the in-place find bar (marks matches
// with the CSS highlight API, so the Blazor-rendered DOM stays untouched) and image pan/zoom.

const handles = new Map();
let nextId = 1;

function add(state) {
    const id = nextId++;
    handles.set(id, state);
    return id;
}

const isEditable = el => !!(el && el.closest && el.closest("input, textarea, select, [contenteditable]"));
const modKey = e => (e.ctrlKey || e.metaKey) && !e.altKey;

// --- select all ---------------------------------------------------------------------------------

export function scopeSelectAll(root) {
    const onKey = e => {
        if (!modKey(e) || e.key.toLowerCase() !== "a" || isEditable(e.target)) return;
        const body = root.querySelector(".vw-body .preview, .vw-body .diff");
        if (!body) return;
        e.preventDefault();
        const range = document.createRange();
        range.selectNodeContents(body);
        const sel = window.getSelection();
        sel.removeAllRanges();
        sel.addRange(range);
    };
    root.addEventListener("keydown", onKey);
    return add({ dispose: () => root.removeEventListener("keydown", onKey) });
}

export function disposeSelectAll(id) {
    handles.get(id)?.dispose();
    handles.delete(id);
}

// --- find ---------------------------------------------------------------------------------------

const MAX_HITS = 5000;
const canHighlight = typeof CSS !== "undefined" && "highlights" in CSS && typeof Highlight === "function";

export function mountFind(root, findHost, dotnetRef) {
    const st = { root, findHost, bar: null, input: null, count: null, ranges: [], at: -1 };
    st.onKey = e => {
        if (!modKey(e) || e.key.toLowerCase() !== "f") return;
        e.preventDefault();
        dotnetRef.invokeMethodAsync("OnFindRequested").catch(() => { });
    };
    root.addEventListener("keydown", st.onKey);
    return add(st);
}

function buildBar(st) {
    const bar = document.createElement("div");
    bar.className = "fv-find";
    bar.innerHTML =
        '<input class="fv-find-in" type="text" placeholder="Find in file" spellcheck="false" aria-label="Find in file">' +
        '<span class="fv-find-n"></span>' +
        '<button type="button" data-find="prev" title="Previous (Shift+Enter)" aria-label="Previous match">↑</button>' +
        '<button type="button" data-find="next" title="Next (Enter)" aria-label="Next match">↓</button>' +
        '<button type="button" data-find="close" title="Close (Esc)" aria-label="Close find">×</button>';
    st.input = bar.querySelector("input");
    st.count = bar.querySelector(".fv-find-n");
    st.input.addEventListener("input", () => { st.at = -1; search(st); step(st, 1); });
    // Keys typed here stay here: the viewer's own keys (Esc closes, +/- zoom) must not fire.
    bar.addEventListener("keydown", e => {
        e.stopPropagation();
        if (e.key === "Enter") { e.preventDefault(); step(st, e.shiftKey ? -1 : 1); }
        else if (e.key === "Escape") { e.preventDefault(); close(st); st.root.focus(); }
        else if (modKey(e) && e.key.toLowerCase() === "f") { e.preventDefault(); st.input.select(); }
    });
    bar.addEventListener("click", e => {
        const what = e.target.closest("[data-find]")?.dataset.find;
        if (what === "prev") step(st, -1);
        else if (what === "next") step(st, 1);
        else if (what === "close") { close(st); st.root.focus(); }
    });
    st.bar = bar;
}

// Lines are searched one by one (their text is split over token spans); line numbers are skipped.
function search(st) {
    st.ranges = [];
    const q = st.input.value;
    const body = st.root.querySelector(".vw-body");
    if (q && body) {
        const needle = q.toLowerCase();
        let lines = body.querySelectorAll(".ptext, .dtext");
        if (lines.length === 0) lines = [body];
        for (const line of lines) {
            const nodes = [];
            let text = "";
            const walker = document.createTreeWalker(line, NodeFilter.SHOW_TEXT, {
                acceptNode: n => n.parentElement && n.parentElement.closest(".pno, .dno, .dsign, .fv-find")
                    ? NodeFilter.FILTER_REJECT : NodeFilter.FILTER_ACCEPT,
            });
            for (let n = walker.nextNode(); n; n = walker.nextNode()) {
                nodes.push({ node: n, start: text.length });
                text += n.data;
            }
            const hay = text.toLowerCase();
            for (let i = hay.indexOf(needle); i >= 0 && st.ranges.length < MAX_HITS; i = hay.indexOf(needle, i + needle.length)) {
                const range = document.createRange();
                const a = locate(nodes, i), b = locate(nodes, i + needle.length);
                range.setStart(a.node, a.offset);
                range.setEnd(b.node, b.offset);
                st.ranges.push(range);
            }
        }
    }
    paint(st);
}

function locate(nodes, pos) {
    let k = nodes.length - 1;
    while (k > 0 && nodes[k].start > pos) k--;
    return { node: nodes[k].node, offset: Math.min(pos - nodes[k].start, nodes[k].node.data.length) };
}

function paint(st) {
    const n = st.ranges.length;
    if (st.count) {
        st.count.textContent = !st.input.value ? "" : n === 0 ? "no matches" : `${st.at + 1}/${n}`;
        st.bar.classList.toggle("none", !!st.input.value && n === 0);
    }
    if (!canHighlight) return;
    if (n === 0) {
        CSS.highlights.delete("fv-hit");
        CSS.highlights.delete("fv-cur");
        return;
    }
    CSS.highlights.set("fv-hit", new Highlight(...st.ranges));
    if (st.at >= 0) CSS.highlights.set("fv-cur", new Highlight(st.ranges[st.at]));
    else CSS.highlights.delete("fv-cur");
}

function step(st, dir) {
    const n = st.ranges.length;
    if (n === 0) { paint(st); return; }
    st.at = st.at < 0 ? (dir > 0 ? 0 : n - 1) : (st.at + dir + n) % n;
    paint(st);
    const range = st.ranges[st.at];
    range.startContainer.parentElement?.scrollIntoView({ block: "center", inline: "nearest" });
    if (!canHighlight) {
        const sel = window.getSelection();
        sel.removeAllRanges();
        sel.addRange(range);
    }
}

function close(st) {
    st.bar?.remove();
    st.bar = null;
    st.ranges = [];
    st.at = -1;
    if (canHighlight) {
        CSS.highlights.delete("fv-hit");
        CSS.highlights.delete("fv-cur");
    }
}

export function openFind(id) {
    const st = handles.get(id);
    if (!st) return;
    if (!st.bar) {
        const keep = st.input?.value ?? "";
        buildBar(st);
        st.input.value = keep;
        st.findHost.appendChild(st.bar);
        if (keep) search(st);
    }
    st.input.focus();
    st.input.select();
}

export function closeFind(id) {
    const st = handles.get(id);
    if (st) close(st);
}

/** Re-marks the view after its content changed, keeping the position where it still exists. */
export function refreshFind(id) {
    const st = handles.get(id);
    if (!st || !st.bar) return;
    const at = st.at;
    search(st);
    st.at = Math.min(at, st.ranges.length - 1);
    paint(st);
}

export function disposeFind(id) {
    const st = handles.get(id);
    if (!st) return;
    close(st);
    st.root.removeEventListener("keydown", st.onKey);
    handles.delete(id);
}

// --- image pan / zoom ---------------------------------------------------------------------------

const MIN_SCALE = 0.05, MAX_SCALE = 32, STEP = 1.25;

export function mountImage(viewport, img, dotnetRef) {
    const st = { viewport, img, scale: 1, fit: true, rotation: 0, tx: 0, ty: 0 };
    const size = () => ({ w: img.naturalWidth || 300, h: img.naturalHeight || 150 });

    st.fitScale = () => {
        const { w, h } = size();
        const turned = st.rotation % 180 !== 0;
        const bw = turned ? h : w, bh = turned ? w : h;
        const vw = viewport.clientWidth - 32, vh = viewport.clientHeight - 32;
        if (vw <= 0 || vh <= 0) return 1;
        return Math.min(1, vw / bw, vh / bh);
    };
    st.apply = () => {
        if (st.fit) { st.scale = st.fitScale(); st.tx = 0; st.ty = 0; }
        img.style.transform =
            `translate(-50%, -50%) translate(${st.tx}px, ${st.ty}px) rotate(${st.rotation}deg) scale(${st.scale})`;
        viewport.classList.toggle("pannable", !st.fit);
        // A pan changes none of these, so it costs no round trip.
        const state = [Math.round(st.scale * 100), st.fit, img.naturalWidth, img.naturalHeight, st.rotation];
        if (state.join() === st.reported) return;
        st.reported = state.join();
        dotnetRef.invokeMethodAsync("OnImageState", ...state).catch(() => { });
    };
    st.zoomTo = (scale, cx, cy) => {
        const next = Math.min(MAX_SCALE, Math.max(MIN_SCALE, scale));
        // Keep the point under the cursor (relative to the viewport centre) in place.
        const k = next / st.scale;
        st.tx = cx - (cx - st.tx) * k;
        st.ty = cy - (cy - st.ty) * k;
        st.scale = next;
        st.fit = false;
        st.apply();
    };

    st.onWheel = e => {
        e.preventDefault();
        const r = viewport.getBoundingClientRect();
        if (e.ctrlKey || e.metaKey || st.fit) {
            const cx = e.clientX - r.left - r.width / 2, cy = e.clientY - r.top - r.height / 2;
            st.zoomTo(st.scale * Math.pow(STEP, -Math.sign(e.deltaY)), cx, cy);
        } else {
            st.tx -= e.deltaX;
            st.ty -= e.deltaY;
            st.apply();
        }
    };
    st.onDown = e => {
        if (e.button !== 0 || st.fit) return;
        e.preventDefault();
        const x0 = e.clientX - st.tx, y0 = e.clientY - st.ty;
        viewport.setPointerCapture(e.pointerId);
        const move = ev => { st.tx = ev.clientX - x0; st.ty = ev.clientY - y0; st.apply(); };
        const up = () => {
            viewport.removeEventListener("pointermove", move);
            viewport.removeEventListener("pointerup", up);
            viewport.removeEventListener("pointercancel", up);
        };
        viewport.addEventListener("pointermove", move);
        viewport.addEventListener("pointerup", up);
        viewport.addEventListener("pointercancel", up);
    };
    st.onDbl = () => {
        if (st.fit) st.zoomTo(1, 0, 0);
        else { st.fit = true; st.apply(); }
    };
    viewport.addEventListener("wheel", st.onWheel, { passive: false });
    viewport.addEventListener("pointerdown", st.onDown);
    viewport.addEventListener("dblclick", st.onDbl);
    st.resize = new ResizeObserver(() => { if (st.fit) st.apply(); });
    st.resize.observe(viewport);
    if (img.complete) st.apply();
    img.addEventListener("load", st.apply);
    return add(st);
}

export function imageAction(id, action) {
    const st = handles.get(id);
    if (!st) return;
    switch (action) {
        case "in": st.zoomTo(st.scale * STEP, 0, 0); break;
        case "out": st.zoomTo(st.scale / STEP, 0, 0); break;
        case "fit": st.fit = true; st.apply(); break;
        case "actual": st.fit = false; st.scale = 1; st.tx = 0; st.ty = 0; st.apply(); break;
        case "left": st.rotation = (st.rotation + 270) % 360; st.apply(); break;
        case "right": st.rotation = (st.rotation + 90) % 360; st.apply(); break;
    }
}

export function disposeImage(id) {
    const st = handles.get(id);
    if (!st) return;
    st.viewport.removeEventListener("wheel", st.onWheel);
    st.viewport.removeEventListener("pointerdown", st.onDown);
    st.viewport.removeEventListener("dblclick", st.onDbl);
    st.img.removeEventListener("load", st.apply);
    st.resize.disconnect();
    handles.delete(id);
}
