/*
 * Renders the files dock over a throwaway git repository and drives it the way a user would,
 * through clicks, a context menu, typed names, Enter keys and a modal. Each test builds its own
 * host and repository with the Repo helper. It then waits for the asynchronously loaded tree
 * before acting. Assertions read the panel back through the Rows and Badge helpers, which go by
 * the data-path attribute rather than the visible text. The last test also seeds the shared
 * FilesState before rendering and checks it afterwards.
 */
using Bunit;
using Microsoft.AspNetCore.Components.Web;
using Talvetro.Tests.Support;
using Talvetro.Ui.Components.Files;
using Talvetro.Ui.State;

namespace Talvetro.Tests.Ui;

public sealed class FilesPanelTests
{
    /// <summary>
    /// WaitForAssertion retries its assertion until it passes or this timeout runs out, so the
    /// generous limit only slows a failing test.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    /// <summary>A repository with a committed, a modified and an untracked file, a folder and a dot-file.</summary>
    private static string Repo(UiHost host)
    {
        // The tests expect these three files in the single commit that the history view later
        // shows as "initial".
        var repo = GitWorkspace.Init(Path.Combine(host.Dir.Path, "repo"),
            ("src/App.cs", "class App {}\n"), ("README.md", "# App\n"), (".editorconfig", "root = true\n"));
        // Rewriting README.md after the commit is what makes it modified, giving the "M" badge.
        File.WriteAllText(Path.Combine(repo, "README.md"), "# App\n\nMore.\n");
        // notes.txt never enters a commit, so it is untracked and gets the "U" badge.
        File.WriteAllText(Path.Combine(repo, "notes.txt"), "todo\n");
        return repo;
    }

    private static string[] Rows(IRenderedComponent<FilesPanel> panel) =>
        panel.FindAll(".trow").Select(r => r.GetAttribute("data-path")!).ToArray();

    private static string? Badge(IRenderedComponent<FilesPanel> panel, string path) =>
        panel.Find($".trow[data-path='{path}']").QuerySelector(".g-badge")?.TextContent;

    [Fact]
    public async Task The_dock_lists_files_with_git_status_and_the_filter_and_history_change_the_list()
    {
        await using var host = new UiHost();
        var repo = Repo(host);

        var panel = host.Context.Render<FilesPanel>(p => p.Add(c => c.Folder, repo));

        // "project" (the default) hides dot-entries; folders come first.
        panel.WaitForAssertion(() => Assert.Equal(new[] { "src", "notes.txt", "README.md" }, Rows(panel)), Wait);
        Assert.Equal("M", Badge(panel, "README.md"));
        Assert.Equal("U", Badge(panel, "notes.txt"));
        Assert.Null(Badge(panel, "src"));
        // The count 2 matches the two files with a git status, README.md and notes.txt.
        Assert.Equal("2", panel.Find(".fdock-title .fp-n").TextContent);

        await UiHost.FireAsync(panel, () => panel.FindAll(".fp-fbtn").Single(b => b.TextContent == "Changed"), e => e.ClickAsync(new()));
        panel.WaitForAssertion(() => Assert.Equal(new[] { "notes.txt", "README.md" }, Rows(panel)), Wait);
        await UiHost.FireAsync(panel, () => panel.FindAll(".fp-fbtn").Single(b => b.TextContent == "All"), e => e.ClickAsync(new()));
        // "All" brings back .editorconfig and still lists the folder first.
        panel.WaitForAssertion(() => Assert.Equal(new[] { "src", ".editorconfig", "notes.txt", "README.md" }, Rows(panel)), Wait);

        // History replaces the tree with the commits; a commit lists its files.
        await UiHost.FireAsync(panel, () => panel.Find(".fp-act[title='Commit history']"), e => e.ClickAsync(new()));
        panel.WaitForAssertion(() => Assert.Equal("initial", panel.Find(".fp-commit .fp-csubj").TextContent), Wait);
        // While history is shown, no tree rows render at all.
        Assert.Empty(panel.FindAll(".trow"));
        await UiHost.FireAsync(panel, () => panel.Find(".fp-crow"), e => e.ClickAsync(new()));
        panel.WaitForAssertion(() => Assert.Equal(
            new[] { ".editorconfig", "README.md", "src/App.cs" },
            panel.FindAll(".fp-cfile .tname").Select(e => e.TextContent).Order(StringComparer.Ordinal)), Wait);
        await UiHost.FireAsync(panel, () => panel.Find(".fp-act[title='Commit history']"), e => e.ClickAsync(new()));
        // Four rows means leaving history restores the tree with the "All" filter still applied.
        panel.WaitForAssertion(() => Assert.Equal(4, Rows(panel).Length), Wait);
    }

