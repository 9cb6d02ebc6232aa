using Bunit;
using Talvetro.Services;
using Talvetro.Ui.Components.Pages;

namespace Talvetro.Tests.Ui;

public sealed class SessionPageTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    [Fact]
    public async Task Opening_a_folder_starts_the_default_agent_and_the_plus_menu_and_close_add_and_remove_tabs()
    {
        await using var host = new UiHost();
        var folder = Directory.CreateDirectory(Path.Combine(host.Dir.Path, "ws")).FullName;
        var sessions = host.Get<ISessionManager>();

        var page = host.Context.Render<SessionPage>(p => p.Add(c => c.Path, Uri.EscapeDataString(folder)));

        // The default agent (bash) starts on its own: one tab, one mounted terminal.
        page.WaitForAssertion(() =>
        {
            Assert.Equal("bash", Assert.Single(page.FindAll(".tab .tab-name")).TextContent);
            Assert.Single(page.FindAll(".term-slot.on .term-host"));
        }, Wait);
        var first = Assert.Single(sessions.ListForFolder(folder));

        await UiHost.FireAsync(page, () => page.Find(".tab-add"), e => e.ClickAsync(new()));
        await UiHost.FireAsync(page, () => page.Find(".am-item"), e => e.ClickAsync(new()));
        page.WaitForAssertion(() =>
        {
            Assert.Equal(new[] { "bash", "bash 2" }, page.FindAll(".tab .tab-name").Select(e => e.TextContent));
            // Both terminals stay mounted; only the new, active one is shown.
            Assert.Equal(2, page.FindAll(".term-slot .term-host").Count);
            Assert.Single(page.FindAll(".term-slot.on"));
        }, Wait);
        Assert.Equal(2, sessions.ListForFolder(folder).Count);

        // Closing the second tab stops its session; the tab leaves once the session has ended.
        await UiHost.FireAsync(page, () => page.FindAll(".tab-x")[1], e => e.ClickAsync(new()));
        page.WaitForAssertion(() => Assert.Equal("bash", Assert.Single(page.FindAll(".tab .tab-name")).TextContent), Wait);
        Assert.Equal(first.SessionId, Assert.Single(sessions.ListForFolder(folder)).SessionId);
    }

    [Fact]
    public async Task Restart_stops_the_old_shell_and_leaves_one_session_for_the_tab()
    {
        await using var host = new UiHost();
        var folder = Directory.CreateDirectory(Path.Combine(host.Dir.Path, "ws")).FullName;
        var sessions = host.Get<ISessionManager>();
        var page = host.Context.Render<SessionPage>(p => p.Add(c => c.Path, Uri.EscapeDataString(folder)));
        page.WaitForAssertion(() => Assert.Single(page.FindAll(".tab")), Wait);
        var old = sessions.Get(Assert.Single(sessions.ListForFolder(folder)).SessionId)!;

        await UiHost.FireAsync(page, () => page.Find(".sess-restart"), e => e.ClickAsync(new()));

        page.WaitForAssertion(() => Assert.Equal("bash", Assert.Single(page.FindAll(".tab .tab-name")).TextContent), Wait);
        Assert.True(old.Stopped);
        Assert.NotEqual(old.Id, Assert.Single(sessions.ListForFolder(folder)).SessionId);
    }

    [Fact]
    public async Task A_missing_folder_shows_the_relink_screen_and_starts_nothing()
    {
        await using var host = new UiHost();
        var folder = Path.Combine(host.Dir.Path, "gone");

        var page = host.Context.Render<SessionPage>(p => p.Add(c => c.Path, Uri.EscapeDataString(folder)));

        page.WaitForAssertion(() => Assert.Contains("Relink", page.Find(".pane-empty").TextContent), Wait);
        Assert.Empty(page.FindAll(".tab"));
        Assert.Empty(host.Get<ISessionManager>().ListForFolder(folder));
    }
}
