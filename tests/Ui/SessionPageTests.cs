using Bunit;
using Microsoft.AspNetCore.Components;
using Talvetro.Cqrs;
using Talvetro.Operations.Db;
using Talvetro.Operations.Repo;
using Talvetro.Tests.Support;
using Talvetro.Ui.State;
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

    /// <summary>
    /// Renders a session page for a new folder bound to a SQLite file made by <paramref name="sql"/>,
    /// engages that connection and returns the page with a way to open a table in the grid.
    /// </summary>
    private static async Task<(IRenderedComponent<SessionPage> Page, Func<string, Task> OpenTable)> DbPageAsync(UiHost host, string sql)
    {
        var folder = Directory.CreateDirectory(Path.Combine(host.Dir.Path, "ws")).FullName;
        var file = SqliteFile.Create(Path.Combine(host.Dir.Path, "app.db"), sql);
        var conn = await host.Get<IDispatcher>().SendAsync(new SaveDbConnectionCommand(
            new DbConnectionDraft(null, "App db", DbEngine.Sqlite, null, null, null, null, null, file, folder, true)));
        var db = host.Get<DbState>();
        var page = host.Context.Render<SessionPage>(p => p.Add(c => c.Path, Uri.EscapeDataString(folder)));
        page.WaitForAssertion(() => Assert.Single(page.FindAll(".tab")), Wait);
        await page.InvokeAsync(() => db.SelectConnection(folder, conn.Id));
        return (page, table => page.InvokeAsync(() => db.OpenTableFor(folder, new DbTableRef(null, table))));
    }

    [Fact]
    public async Task Picking_another_table_opens_it_in_a_fresh_grid_with_its_own_rows()
    {
        await using var host = new UiHost();
        var (page, openTable) = await DbPageAsync(host,
            "CREATE TABLE people(id INTEGER PRIMARY KEY, name TEXT);INSERT INTO people VALUES (1,'ann'),(2,'bob');" +
            "CREATE TABLE big(id INTEGER PRIMARY KEY, n INT);INSERT INTO big VALUES (7,70);");
        string[] Rows() => page.FindAll(".db-t tbody tr").Select(r => string.Join(":", r.QuerySelectorAll("td").Select(td => td.TextContent).Where(t => t != ""))).ToArray();

        await openTable("people");
        page.WaitForAssertion(() => Assert.Equal(["1:ann", "2:bob"], Rows()), Wait);
        await openTable("big");
        page.WaitForAssertion(() => Assert.Equal(["7:70"], Rows()), Wait);
    }

    [Fact]
    public async Task Deleting_the_only_row_of_the_last_page_shows_the_page_before()
    {
        await using var host = new UiHost();
        var (page, openTable) = await DbPageAsync(host, "CREATE TABLE big(id INTEGER PRIMARY KEY, n INT);" +
            "WITH RECURSIVE c(x) AS (SELECT 1 UNION ALL SELECT x + 1 FROM c WHERE x < 51) INSERT INTO big SELECT x, x * 10 FROM c;");
        await openTable("big");

        await UiHost.FireAsync(page, () => page.FindAll(".db-pbtn:not([disabled])").Single(), e => e.ClickAsync(new()));
        page.WaitForAssertion(() => Assert.Equal("2 / 2", page.Find(".db-pnum").TextContent), Wait);
        await UiHost.FireAsync(page, () => page.Find(".db-rowact[title='Delete row']"), e => e.ClickAsync(new()));
        await UiHost.FireAsync(page, () => page.FindAll("button").Single(b => b.TextContent.Trim() == "Delete"), e => e.ClickAsync(new()));

        page.WaitForAssertion(() => Assert.Equal("1 / 1", page.Find(".db-pnum").TextContent), Wait);
        Assert.Equal(50, page.FindAll(".db-t tbody tr").Count);
    }

    [Fact]
    public async Task Clone_and_open_refreshes_the_repo_button_for_the_cloned_folder()
    {
        await using var host = new UiHost();
        var source = GitWorkspace.Init(Path.Combine(host.Dir.Path, "src"), ("a.txt", "a\n"));
        var target = Path.Combine(host.Dir.Path, "clone");
        host.Get<IGiteaConnectionStore>().Save(new GiteaConnection("http://127.0.0.1:1", "alice", "t"));
        await host.Get<IDispatcher>().SendAsync(new SetWorkspaceRepoOverrideCommand(target, "gitea", "alice", "demo"));

        var nav = host.Get<NavigationManager>();
        nav.NavigateTo(nav.GetUriWithQueryParameter("clone", source));
        var page = host.Context.Render<SessionPage>(p => p.Add(c => c.Path, Uri.EscapeDataString(target)));

        page.WaitForAssertion(() =>
        {
            Assert.Single(page.FindAll(".tab"));
            Assert.Single(page.FindAll(".tool[title='Gitea']"));
        }, Wait);
        Assert.True(File.Exists(Path.Combine(target, "a.txt")));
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