    [Fact]
    public async Task The_context_menu_renames_a_file()
    {
        await using var host = new UiHost();
        var repo = Repo(host);
        var panel = host.Context.Render<FilesPanel>(p => p.Add(c => c.Folder, repo));
        panel.WaitForAssertion(() => Assert.Contains("notes.txt", Rows(panel)), Wait);

        await UiHost.FireAsync(panel, () => panel.Find(".trow[data-path='notes.txt']"), e => e.ContextMenuAsync(new()));
        await UiHost.FireAsync(panel, () => panel.FindAll(".fp-menu .fp-mi").Single(b => b.TextContent.Trim() == "Rename"), e => e.ClickAsync(new()));
        await UiHost.FireAsync(panel, () => panel.Find(".trow input.tname-input"), e => e.InputAsync(new() { Value = "todo.txt" }));
        await UiHost.FireAsync(panel, () => panel.Find(".trow input.tname-input"), e => e.KeyDownAsync(new KeyboardEventArgs { Key = "Enter" }));

        panel.WaitForAssertion(() => Assert.Equal(new[] { "src", "README.md", "todo.txt" }, Rows(panel)), Wait);
        Assert.False(File.Exists(Path.Combine(repo, "notes.txt")));
        Assert.Equal("todo\n", File.ReadAllText(Path.Combine(repo, "todo.txt")));
        // The context menu must be closed once the rename is committed.
        Assert.Empty(panel.FindAll(".fp-menu"));
    }

    [Fact]
    public async Task Creating_a_file_over_unsaved_edits_asks_before_opening_it_for_editing()
    {
        await using var host = new UiHost();
        var repo = Repo(host);
        var files = host.Get<FilesState>();
        // Opening README.md for editing and marking it dirty is the precondition that makes
        // creating a file ask first.
        files.Open(repo, "README.md", true);
        files.SetEditorDirty(true);
        var panel = host.Context.Render<FilesPanel>(p => p.Add(c => c.Folder, repo));
        panel.WaitForAssertion(() => Assert.Contains("notes.txt", Rows(panel)), Wait);

        await UiHost.FireAsync(panel, () => panel.Find(".fp-act[title='More…']"), e => e.ClickAsync(new()));
        await UiHost.FireAsync(panel, () => panel.FindAll(".fp-mi").Single(b => b.TextContent.Trim() == "New file"), e => e.ClickAsync(new()));
        await UiHost.FireAsync(panel, () => panel.Find(".trow input.tname-input"), e => e.InputAsync(new() { Value = "new.txt" }));
        await UiHost.FireAsync(panel, () => panel.Find(".trow input.tname-input"), e => e.KeyDownAsync(new KeyboardEventArgs { Key = "Enter" }));

        // The file is created, but the edited file stays open until the modal is answered.
        panel.WaitForAssertion(() => Assert.Equal("Discard unsaved changes?", panel.Find(".modal-title").TextContent), Wait);
        Assert.True(File.Exists(Path.Combine(repo, "new.txt")));
        // Until the modal is answered, the dirty README.md must stay the open file.
        Assert.Equal(("README.md", true), (files.Path, files.EditorDirty));

        await UiHost.FireAsync(panel, () => panel.FindAll(".modal button").Single(b => b.TextContent.Trim() == "Discard"), e => e.ClickAsync(new()));
        // Discarding opens the new file in edit mode with a clean editor.
        Assert.Equal(("new.txt", true, false), (files.Path, files.OpenInEdit, files.EditorDirty));
    }
}
