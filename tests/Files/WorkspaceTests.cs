/*
 * Checks the workspace file operations, the folder watcher, git worktree handling and cloning
 * against real temporary folders and git repositories. Each test builds a service provider with
 * GitWorkspace.Services over a state folder. It then either sends commands and queries through
 * that provider's dispatcher or resolves a service such as IWorkspaceFiles, IWorkspaceWatcher or
 * IWorktreeService directly. Paths given to the file commands are relative to the workspace
 * folder, with an empty string meaning the folder itself. Results come back as relative paths with
 * forward slashes.
 */
using Microsoft.Extensions.DependencyInjection;
using Talvetro.Operations.Files;
using Talvetro.Operations.Gitea;
using Talvetro.Operations.Sessions;
using Talvetro.Services;
using Talvetro.Tests.Support;

namespace Talvetro.Tests.Files;

public sealed class WorkspaceTests
{
    [Fact]
    public async Task Files_are_created_saved_renamed_moved_copied_duplicated_and_deleted_inside_the_folder_only()
    {
        using var dir = new TempDir();
        // The workspace is a subfolder, so the sibling "state" folder and the temp root are real
        // neighbours outside it that the escape attempts below can aim at.
        var ws = Path.Combine(dir.Path, "ws");
        Directory.CreateDirectory(ws);
        using var sp = GitWorkspace.Services(Path.Combine(dir.Path, "state"));
        var d = sp.Dispatcher();

        Assert.Equal("docs", await d.SendAsync(new CreateFolderNodeCommand(ws, "", "docs")));
        // The name " a.txt " comes back as "a.txt", so surrounding spaces are trimmed before the
        // file is created.
        Assert.Equal("docs/a.txt", await d.SendAsync(new CreateFileNodeCommand(ws, "docs", " a.txt ")));
        await d.SendAsync(new SaveFileCommand(ws, "docs/a.txt", "hello"));
        Assert.Equal("hello", (await d.SendAsync(new GetFileTextQuery(ws, "docs/a.txt"))).Text);
        // Renaming changes only the last segment and keeps the parent folder, giving docs/b.txt.
        Assert.Equal("docs/b.txt", await d.SendAsync(new RenameNodeCommand(ws, "docs/a.txt", "b.txt")));
        // Moving to "" puts the file at the workspace root, so the result is just b.txt.
        Assert.Equal("b.txt", await d.SendAsync(new MoveNodeCommand(ws, "docs/b.txt", "")));
        // docs no longer holds a b.txt after the move, yet the copy is named "b (copy).txt", so a
        // copy takes the "(copy)" suffix even when the plain name is free.
        Assert.Equal("docs/b (copy).txt", await d.SendAsync(new CopyNodeCommand(ws, "b.txt", "docs")));
        Assert.Equal("b (copy).txt", await d.SendAsync(new DuplicateNodeCommand(ws, "b.txt")));
        // The second duplicate finds "b (copy).txt" taken and counts up to "b (copy 2).txt".
        Assert.Equal("b (copy 2).txt", await d.SendAsync(new DuplicateNodeCommand(ws, "b.txt")));
        // Folders duplicate with the same suffix, and the copy takes their contents, as the next
        // line reads a file inside it.
        Assert.Equal("docs (copy)", await d.SendAsync(new DuplicateNodeCommand(ws, "docs")));
        // The text "hello" saved into a.txt survives the rename, the move and both copies.
        Assert.Equal("hello", File.ReadAllText(Path.Combine(ws, "docs (copy)", "b (copy).txt")));
        await d.SendAsync(new DeleteNodeCommand(ws, "docs"));
        await d.SendAsync(new DeleteNodeCommand(ws, "b (copy 2).txt"));
        // The expected order puts the folder ahead of the two files; the deleted docs and "b (copy
        // 2).txt" are gone.
        Assert.Equal(new[] { "docs (copy)", "b (copy).txt", "b.txt" },
            (await d.SendAsync(new GetWorkspaceTreeQuery(ws, true))).Children.Select(c => c.Path));

        // Names that exist or that are no single name are refused, and nothing leaves the folder.
        await Assert.ThrowsAsync<IOException>(() => d.SendAsync(new CreateFileNodeCommand(ws, "", "b.txt")));
        // Renaming onto a name that already exists fails with IOException instead of overwriting.
        await Assert.ThrowsAsync<IOException>(() => d.SendAsync(new RenameNodeCommand(ws, "b.txt", "b (copy).txt")));
        // ".." is not a single name, so it is refused as an argument error rather than an I/O
        // clash.
        await Assert.ThrowsAsync<ArgumentException>(() => d.SendAsync(new CreateFolderNodeCommand(ws, "", "..")));
        // Copying a folder into itself is refused.
        await Assert.ThrowsAsync<IOException>(() => d.SendAsync(new CopyNodeCommand(ws, "docs (copy)", "docs (copy)")));
        // Relative climbs, absolute targets, the workspace root itself as a delete target and
        // reads into the sibling state folder all fail with UnauthorizedAccessException.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => d.SendAsync(new SaveFileCommand(ws, "../outside.txt", "x")));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => d.SendAsync(new MoveNodeCommand(ws, "b.txt", "/tmp")));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => d.SendAsync(new DeleteNodeCommand(ws, "")));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => d.SendAsync(new GetFileLinesQuery(ws, "../state/x")));
        // The refused save left no file beside the workspace.
        Assert.False(File.Exists(Path.Combine(dir.Path, "outside.txt")));

        // Binary detection, and an upload that keeps both files on a clash.
        File.WriteAllBytes(Path.Combine(ws, "img.bin"), [1, 0, 2]);
        // For this three-byte file holding a zero byte, the expected info carries the size 3 and
        // the flags true and false.
        Assert.Equal(new FilePreviewInfo(3, true, false), await d.SendAsync(new GetFilePreviewInfoQuery(ws, "img.bin")));
        var files = sp.GetRequiredService<IWorkspaceFiles>();
        // The "up" folder does not exist yet, so the upload creates its destination folder.
        Assert.Equal("up/b.txt", await files.SaveUploadAsync(ws, "up", "b.txt", new MemoryStream("1"u8.ToArray()), false));
        // Without overwrite, a clash keeps both files by numbering the new one "b (1).txt", a
        // different scheme from the "(copy)" names above.
        Assert.Equal("up/b (1).txt", await files.SaveUploadAsync(ws, "up", "b.txt", new MemoryStream("2"u8.ToArray()), false));
        // With overwrite set, the upload replaces b.txt in place, which the next line confirms by
        // its content "3".
        Assert.Equal("up/b.txt", await files.SaveUploadAsync(ws, "up", "b.txt", new MemoryStream("3"u8.ToArray()), true));
        Assert.Equal("3", File.ReadAllText(Path.Combine(ws, "up", "b.txt")));
    }

