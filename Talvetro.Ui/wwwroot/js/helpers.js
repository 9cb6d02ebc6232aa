// Small global helpers the components call by name.

/** Position [x, y] that keeps a fixed or absolute menu inside the viewport (6px margin). */
window.talvetroClampToViewport = el => {
    if (!el) return null;
    const r = el.getBoundingClientRect();
    const m = 6;
    const x = Math.max(m, Math.min(r.left, window.innerWidth - m - r.width));
    const y = Math.max(m, Math.min(r.top, window.innerHeight - m - r.height));
    // The caller writes the result back to left/top, so move by the same amount from those.
    const left = parseFloat(el.style.left), top = parseFloat(el.style.top);
    return [(Number.isFinite(left) ? left : r.left) + x - r.left, (Number.isFinite(top) ? top : r.top) + y - r.top];
};

/** Scrolls the file tree row carrying data-path into view. */
window.talvetroRevealRow = (treeEl, path) => {
    const row = treeEl && treeEl.querySelector(`[data-path="${CSS.escape(path)}"]`);
    row?.scrollIntoView({ block: "nearest" });
};

/** Focuses a rename box with the name selected up to its extension. */
window.talvetroSelectBasename = input => {
    if (!input) return;
    const dot = input.value.lastIndexOf(".");
    input.focus();
    input.setSelectionRange(0, dot > 0 ? dot : input.value.length);
};

function flash(row) {
    if (!row) return;
    row.scrollIntoView({ block: "center" });
    row.classList.add("flash");
    setTimeout(() => row.classList.remove("flash"), 1600);
}

/** Scrolls the preview to a 1-based line (rows carry data-line) and flashes it. */
window.talvetroScrollToLine = (root, line) => {
    flash(root && root.querySelector(`[data-line="${line}"]`));
};

/** Scrolls the diff to the change run with this ordinal (rows carry data-change) and flashes it. */
window.talvetroScrollToChange = (root, ordinal) => {
    flash(root && root.querySelector(`[data-change="${ordinal}"]`));
};
