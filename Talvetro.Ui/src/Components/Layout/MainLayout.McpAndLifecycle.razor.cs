/*
 * Adds the settings panel's MCP (agent tool access) controls and the layout's lifecycle wiring to
 * the main layout. Turning MCP on, and granting each capability tier, goes through a confirmation
 * step. The `_mcpEnabled`, `_grantConfirm` and `_grantAck` fields carry that state between the
 * toggle handlers and the hand-built capability matrix. On initialization the layout subscribes to
 * service events, loads MCP state and starts a one-second poll of running sessions. After the
 * first render it loads theme values, imports the `shortcuts.js` and `layout.js` modules and hands
 * them a `DotNetObjectReference`, so that JavaScript can call back into `OnShortcut` and
 * `SetCompact`.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Options;
using Microsoft.JSInterop;
using Talvetro.Components;
using Talvetro.Operations.Sessions;
using Talvetro.Operations.State;
using Talvetro.Services;
using Talvetro.Ui.State;

namespace Talvetro.Ui.Components.Layout;

public partial class MainLayout : LayoutComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Every element built below gets this as a valueless attribute so the component's scoped CSS
    /// selectors also match hand-built markup. The raw markup strings interpolate it too, so all
    /// uses must stay in step.
    /// </summary>
    private const string CssScope = "b-6alzwz1vbg";

    /// <summary>
    /// Looks up the recent entry whose `Path` equals the current path exactly (ordinal,
    /// case-sensitive); when no entry matches, a null agent id is passed on to `AgentNameFor`.
    /// </summary>
    private string? CurrentAgentName => _currentPath is null
        ? null : AgentNameFor(_recents.FirstOrDefault(r => string.Equals(r.Path, _currentPath, StringComparison.Ordinal))?.AgentId);

    /// <summary>
    /// True only while a route path is active and the session status service reports the agent as
    /// missing.
    /// </summary>
    private bool CurrentMissing => _currentPath is not null && SessionStatus.Status == AgentStatus.Missing;

    /// <summary>
    /// Trailing separators are trimmed first so `GetFileName` yields the last folder name:
    /// "/srv/repo/" gives "repo", where the untrimmed path would give an empty string.
    /// </summary>
    private string DbWsName =>
        !string.IsNullOrEmpty(_currentPath) ? Path.GetFileName(_currentPath.TrimEnd('/', '\\')) : "this workspace";

    /// <summary>
    /// Builds a new list on every read, in a fixed order; the previews tab is inserted before
    /// appearance only when previews are enabled, giving five or six tabs.
    /// </summary>
    private IReadOnlyList<SettingsTab> SettingsTabs
    {
        get
        {
            var tabs = new List<SettingsTab>
            {
                new("agents", "Launchers", "terminal"),
                new("integrations", "Integrations", "branch"),
                new("database", "Database", "database"),
            };
            if (Options.Value.PreviewEnabled)
            {
                tabs.Add(new("previews", "Previews", "monitor"));
            }
            tabs.Add(new("appearance", "Appearance", "layers"));
            tabs.Add(new("about", "About", "server"));
            return tabs;
        }
    }

    /// <summary>The hostname from the saved Gitea URL.</summary>
    private string GiteaHostName =>
        _giteaInfo is not null && Uri.TryCreate(_giteaInfo.ServerUrl, UriKind.Absolute, out var uri)
            ? uri.Host : "the server";

    /// <summary>
    /// The postgres engine needs a name, host and database name; any other engine string is treated
    /// as file-based and needs a name and file.
    /// </summary>
    private bool DbEditorValid => _dbEngineStr == "postgres"
        ? !string.IsNullOrWhiteSpace(_dbName) && !string.IsNullOrWhiteSpace(_dbHost) && !string.IsNullOrWhiteSpace(_dbDatabase)
        : !string.IsNullOrWhiteSpace(_dbName) && !string.IsNullOrWhiteSpace(_dbFile);

    /// <summary>
    /// The configured preview domain suffix, leading-dot normalized for display.
    /// </summary>
    private string PreviewSuffixDisplay
    {
        get
        {
            var suffix = Options.Value.PreviewDomainSuffix;
            // With no suffix configured, a literal placeholder is shown instead of an empty
            // string.
            if (string.IsNullOrEmpty(suffix)) return ".preview.<domain>";
            // Adds the leading dot only when it is missing, so "example.test" and ".example.test"
            // both display as ".example.test".
            return suffix.StartsWith('.') ? suffix : "." + suffix;
        }
    }

    /// <summary>
    /// Shown in the same trimmed, lower-case form that `PreviewEditorValid` checks, so the preview
    /// hostname matches what will be validated.
    /// </summary>
    private string PreviewLabelOrPlaceholder =>
        !string.IsNullOrWhiteSpace(_pvLabel) ? _pvLabel.Trim().ToLowerInvariant() : "label";

    /// <summary>
    /// Falls back to a local address for display when no public MCP URL is configured.
    /// </summary>
    private string McpEndpointDisplay =>
        !string.IsNullOrWhiteSpace(Options.Value.McpPublicUrl) ? Options.Value.McpPublicUrl : "127.0.0.1/mcp";

    /// <summary>
    /// The label must match the `PvDnsLabel` pattern after trimming and lower-casing, not as typed.
    /// </summary>
    private bool PreviewEditorValid => !string.IsNullOrWhiteSpace(_pvName)
        && PvDnsLabel.IsMatch(_pvLabel.Trim().ToLowerInvariant());

    /// <summary>
    /// Turning MCP off happens at once, without confirmation; turning it on only opens the
    /// confirmation, and nothing is sent until `ConfirmEnableMcpAsync` runs.
    /// </summary>
    private async Task ToggleMcpAsync()
    {
        if (_mcpEnabled)
        {
            // The local flag and the confirmation panel are updated before the command is awaited,
            // so the next render already shows MCP as off.
            _mcpEnabled = false;
            _mcpConfirmOpen = false;
            await Dispatcher.SendAsync(new SetMcpEnabledCommand(false));
        }
        else
        {
            _mcpConfirmOpen = true;
        }
    }

    /// <summary>
    /// The local flag is set before the command is sent, the same way as the disable path in
    /// `ToggleMcpAsync`.
    /// </summary>
    private async Task ConfirmEnableMcpAsync()
    {
        _mcpEnabled = true;
        _mcpConfirmOpen = false;
        await Dispatcher.SendAsync(new SetMcpEnabledCommand(true));
    }

    private void CancelEnableMcp()
    {
        _mcpConfirmOpen = false;
    }

    private async Task LoadCapabilitiesAsync()
    {
        // Replaces the whole capability list; `RenderCapabilityMatrix` renders whatever this last
        // returned.
        _capabilities = await Dispatcher.SendAsync(new GetMcpCapabilitiesQuery());
    }

    /// <summary>
    /// Revoking a tier is immediate, but granting one only records a pending confirmation keyed by
    /// capability id and tier.
    /// </summary>
    private async Task ToggleGrantAsync(McpCapabilityState cap, McpTierState tier)
    {
        // Clicks are ignored while MCP is off or the capability is unavailable, even though only
        // the off case disables the switch in `RenderTier`.
        if (!_mcpEnabled || !cap.Available) return;
        if (tier.Granted)
        {
            await SetGrantAsync(cap.Id, tier.Tier, false);
            return;
        }

        // Only one confirmation can be pending at a time; clicking another tier's switch replaces
        // it.
        _grantConfirm = (cap.Id, tier.Tier);
        // The acknowledgement checkbox starts unchecked for each new confirmation, so a write
        // grant always needs a fresh tick.
        _grantAck = false;
    }

    private async Task ConfirmGrantAsync()
    {
        // Does nothing if the pending confirmation was already cancelled or confirmed.
        if (_grantConfirm is not { } pending) return;
        await SetGrantAsync(pending.Id, pending.Tier, true);
        // The pending state is cleared only after the grant has been sent and the capabilities
        // reloaded.
        _grantConfirm = null;
        _grantAck = false;
    }

    private void CancelGrant()
    {
        _grantConfirm = null;
        _grantAck = false;
    }

    /// <summary>
    /// After the command, the capability list is reloaded so each tier's `Granted` flag comes from
    /// the dispatcher rather than being flipped locally.
    /// </summary>
    private async Task SetGrantAsync(McpCapabilityId cap, McpTier tier, bool granted)
    {
        await Dispatcher.SendAsync(new SetMcpGrantCommand(cap, tier, granted));
        await LoadCapabilitiesAsync();
    }

    private bool IsConfirming(McpCapabilityId cap, McpTier tier) =>
        _grantConfirm is { } pending && pending.Id == cap && pending.Tier == tier;

    /// <summary>
    /// Renders a header with a warning note, then one `RenderCapability` fragment per loaded
    /// capability. Sequence numbers are fixed per call site so the render diff can match frames;
    /// inside the loop every capability reuses 14.
    /// </summary>
    private RenderFragment RenderCapabilityMatrix() => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cap-matrix");
        builder.AddAttribute(2, CssScope);
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "cap-matrix-k");
        builder.AddAttribute(5, CssScope);
        builder.AddMarkupContent(6, "\n                Agent capabilities\n                ");
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "why");
        builder.AddAttribute(9, CssScope);
        builder.OpenComponent<Glyph>(10);
        builder.AddComponentParameter(11, "Name", "warn");
        builder.AddComponentParameter(12, "Size", 11);
        builder.CloseComponent();
        builder.AddContent(13, " write grants let an agent change your data or source");
        builder.CloseElement();
        builder.CloseElement();
        foreach (var cap in _capabilities)
        {
            builder.AddContent(14, RenderCapability(cap));
        }
        builder.CloseElement();
    };

    private RenderFragment RenderCapability(McpCapabilityState cap) => builder =>
    {
        // Everything inside the capability is shown as blocked while MCP is globally off, whatever
        // has been granted.
        var blocked = !_mcpEnabled;
        var tierRead = cap.Tiers.FirstOrDefault(t => t.Tier == McpTier.Read);
        var tierWrite = cap.Tiers.FirstOrDefault(t => t.Tier == McpTier.Write);
        // A capability counts as live when it is available and at least one of its read or write
        // tiers is granted, and a missing tier counts as not granted. For example, available with
        // only read granted gives the classes "cap live" plus "blocked" if MCP is off.
        var live = cap.Available && (tierRead?.Granted == true || tierWrite?.Granted == true);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", $"cap {(live ? "live" : "")} {(blocked ? "blocked" : "")} {(!cap.Available ? "unavail" : "")}");
        builder.AddAttribute(2, CssScope);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "cap-head");
        builder.AddAttribute(5, CssScope);
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "cap-mark");
        builder.AddAttribute(8, CssScope);
        builder.OpenComponent<Glyph>(9);
        // The database capability gets a database glyph; every other capability id gets the edit
        // glyph.
        builder.AddComponentParameter(10, "Name", cap.Id == McpCapabilityId.Db ? "database" : "edit");
        builder.AddComponentParameter(11, "Size", 15);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n                ");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "cap-id");
        builder.AddAttribute(15, CssScope);
        builder.OpenElement(16, "span");
        builder.AddAttribute(17, "class", "cap-name");
        builder.AddAttribute(18, CssScope);
        builder.AddContent(19, cap.Name);
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n                    ");
        builder.OpenElement(21, "span");
        builder.AddAttribute(22, "class", "cap-cli");
        builder.AddAttribute(23, CssScope);
        builder.AddContent(24, cap.Cli);
        builder.CloseElement();
        builder.CloseElement();
        // The status label checks unavailability first, so an unavailable capability reads "Not
        // available" even while MCP is paused.
        if (!cap.Available)
        {
            builder.OpenElement(25, "span");
            builder.AddAttribute(26, "class", "cap-roll");
            builder.AddAttribute(27, CssScope);
            builder.AddContent(28, "Not available");
            builder.CloseElement();
        }
        else if (blocked)
        {
            builder.OpenElement(29, "span");
            builder.AddAttribute(30, "class", "cap-roll");
            builder.AddAttribute(31, CssScope);
            builder.AddContent(32, "Paused");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(33, "span");
            // The rd-on and wr-on classes light the read and write dots independently. With only
            // write granted the span gets "cap-roll" plus "wr-on".
            builder.AddAttribute(34, "class", $"cap-roll {(tierRead?.Granted == true ? "rd-on" : "")} {(tierWrite?.Granted == true ? "wr-on" : "")}");
            builder.AddAttribute(35, CssScope);
            builder.AddMarkupContent(36, $"<span class=\"rd\" {CssScope}></span> read <span class=\"wd\" {CssScope}></span> write\n                    ");
            builder.CloseElement();
        }
        builder.CloseElement();

        // Tier rows appear only for available capabilities; an unavailable one shows its reason
        // note instead.
        if (cap.Available)
        {
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "cap-tiers");
            builder.AddAttribute(39, CssScope);
            foreach (var tier in cap.Tiers)
            {
                builder.AddContent(40, RenderTier(cap, tier, blocked));
            }
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "cap-unavail-note");
            builder.AddAttribute(43, CssScope);
            builder.OpenComponent<Glyph>(44);
            builder.AddComponentParameter(45, "Name", "warn");
            builder.AddComponentParameter(46, "Size", 14);
            builder.CloseComponent();
            builder.AddMarkupContent(47, "\n                    ");
            builder.OpenElement(48, "span");
            builder.AddAttribute(49, CssScope);
            // A generic message is used when the capability supplies no reason.
            builder.AddContent(50, cap.UnavailableReason ?? "This capability can't run in the current environment.");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    /// <summary>
    /// Renders one tier row, and directly after it that tier's confirmation panel if it is the
    /// pending one.
    /// </summary>
    private RenderFragment RenderTier(McpCapabilityState cap, McpTierState tier, bool blocked) => builder =>
    {
        var isWrite = tier.Tier == McpTier.Write;
        var toneName = isWrite ? "write" : "read";
        var granted = tier.Granted;
        // Whether the panel opens is decided on each render from `_grantConfirm`, so cancelling or
        // confirming removes it on the next render.
        var confirming = IsConfirming(cap.Id, tier.Tier);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", $"cap-tier {toneName} {(granted ? "on" : "")} {(blocked ? "blocked" : "")}");
        builder.AddAttribute(2, CssScope);

        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "tier-mark");
        builder.AddAttribute(5, CssScope);
        builder.OpenComponent<Glyph>(6);
        builder.AddComponentParameter(7, "Name", isWrite ? "edit" : "search");
        builder.AddComponentParameter(8, "Size", 13);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n            ");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "tier-id");
        builder.AddAttribute(12, CssScope);
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "tier-name-row");
        builder.AddAttribute(15, CssScope);
        builder.OpenElement(16, "span");
        builder.AddAttribute(17, "class", "tier-name");
        builder.AddAttribute(18, CssScope);
        builder.AddContent(19, isWrite ? "Write" : "Read");
        builder.CloseElement();
        if (isWrite)
        {
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "tier-badge write");
            builder.AddAttribute(22, CssScope);
            builder.AddContent(23, "write");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n                ");
        builder.OpenElement(25, "span");
        builder.AddAttribute(26, "class", "tier-scope");
        builder.AddAttribute(27, CssScope);
        builder.AddContent(28, tier.Scope);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(29, "\n            ");

        builder.OpenElement(30, "span");
        builder.AddAttribute(31, "class", "tier-state");
        builder.AddAttribute(32, CssScope);
        builder.OpenElement(33, "span");
        builder.AddAttribute(34, "class", "tier-pill");
        builder.AddAttribute(35, CssScope);
        builder.AddMarkupContent(36, $"<span class=\"d\" {CssScope}></span>");
        builder.AddContent(37, TierPillText(tier, blocked));
        builder.CloseElement();
        builder.AddMarkupContent(38, "\n                ");
        builder.OpenElement(39, "button");
        builder.AddAttribute(40, "class", $"pv-switch {(isWrite ? "warn" : "")} {(granted ? "on" : "")}");
        builder.AddAttribute(41, "type", "button");
        builder.AddAttribute(42, "role", "switch");
        builder.AddAttribute(43, "aria-checked", granted ? "true" : "false");
        builder.AddAttribute(44, "aria-label", $"{cap.Name} {toneName} access");
        // The switch is disabled while MCP is off; unavailable capabilities never reach this code
        // because their tiers are not rendered.
        builder.AddAttribute(45, "disabled", blocked);
        // The lambda captures this row's capability and tier, so each switch toggles only its own
        // pair.
        builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleGrantAsync(cap, tier)));
        builder.AddAttribute(47, CssScope);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (confirming)
        {
            builder.AddContent(48, RenderGrantConfirm(cap, tier));
        }
    };

    private static string TierPillText(McpTierState tier, bool blocked)
    {
        // "Paused" takes priority over the grant state, so a granted tier shows "Paused", not
        // "Live", while MCP is off.
        if (blocked) return "Paused";
        return tier.Granted ? "Live" : "Off";
    }

    /// <summary>
    /// A read grant is enabled with one click. A write grant adds a consequence warning and an
    /// acknowledgement checkbox that gates its button.
    /// </summary>
    private RenderFragment RenderGrantConfirm(McpCapabilityState cap, McpTierState tier) => builder =>
    {
        var isWrite = tier.Tier == McpTier.Write;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", $"cap-confirm {(isWrite ? "write" : "")}");
        builder.AddAttribute(2, CssScope);

        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "cf-ico");
        builder.AddAttribute(5, CssScope);
        builder.OpenComponent<Glyph>(6);
        builder.AddComponentParameter(7, "Name", "warn");
        builder.AddComponentParameter(8, "Size", 15);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n            ");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "cf-body");
        builder.AddAttribute(12, CssScope);
        builder.OpenElement(13, "span");
        builder.AddAttribute(14, "class", "cf-title");
        builder.AddAttribute(15, CssScope);
        builder.AddContent(16, isWrite ? $"Allow agents to write via {cap.Name}?" : $"Allow agents to read via {cap.Name}?");
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n                ");
        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "cf-text");
        builder.AddAttribute(20, CssScope);
        builder.AddContent(21, tier.Consequence);
        builder.CloseElement();

        if (isWrite)
        {
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "cf-consequence");
            builder.AddAttribute(24, CssScope);
            builder.OpenComponent<Glyph>(25);
            builder.AddComponentParameter(26, "Name", "warn");
            builder.AddComponentParameter(27, "Size", 13);
            builder.CloseComponent();
            builder.AddContent(28, " This lets an agent change your data or source without asking each time.");
            builder.CloseElement();
            builder.AddMarkupContent(29, "\n                    ");
            builder.OpenElement(30, "label");
            builder.AddAttribute(31, "class", "cf-ack");
            builder.AddAttribute(32, CssScope);
            builder.OpenElement(33, "input");
            builder.AddAttribute(34, "type", "checkbox");
            builder.AddAttribute(35, "checked", _grantAck);
            builder.AddAttribute(36, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                // A null event value is read as unchecked; the new value only sets `_grantAck`,
                // which decides on the next render whether "Enable write" is enabled.
                _grantAck = (bool)(e.Value ?? false);
            }));
            builder.AddAttribute(37, CssScope);
            builder.CloseElement();
            builder.AddMarkupContent(38, "\n                        ");
            builder.OpenElement(39, "span");
            builder.AddAttribute(40, CssScope);
            builder.AddContent(41, "I understand an agent in a session can make these changes while this is on.");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "cf-acts");
        builder.AddAttribute(44, CssScope);
        builder.OpenElement(45, "button");
        builder.AddAttribute(46, "class", "cf-btn cancel");
        builder.AddAttribute(47, "type", "button");
        builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelGrant));
        builder.AddAttribute(49, CssScope);
        builder.AddContent(50, "Cancel");
        builder.CloseElement();
        if (isWrite)
        {
            builder.OpenElement(51, "button");
            builder.AddAttribute(52, "class", "cf-btn enable-write");
            builder.AddAttribute(53, "type", "button");
            // Stays disabled until the acknowledgement box is ticked, because `ToggleGrantAsync`
            // reset `_grantAck` to false.
            builder.AddAttribute(54, "disabled", !_grantAck);
            builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmGrantAsync));
            builder.AddAttribute(56, CssScope);
            builder.AddContent(57, "Enable write");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(58, "button");
            builder.AddAttribute(59, "class", "cf-btn enable");
            builder.AddAttribute(60, "type", "button");
            builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmGrantAsync));
            builder.AddAttribute(62, CssScope);
            builder.AddContent(63, "Enable");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// The launcher editor needs a name, an executable and a root, each containing more than
    /// whitespace.
    /// </summary>
    private bool EditorValid =>
        !string.IsNullOrWhiteSpace(_edName) && !string.IsNullOrWhiteSpace(_edExec) && !string.IsNullOrWhiteSpace(_edRoot);

    protected override async Task OnInitializedAsync()
    {
        // `WorktreeFocus.Changed` shares `OnStatusChanged` with the session status event, so both
        // trigger the same refresh.
        Nav.LocationChanged += OnLocationChanged;
        SessionStatus.Changed += OnStatusChanged;
        Picker.Requested += OnPickerRequested;
        Settings.OpenRequested += OnSettingsOpenRequested;
        WorktreeFocus.Changed += OnStatusChanged;
        UpdateCurrentRoute();
        // The route is resolved before the refresh, and the MCP flag is loaded before the
        // capabilities, so the first full render has both.
        await RefreshAsync();
        _mcpEnabled = await Dispatcher.SendAsync(new GetMcpEnabledQuery());
        await LoadCapabilitiesAsync();
        _activityCts = new CancellationTokenSource();
        // The poll is started without being awaited so initialization can finish; it runs until
        // `_activityCts` is cancelled.
        _ = PollActivityAsync(_activityCts.Token);
    }

    private async Task PollActivityAsync(CancellationToken ct)
    {
        // `PeriodicTimer` does not overlap ticks: if a query takes longer than a second, missed
        // ticks are merged and the next wait returns at once.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                var running = await Dispatcher.SendAsync(new ListRunningSessionsQuery());
                // The running-session list is assigned and the re-render requested through
                // `InvokeAsync`, on the component's dispatcher, because the loop continues after
                // awaits on other contexts.
                await InvokeAsync(() =>
                {
                    _running = running;
                    StateHasChanged();
                });
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// `async void` fits the event's void signature; the re-render is marshalled through
    /// `InvokeAsync` after the refresh completes.
    /// </summary>
    private async void OnStatusChanged()
    {
        await RefreshAsync();
        await InvokeAsync(StateHasChanged);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The JavaScript setup runs only once, after the first render, when JS interop is
        // available.
        if (firstRender)
        {
            try
            {
                var theme = await Theme.GetAsync();
                // Each theme setting is applied only if the stored map contains its key; absent
                // keys keep the field's current value.
                if (theme.TryGetValue("theme", out var t)) _theme = t;
                if (theme.TryGetValue("accent", out var a)) _accent = a;
                if (theme.TryGetValue("surface", out var su)) _surface = su;
                if (theme.TryGetValue("density", out var d)) _density = d;

                // The same object reference goes to both modules so they can call the
                // `[JSInvokable]` methods `OnShortcut` and `SetCompact`.
                _selfRef = DotNetObjectReference.Create(this);
                _shortcuts = await JS.InvokeAsync<IJSObjectReference>("import", "./js/shortcuts.js");
                await _shortcuts.InvokeVoidAsync("register", _selfRef);

                _layout = await JS.InvokeAsync<IJSObjectReference>("import", "./js/layout.js");
                await _layout.InvokeVoidAsync("init");
                // `watchCompact` returns the current compact state, which is applied at once;
                // later changes arrive through `SetCompact`.
                Sidebar.SetCompact(await _layout.InvokeAsync<bool>("watchCompact", _selfRef));
            }
            catch { /* JS unavailable (e.g. prerender only) — keep defaults */ }

            await WireSidebarResizerAsync();
            // A second render applies the theme values and sidebar state just loaded.
            StateHasChanged();
            return;
        }

        // The resizer is attached again after every render, so it also picks up a sidebar that was
        // rendered again after being collapsed.
        await WireSidebarResizerAsync();

        if (_focusActiveTab)
        {
            // The flag set by `SetTab` is cleared before focusing, so a failed focus is not
            // retried on later renders.
            _focusActiveTab = false;
            try { await _activeTabEl.FocusAsync(); }
            catch { }
        }
    }

    /// <summary>Attach the sidebar's edge-drag resizer once it's rendered.</summary>
    private async Task WireSidebarResizerAsync()
    {
        // Skipped until the layout module is loaded, and while the sidebar is collapsed.
        if (_layout is null || Sidebar.Collapsed) return;
        try
        {
            await _layout.InvokeVoidAsync("attachResizer",
                _sidebarHandle, "--sidebar-w", "sidebar", "right", 220, 520);
        }
        catch { /* JS unavailable (prerender) — keep rendering either way */ }
    }

    /// <summary>Keyboard shortcut dispatched from shortcuts.js.</summary>
    [JSInvokable]
    public Task OnShortcut(string action)
    {
        // Unknown actions fall through without any effect, but the component still renders again.
        switch (action)
        {
            case "new": NewSession(); break;
            case "settings": _settingsOpen = true; break;
            // The sidebar toggle shortcut is ignored in compact mode.
            case "toggle-sidebar": if (!Sidebar.Compact) Sidebar.Toggle(); break;
            case "toggle-files": ToggleFilesDock(); break;
            case "toggle-preview": TogglePreview(); break;
        }
        StateHasChanged();
        return Task.CompletedTask;
    }

    [JSInvokable]
    public Task SetCompact(bool compact)
    {
        Sidebar.SetCompact(compact);
        // Called from JavaScript, so the re-render is dispatched through `InvokeAsync`.
        return InvokeAsync(StateHasChanged);
    }

    private void OnSettingsOpenRequested(string? tab)
    {
        // A null tab keeps whichever settings tab was last active.
        if (tab is not null) _activeTab = tab;
        _settingsOpen = true;
        _ = InvokeAsync(StateHasChanged);
    }

    private void ToggleFilesDock()
    {
        // Does nothing with no current session path or when its agent is missing.
        if (_currentPath is null || SessionStatus.Status == AgentStatus.Missing) return;
        Dock.Toggle(_currentPath, RightDock.Files);
    }

    private void SetTab(string id, bool focus = false)
    {
        _activeTab = id;
        // Focusing is deferred to `OnAfterRenderAsync`, because the tab element referenced by
        // `_activeTabEl` only exists after rendering.
        if (focus) _focusActiveTab = true;
    }
}
