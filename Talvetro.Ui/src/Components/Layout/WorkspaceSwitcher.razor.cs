using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Talvetro.Components;
using Talvetro.Cqrs;
using Talvetro.Operations.Sessions;
using Talvetro.Operations.State;
using Talvetro.Services;
using Talvetro.Ui.State;

namespace Talvetro.Ui.Components.Layout;

/// <summary>The workspace switcher — the title-bar pill that lets you jump between recent folders, shows what's running in each, and offers Add workspace.</summary>
public partial class WorkspaceSwitcher
{
    bool _open;
    ElementReference _menu;
    bool _focus;
    int _kbdIndex = -1;
    List<RecentFolder> _recents = new();
    IReadOnlyList<RunningSession> _running = Array.Empty<RunningSession>();

    /// <summary>The folder you're currently in — shown in the trigger, marked current in the menu.</summary>
    [Parameter] public string? CurrentPath { get; set; }
    /// <summary>The current session's agent (null/empty = plain terminal) — shown after the path in the trigger.</summary>
    [Parameter] public string? AgentName { get; set; }
    /// <summary>"Workspace missing" — flip the trigger to its amber warning state.</summary>
    [Parameter] public bool Missing { get; set; }

    string Title => CurrentPath is not null ? ShortName(CurrentPath) : "Workspaces";

    async Task ToggleSwitcher()
    {
        if (_open) CloseSwitcher();
        else await OpenSwitcher();
    }

    async Task OpenSwitcher()
    {
        // Recents and running sessions are fetched fresh on every open, so counts and badges
        // reflect that moment rather than staying live while the menu is open.
        _recents = (await Dispatcher.SendAsync(new ListRecentFoldersQuery())).ToList();
        _running = await Dispatcher.SendAsync(new ListRunningSessionsQuery());
        var i = _recents.FindIndex(f => string.Equals(f.Path, CurrentPath, StringComparison.Ordinal));
        // Start on the current folder's row, or on the first row when the current folder isn't
        // listed; with an empty list, 0 is the Add row.
        _kbdIndex = i >= 0 ? i : 0;
        _open = true;
        _focus = true;
    }

    void CloseSwitcher() => _open = false;

    void Choose(RecentFolder f)
    {
        // Close before navigating, so picking the folder you're already in still dismisses the
        // menu.
        _open = false;
        if (string.Equals(f.Path, CurrentPath, StringComparison.Ordinal)) return; // already here — just close
        Nav.NavigateTo(Href(f));
    }

    /// <summary>Add workspace… → open the folder picker.</summary>
    void AddWorkspace()
    {
        _open = false;
        Picker.Open();
    }

    // ArrowDown on the focused-but-closed trigger opens the menu; mouse click is handled by ToggleSwitcher.
    async Task OnTriggerKeyDown(KeyboardEventArgs e)
    {
        if (!_open && (e.Key is "ArrowDown" or "Down")) await OpenSwitcher();
    }

    void OnMenuKeyDown(KeyboardEventArgs e)
    {
        // Valid keyboard positions run from 0 to Count inclusive, so with no recents the Add row
        // (index 0) is the only stop.
        var last = _recents.Count; // index `last` is the "Add workspace…" row
        switch (e.Key)
        {
            case "Escape": CloseSwitcher(); break;
            case "ArrowDown" or "Down": _kbdIndex = Math.Min(last, _kbdIndex + 1); break;
            case "ArrowUp" or "Up": _kbdIndex = Math.Max(0, _kbdIndex - 1); break;
            case "Home": _kbdIndex = 0; break;
            case "End": _kbdIndex = last; break;
            case "Enter":
                if (_kbdIndex == last) AddWorkspace();
                else if (_kbdIndex >= 0 && _kbdIndex < _recents.Count) Choose(_recents[_kbdIndex]);
                break;
        }
    }

    /// <summary>
    /// Focus can only move to the menu after it has rendered, so OpenSwitcher sets _focus and the
    /// first render that follows does the focusing. The flag is cleared before the await so a later
    /// render can't focus twice, and a failed focus is ignored so the menu still opens.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_focus)
        {
            _focus = false;
            try { await _menu.FocusAsync(); } catch { }
        }
    }

    // ── view helpers ──────────────────────────────────────────────────────────
    SessionActivity? ActivityFor(string path)
    {
        SessionActivity? any = null;
        foreach (var s in _running)
            if (string.Equals(s.Folder, path, StringComparison.Ordinal))
            {
                if (s.Activity == SessionActivity.Working) return SessionActivity.Working; // a single working session dominates the badge
                any = SessionActivity.Idle;
            }
        return any;
    }

    /// <summary>
    /// Matching is ordinal, so paths that differ only in case or a trailing separator count as
    /// different folders.
    /// </summary>
    int SessionCount(string path) => _running.Count(r => string.Equals(r.Folder, path, StringComparison.Ordinal));

    /// <summary>Last path segment, with a fallback for a drive root or a path that's all separators.</summary>
    static string ShortName(string path)
    {
        // Trimming trailing separators keeps "/a/b/" from giving an empty name; if the name is
        // still empty, as for "/", the full path is shown.
        var name = Path.GetFileName(path.TrimEnd('/', '\\'));
        return string.IsNullOrEmpty(name) ? path : name;
    }

    static string Href(RecentFolder f)
        => "/session/" + Uri.EscapeDataString(f.Path)
           + (f.AgentId is null ? "" : "?agent=" + Uri.EscapeDataString(f.AgentId));

    /// <summary>Compact relative age for a non-current workspace ("4m ago", "3h ago", "2d ago").</summary>
    static string Ago(DateTimeOffset when)
    {
        // Each unit is truncated, not rounded: 90 seconds gives "1m ago" and 47 hours gives "1d
        // ago". A time in the future counts as "just now".
        var dt = DateTimeOffset.UtcNow - when;
        if (dt.TotalMinutes < 1) return "just now";
        if (dt.TotalHours < 1) return $"{(int)dt.TotalMinutes}m ago";
        if (dt.TotalDays < 1) return $"{(int)dt.TotalHours}h ago";
        return $"{(int)dt.TotalDays}d ago";
    }
}