    [Fact]
    public async Task Watcher_reports_a_written_file_but_not_git_internals_and_stops_when_disposed()
    {
        using var dir = new TempDir();
        // The .git folder exists before watching starts, so a write inside it can be checked as
        // ignored.
        Directory.CreateDirectory(Path.Combine(dir.Path, ".git"));
        using var sp = GitWorkspace.Services(Path.Combine(dir.Path, "state"));
        var watcher = sp.GetRequiredService<IWorkspaceWatcher>();
        var batches = 0;
        // The callback receives no arguments, so the semaphore lets the test wait for one call
        // with a timeout while the counter records how many calls came.
        var seen = new SemaphoreSlim(0);
        var handle = watcher.Watch(dir.Path, () => { Interlocked.Increment(ref batches); seen.Release(); });

        File.WriteAllText(Path.Combine(dir.Path, ".git", "index"), "x");
        // A write under .git must produce no callback within one second.
        Assert.False(await seen.WaitAsync(TimeSpan.FromSeconds(1)));
        File.WriteAllText(Path.Combine(dir.Path, "new.txt"), "x");
        // An ordinary file write is given up to ten seconds to be reported.
        Assert.True(await seen.WaitAsync(TimeSpan.FromSeconds(10)));

        handle.Dispose();
        File.WriteAllText(Path.Combine(dir.Path, "later.txt"), "x");
        // After the handle is disposed, a new file brings no callback, and the count stays at the
        // single batch from new.txt.
        Assert.False(await seen.WaitAsync(TimeSpan.FromSeconds(1)));
        Assert.Equal(1, batches);
    }

