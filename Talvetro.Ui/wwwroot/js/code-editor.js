// window.talvetroCodeEditor: the file editor behind CodeEditor — a plain text area with a line-number
// gutter and a small search bar. It reports OnDirtyChangedJs(bool) when the text moves away from (or
// back to) the last saved text, and OnSaveRequestedJs() on ⌘/Ctrl+S.
(() => {
    const editors = new Map();
    let nextId = 1;

    function numberLines(ed) {
        const n = ed.ta.value.split("\n").length;
        if (n === ed.lines) return;
        ed.lines = n;
        let s = "";
        for (let i = 1; i <= n; i++) s += i + "\n";
        ed.gutter.textContent = s;
    }

    function changed(ed) {
        numberLines(ed);
        const dirty = ed.ta.value !== ed.saved;
        if (dirty === ed.dirty) return;
        ed.dirty = dirty;
        ed.ref.invokeMethodAsync("OnDirtyChangedJs", dirty).catch(() => { });
    }

    // Selects the next match after the caret (wrapping) and scrolls it into view.
    function findNext(ed, back) {
        const q = ed.find.value.toLowerCase();
        if (!q) return;
        const text = ed.ta.value.toLowerCase();
        let i = back
            ? text.lastIndexOf(q, Math.max(0, ed.ta.selectionStart - 1))
            : text.indexOf(q, ed.ta.selectionEnd);
        if (i < 0) i = back ? text.lastIndexOf(q) : text.indexOf(q);
        ed.findBar.classList.toggle("none", i < 0);
        if (i < 0) return;
        ed.ta.setSelectionRange(i, i + q.length);
        const line = ed.ta.value.slice(0, i).split("\n").length - 1;
        const lh = parseFloat(getComputedStyle(ed.ta).lineHeight) || 18;
        ed.ta.scrollTop = Math.max(0, line * lh - ed.ta.clientHeight / 2);
        ed.ta.focus();
        ed.find.focus();
    }

    function mount(host, ref, opts) {
        const o = opts || {};
        const id = "ed" + nextId++;
        host.innerHTML =
            '<div class="ce-find" hidden><input type="text" placeholder="Find" spellcheck="false" aria-label="Find">' +
            '<button type="button" data-f="prev" aria-label="Previous match">↑</button>' +
            '<button type="button" data-f="next" aria-label="Next match">↓</button>' +
            '<button type="button" data-f="close" aria-label="Close find">×</button></div>' +
            '<div class="ce-main"><pre class="ce-gutter" aria-hidden="true"></pre>' +
            '<textarea class="ce-text" spellcheck="false" autocapitalize="off" autocomplete="off" wrap="off"></textarea></div>';
        const ed = {
            host, ref, lines: 0, dirty: false,
            ta: host.querySelector(".ce-text"),
            gutter: host.querySelector(".ce-gutter"),
            findBar: host.querySelector(".ce-find"),
            find: host.querySelector(".ce-find input"),
        };
        const doc = o.doc ?? "";
        ed.ta.value = doc;
        ed.saved = doc;
        ed.ta.setAttribute("aria-label", o.fileName ? "Edit " + o.fileName : "Editor");
        ed.indent = /^\t/m.test(doc) ? "\t" : "    ";
        numberLines(ed);

        ed.ta.addEventListener("input", () => changed(ed));
        ed.ta.addEventListener("scroll", () => { ed.gutter.scrollTop = ed.ta.scrollTop; });
        ed.ta.addEventListener("keydown", e => {
            const mod = (e.ctrlKey || e.metaKey) && !e.altKey;
            if (mod && e.key.toLowerCase() === "s") {
                e.preventDefault();
                e.stopPropagation();
                ed.ref.invokeMethodAsync("OnSaveRequestedJs").catch(() => { });
            } else if (e.key === "Tab" && !mod) {
                // Tab indents instead of leaving the editor; insertText keeps the undo history.
                e.preventDefault();
                if (!e.shiftKey) document.execCommand("insertText", false, ed.indent);
            }
        });
        ed.findBar.addEventListener("keydown", e => {
            e.stopPropagation();
            if (e.key === "Enter") { e.preventDefault(); findNext(ed, e.shiftKey); }
            else if (e.key === "Escape") { e.preventDefault(); ed.findBar.hidden = true; ed.ta.focus(); }
        });
        ed.findBar.addEventListener("click", e => {
            const f = e.target.closest("[data-f]")?.dataset.f;
            if (f === "close") { ed.findBar.hidden = true; ed.ta.focus(); }
            else if (f) findNext(ed, f === "prev");
        });
        editors.set(id, ed);
        return id;
    }

    window.talvetroCodeEditor = {
        mount,
        getValue: id => editors.get(id)?.ta.value ?? "",
        setValue(id, text) {
            const ed = editors.get(id);
            if (!ed) return;
            ed.ta.value = text ?? "";
            changed(ed);
        },
        markSaved(id) {
            const ed = editors.get(id);
            if (!ed) return;
            ed.saved = ed.ta.value;
            changed(ed);
        },
        openSearch(id) {
            const ed = editors.get(id);
            if (!ed) return;
            ed.findBar.hidden = false;
            const sel = ed.ta.value.slice(ed.ta.selectionStart, ed.ta.selectionEnd);
            if (sel && !sel.includes("\n")) ed.find.value = sel;
            ed.find.focus();
            ed.find.select();
        },
        focus: id => editors.get(id)?.ta.focus(),
        dispose(id) {
            const ed = editors.get(id);
            if (!ed) return;
            ed.host.innerHTML = "";
            editors.delete(id);
        },
    };
})();
