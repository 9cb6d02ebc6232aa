// window.talvetroUpload: file uploads into the files dock.
//  - armDropzone(el, ref): files dropped on el (or on a row in it) are staged as a batch; the target
//    directory is the nearest data-upload-dir, and ref.OnFilesDropped(destDir, id, items) decides.
//  - armUploadTriggers(el, ref): a click on any [data-upload-trigger] element inside el opens the
//    file chooser; same flow.
//  - start(id, conflict, skip, ref) posts each top-level item as one multipart request to
//    /files/upload (fields folder, destDir, conflict and the antiforgery token from
//    /files/upload-token, then the files), reporting OnUploadProgress(i, pct),
//    OnUploadItemDone(i, status) and OnUploadComplete(id, uploaded, cancelled).
// The workspace folder comes from el's data-upload-folder.
(() => {
    const TOKEN_FIELD = "__RequestVerificationToken";
    const batches = new Map();
    let nextId = 1;

    const hasFiles = e => !!e.dataTransfer && [...e.dataTransfer.types].includes("Files");

    // Reads a dropped directory entry into { file, path } pairs.
    async function walk(entry, prefix, out) {
        if (entry.isFile) {
            const file = await new Promise((res, rej) => entry.file(res, rej));
            out.push({ file, path: prefix + entry.name });
            return;
        }
        const reader = entry.createReader();
        for (; ;) {
            const chunk = await new Promise((res, rej) => reader.readEntries(res, rej));
            if (chunk.length === 0) break;
            for (const child of chunk) await walk(child, prefix + entry.name + "/", out);
        }
    }

    function stage(el, ref, destDir, items) {
        const id = "up" + Date.now().toString(36) + "-" + nextId++;
        batches.set(id, { folder: el.getAttribute("data-upload-folder"), destDir, items, xhr: null, cancelled: false });
        const info = items.map(it => ({
            name: it.name,
            size: it.files.reduce((n, f) => n + f.file.size, 0),
            isDir: it.isDir,
            count: it.files.length,
        }));
        ref.invokeMethodAsync("OnFilesDropped", destDir, id, info).catch(() => batches.delete(id));
    }

    function armDropzone(el, ref) {
        if (!el || el.__talvetroDrop) return;
        el.__talvetroDrop = true;
        let over = null;
        const mark = target => {
            if (over === target) return;
            over?.classList.remove("upload-over");
            over = target;
            over?.classList.add("upload-over");
        };
        el.addEventListener("dragover", e => {
            if (!hasFiles(e)) return;
            e.preventDefault();
            e.dataTransfer.dropEffect = "copy";
            mark(e.target.closest("[data-upload-dir]") || el);
        });
        el.addEventListener("dragleave", e => { if (!el.contains(e.relatedTarget)) mark(null); });
        el.addEventListener("drop", async e => {
            if (!hasFiles(e)) return;
            e.preventDefault();
            e.stopPropagation();
            mark(null);
            const destDir = e.target.closest("[data-upload-dir]")?.getAttribute("data-upload-dir") ?? "";
            // Entries must be taken while the event lasts; reading them may go on afterwards.
            const entries = [...e.dataTransfer.items].map(i => i.webkitGetAsEntry && i.webkitGetAsEntry());
            const plain = [...e.dataTransfer.files];
            const items = [];
            for (let i = 0; i < plain.length || i < entries.length; i++) {
                const entry = entries[i];
                if (entry && entry.isDirectory) {
                    const files = [];
                    await walk(entry, "", files);
                    items.push({ name: entry.name, isDir: true, files });
                } else if (plain[i]) {
                    items.push({ name: plain[i].name, isDir: false, files: [{ file: plain[i], path: plain[i].name }] });
                }
            }
            if (items.length) stage(el, ref, destDir, items);
        });
    }

    function armUploadTriggers(el, ref) {
        if (!el || el.__talvetroTriggers) return;
        el.__talvetroTriggers = true;
        el.addEventListener("click", e => {
            const trigger = e.target.closest("[data-upload-trigger]");
            if (!trigger) return;
            e.preventDefault();
            const destDir = trigger.getAttribute("data-upload-dir") ?? "";
            const input = document.createElement("input");
            input.type = "file";
            input.multiple = true;
            input.addEventListener("change", () => {
                const files = [...input.files];
                if (files.length === 0) return;
                stage(el, ref, destDir, files.map(f => ({ name: f.name, isDir: false, files: [{ file: f, path: f.name }] })));
            });
            input.click();
        });
    }

    function post(b, item, conflict, token, onProgress) {
        return new Promise(resolve => {
            const form = new FormData();
            // The fields go first: the server reads them before the first file.
            form.append("folder", b.folder);
            form.append("destDir", b.destDir);
            form.append("conflict", conflict);
            form.append(TOKEN_FIELD, token);
            // A folder's files carry their path below destDir ("dir/sub/a.txt") as the file name.
            for (const f of item.files) form.append("file", f.file, f.path);
            const xhr = new XMLHttpRequest();
            b.xhr = xhr;
            xhr.open("POST", "files/upload");
            xhr.upload.onprogress = e => { if (e.lengthComputable) onProgress(Math.floor(e.loaded * 100 / e.total)); };
            xhr.onload = () => {
                let ok = xhr.status >= 200 && xhr.status < 300;
                try { ok = ok && JSON.parse(xhr.responseText).uploaded.every(u => u.status === "done"); } catch { ok = false; }
                resolve(ok ? "done" : "error");
            };
            xhr.onerror = () => resolve("error");
            xhr.onabort = () => resolve("cancelled");
            xhr.send(form);
        });
    }

    async function start(id, conflict, skip, ref) {
        const b = batches.get(id);
        if (!b) throw new Error("Unknown upload batch.");
        const skipped = new Set(skip || []);
        let token = "";
        try {
            const res = await fetch("files/upload-token", { credentials: "same-origin" });
            token = await res.text();
        } catch { /* the server answers the missing token */ }
        let uploaded = 0;
        for (let i = 0; i < b.items.length; i++) {
            if (skipped.has(i)) continue;
            if (b.cancelled) break;
            const item = b.items[i];
            let last = -1;
            const status = item.files.length === 0 ? "done" : await post(b, item, conflict, token, pct => {
                if (pct === last) return;
                last = pct;
                ref.invokeMethodAsync("OnUploadProgress", i, pct).catch(() => { });
            });
            if (status === "cancelled") break;
            if (status === "done") uploaded++;
            await ref.invokeMethodAsync("OnUploadItemDone", i, status).catch(() => { });
        }
        batches.delete(id);
        await ref.invokeMethodAsync("OnUploadComplete", id, uploaded, b.cancelled).catch(() => { });
    }

    window.talvetroUpload = {
        armDropzone,
        armUploadTriggers,
        // Not awaited by the caller's render: progress comes back through the callbacks.
        start(id, conflict, skip, ref) { start(id, conflict, skip, ref); },
        cancel(id) {
            const b = batches.get(id);
            if (!b) return;
            b.cancelled = true;
            b.xhr?.abort();
        },
        discard: id => { batches.delete(id); },
    };
})();