    /// <summary>
    /// The worktree part of "start a session in a new worktree", added through the service the
    /// session start uses.
    /// </summary>
    [Fact]
    public async Task A_worktree_for_an_agent_is_listed_and_removed_with_its_branch()
    {
        using var dir = new TempDir();
        var repo = GitWorkspace.Init(Path.Combine(dir.Path, "repo"), ("a.txt", "a\n"));
        // The second argument sets the folder that new worktrees go under.
        using var sp = GitWorkspace.Services(Path.Combine(dir.Path, "state"), Path.Combine(dir.Path, "trees"));
        var d = sp.Dispatcher();
        var worktrees = sp.GetRequiredService<IWorktreeService>();

        Assert.Equal(repo, await worktrees.GetRepoRootAsync(repo));
        // A folder that is not inside a repository yields null instead of an error.
        Assert.Null(await worktrees.GetRepoRootAsync(dir.Path));
        var added = await worktrees.AddAsync(repo, "my-agent");
        // The branch is "talvetro/", the agent name, a dash and four hex digits, for example
        // talvetro/my-agent-1a2b.
        Assert.Matches("^talvetro/my-agent-[0-9a-f]{4}$", added.Branch);
        // The worktree path is the trees folder, the repository's folder name and the branch
        // without its prefix, for example trees/repo/my-agent-1a2b.
        Assert.Equal(Path.Combine(dir.Path, "trees", "repo", added.Branch["talvetro/".Length..]), added.Path);
        Assert.Equal(added.Branch, await worktrees.GetCurrentBranchAsync(added.Path));

        // An untracked file gives the worktree uncommitted changes, which the unforced removal
        // below refuses to discard.
        File.WriteAllText(Path.Combine(added.Path, "work.txt"), "w");
        var listed = await d.SendAsync(new ListWorktreesQuery(repo));
        Assert.Equal(repo, listed.RepoRoot);
        // Only the added worktree is listed, not the main checkout, and it carries the agent name
        // passed to AddAsync.
        Assert.Equal(new WorktreeView(added.Path, added.Branch, "my-agent", true), Assert.Single(listed.Worktrees));

        // Changes keep the worktree unless forced.
        var refused = await d.SendAsync(new RemoveWorktreeCommand(repo, added.Path, false, true));
        Assert.False(refused.Removed);
        Assert.NotNull(refused.Error);
        Assert.True(Directory.Exists(added.Path));

        var removed = await d.SendAsync(new RemoveWorktreeCommand(repo, added.Path, true, true));
        Assert.Equal(new WorktreeRemoveResult(true, true, false, true), removed);
        Assert.False(Directory.Exists(added.Path));
        Assert.Empty((await d.SendAsync(new ListWorktreesQuery(repo))).Worktrees);
        // git branch --list prints nothing, so the branch was deleted along with the worktree.
        Assert.Equal("", GitWorkspace.Git(repo, "branch", "--list", added.Branch));
    }

    [Fact]
    public async Task A_worktree_branch_with_unmerged_commits_is_kept_unless_forced()
    {
        using var dir = new TempDir();
        var repo = GitWorkspace.Init(Path.Combine(dir.Path, "repo"), ("a.txt", "a\n"));
        // No WorktreesDir: worktrees go under the state folder.
        using var sp = GitWorkspace.Services(Path.Combine(dir.Path, "state"));
        var worktrees = sp.GetRequiredService<IWorktreeService>();
        // An empty agent name falls back to an "agent-" prefix, and with no worktrees folder
        // configured the path lands under state/worktrees/repo.
        var added = await worktrees.AddAsync(repo, "");
        Assert.StartsWith(Path.Combine(dir.Path, "state", "worktrees", "repo", "agent-"), added.Path);
        File.WriteAllText(Path.Combine(added.Path, "b.txt"), "b");
        GitWorkspace.Git(added.Path, "add", "b.txt");
        // Committing on the worktree branch gives it commits that the main branch lacks.
        GitWorkspace.Git(added.Path, "commit", "-q", "-m", "agent work");

        var result = await sp.Dispatcher().SendAsync(new RemoveWorktreeCommand(repo, added.Path, false, true));
        Assert.Equal(new WorktreeRemoveResult(true, false, true, false), result);
        // Without force the branch with those commits is still listed after the removal.
        Assert.Contains(added.Branch, GitWorkspace.Git(repo, "branch", "--list", added.Branch));
    }

    [Fact]
    public async Task Clone_takes_a_local_bare_repository_by_url_and_reports_gits_error_for_a_missing_one()
    {
        using var dir = new TempDir();
        var source = GitWorkspace.Init(Path.Combine(dir.Path, "source"), ("a.txt", "a\n"));
        GitWorkspace.Git(source, "branch", "feature");
        // A bare clone of the source, which has an extra "feature" branch, serves as the remote.
        GitWorkspace.Git(dir.Path, "clone", "-q", "--bare", source, "origin.git");
        // Uri.AbsoluteUri turns the local path into a file URL.
        var url = new Uri(Path.Combine(dir.Path, "origin.git")).AbsoluteUri;
        using var sp = GitWorkspace.Services(Path.Combine(dir.Path, "state"));
        var d = sp.Dispatcher();

        // The session page sends an empty branch for the remote's default.
        var dest = Path.Combine(dir.Path, "clones", "one");
        Assert.Equal(new CloneResult(true), await d.SendAsync(new CloneRepoCommand(url, dest, "")));
        Assert.Equal("a\n", File.ReadAllText(Path.Combine(dest, "a.txt")));
        var branched = Path.Combine(dir.Path, "clones", "two");
        Assert.True((await d.SendAsync(new CloneRepoCommand(url, branched, "feature"))).Ok);
        // The Git helper returns git's raw output, so the branch name ends with a newline.
        Assert.Equal("feature\n", GitWorkspace.Git(branched, "rev-parse", "--abbrev-ref", "HEAD"));

        // The URL points at a repository that does not exist.
        var missing = await d.SendAsync(new CloneRepoCommand(url.Replace("origin.git", "missing.git"), Path.Combine(dir.Path, "clones", "three"), ""));
        Assert.False(missing.Ok);
        Assert.Contains("does not appear to be a git repository", missing.Error);
        // A failed clone leaves no destination folder behind.
        Assert.False(Directory.Exists(Path.Combine(dir.Path, "clones", "three")));
    }
}
