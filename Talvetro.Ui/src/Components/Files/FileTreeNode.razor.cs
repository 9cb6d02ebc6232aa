/*
 * Renders one file-tree row by building the render tree by hand, then renders itself again, one
 * level deeper, for each visible child of an expanded directory. Each render reads git status,
 * expansion, rename, create and drag state fresh from the shared context, so any context change
 * shows up on the next render. Row events only forward to context methods; the component holds no
 * state beyond its three parameters. Drag and drop runs through DropDir: entering a row records
 * that row's folder as the hover target, and dropping hands that folder to the context.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Talvetro.Components;
using Talvetro.Services;

namespace Talvetro.Ui.Components.Files;

/// <summary>
/// One row of the file tree, plus its expanded children.
///
/// A directory's children are rendered directly beneath it as child
/// `FileTreeNode`s with one more level of indentation, in the same markup as
/// the root rows. Everything the row needs (expand state, selection, git
/// status, rename/create/drag state and the actions) comes from the shared
/// context. The rows are the interaction surface: click to open/expand, F2 to
/// rename in place, right-click or the "more" button for the context menu, and
/// drag a file/folder onto a folder to move it (Alt/Ctrl on drop is passed on).
/// An expanded directory also renders the inline-create row when
/// Ctx.CreatingInDir matches it.
/// </summary>
public class FileTreeNode : ComponentBase
{
    /// <summary>
    /// Added as a valueless attribute to each element this component opens, so styles keyed on that
    /// attribute apply to them. It is not passed to the child components.
    /// </summary>
    private const string Scope = "b-8nth0g9nk8";

    /// <summary>
    /// Set by the parent on every render, then passed down to child rows.
    /// </summary>
    [Parameter] public FileNode Node { get; set; } = null!;
    /// <summary>
    /// Nesting level. It sets the left padding, and each child row gets Depth + 1.
    /// </summary>
    [Parameter] public int Depth { get; set; }

    /// <summary>The shell's interaction context — shared across every node.</summary>
    [Parameter] public FileTreeContext Ctx { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Only files get a status. For directories `change` stays at the enum's zero value, which
        // the badge check below treats as "no change".
        GitChange change = Node.IsDirectory ? default : Ctx.StatusOf(Node.Path);
        // The "changed" filter forces every directory open, whatever its stored expand state.
        bool expanded = Ctx.Filter == "changed" || Ctx.IsExpanded(Node.Path);
        int changedCount = Node.IsDirectory ? Ctx.ChangedUnder(Node.Path) : 0;
        // Ordinal comparison with a possibly null path gives false, so no row is in rename mode
        // unless one is named.
        bool renaming = string.Equals(Ctx.RenamingPath(), Node.Path, StringComparison.Ordinal);
        string dropDir = DropDir();
        bool dragging = string.Equals(Ctx.DragSource(), Node.Path, StringComparison.Ordinal);
        // Highlights every row whose drop folder is the hovered folder, but never the dragged row
        // itself. Hovering "src/a.cs" sets the folder to "src", which lights up both the "src"
        // folder row and every file row directly inside "src".
        bool dropTarget = Ctx.DragSource() != null
            && string.Equals(Ctx.DragOverDir(), dropDir, StringComparison.Ordinal)
            && !string.Equals(Ctx.DragSource(), Node.Path, StringComparison.Ordinal);
        // Only file rows can be the selected (active) one.
        bool active = !Node.IsDirectory && Ctx.IsActiveFile(Node.Path);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "trow-wrap");
        builder.AddAttribute(2, Scope);

        // ---------- the row itself ----------
        builder.OpenElement(3, "div");
        // Unused flags leave empty slots, and so extra spaces, in the class list. The browser
        // ignores these.
        builder.AddAttribute(4, "class",
            $"trow {(Node.IsDirectory ? "tdir" : "tfile")} {(active ? "sel" : "")} {RowGitClass(change)} {(dragging ? "dragging" : "")} {(dropTarget ? "droptarget" : "")}");
        // Each level adds 14px to an 8px base, so Depth 2 gives 8 + 28 = 36px.
        builder.AddAttribute(5, "style", $"padding-left: {8 + Depth * 14}px");
        builder.AddAttribute(6, "tabindex", "0");
        builder.AddAttribute(7, "draggable", "true");
        builder.AddAttribute(8, "data-path", Node.Path);
        builder.AddAttribute(9, "data-upload-dir", dropDir);
        // Sequence numbers are fixed literals per call site so the Blazor diff can match elements
        // between renders. New calls need their own unique constants.
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRowClick));
        builder.AddAttribute(11, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        builder.AddAttribute(12, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, () => Ctx.BeginDrag(Node.Path)));
        builder.AddAttribute(13, "ondragenter", EventCallback.Factory.Create<DragEventArgs>(this, () => Ctx.SetDragOver(dropDir)));
        // The browser fires `drop` on an element only if `dragover` was cancelled. Without this
        // line, PerformDrop never runs.
        builder.AddEventPreventDefaultAttribute(14, "ondragover", true);
        builder.AddAttribute(15, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this,
            (DragEventArgs e) => Ctx.PerformDrop(dropDir, e.AltKey || e.CtrlKey)));
        builder.AddAttribute(16, "ondragend", EventCallback.Factory.Create<DragEventArgs>(this, Ctx.EndDrag));
        builder.AddAttribute(17, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this,
            (MouseEventArgs e) => Ctx.OpenMenu(Node, e.ClientX, e.ClientY)));
        // Suppresses the browser's own context menu, so only the context's menu appears.
        builder.AddEventPreventDefaultAttribute(18, "oncontextmenu", true);
        builder.AddAttribute(19, Scope);

        builder.OpenElement(20, "span");
        builder.AddAttribute(21, "class",
            $"tchev {(Node.IsDirectory && expanded ? "open" : "")} {(Node.IsDirectory ? "" : "placeholder")}");
        builder.AddAttribute(22, Scope);
        if (Node.IsDirectory)
        {
            builder.OpenComponent<Glyph>(23);
            builder.AddComponentParameter(24, "Name", "chevron");
            builder.AddComponentParameter(25, "Size", 13);
            builder.CloseComponent();
        }
        builder.CloseElement();

        // Keeps the whitespace between the chevron and icon spans.
        builder.AddMarkupContent(26, "\n        ");

        builder.OpenElement(27, "span");
        builder.AddAttribute(28, "class", "ticon");
        builder.AddAttribute(29, Scope);
        builder.OpenComponent<Glyph>(30);
        builder.AddComponentParameter(31, "Name", Node.IsDirectory ? "folder" : "file");
        builder.AddComponentParameter(32, "Size", 14);
        builder.CloseComponent();
        builder.CloseElement();

        // While renaming, the name, badges and counts are replaced by the input.
        if (renaming)
        {
            builder.OpenComponent<RenameInput>(33);
            builder.AddComponentParameter(34, "InitialName", Node.Name);
            builder.AddComponentParameter(35, "OnCommit",
                EventCallback.Factory.Create<string>(this, (string name) => Ctx.CommitRename(Node, name)));
            builder.AddComponentParameter(36, "OnCancel", EventCallback.Factory.Create(this, Ctx.CancelRename));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(37, "span");
            builder.AddAttribute(38, "class", "tname");
            builder.AddAttribute(39, Scope);
            builder.AddContent(40, Node.Name);
            builder.CloseElement();

            // A changed file gets a letter badge. A repository folder gets the branch mark, plus a
            // count when it has changes. Any other folder shows its count only while collapsed,
            // because once expanded the changed files show their own badges.
            if (!Node.IsDirectory && change != default)
            {
                builder.OpenElement(41, "span");
                builder.AddAttribute(42, "class", "g-badge " + BadgeClass(change));
                builder.AddAttribute(43, Scope);
                builder.AddContent(44, Letter(change));
                builder.CloseElement();
            }
            else if (Node.IsDirectory && Ctx.IsRepo(Node.Path))
            {
                builder.OpenElement(45, "span");
                builder.AddAttribute(46, "class", "trepo");
                builder.AddAttribute(47, "title", "Git repository");
                builder.AddAttribute(48, Scope);
                builder.OpenComponent<Glyph>(49);
                builder.AddComponentParameter(50, "Name", "branch");
                builder.AddComponentParameter(51, "Size", 11);
                builder.CloseComponent();
                // A repository folder keeps its count even when expanded.
                if (changedCount > 0)
                {
                    builder.OpenElement(52, "span");
                    builder.AddAttribute(53, "class", "trepo-n");
                    builder.AddAttribute(54, Scope);
                    builder.AddContent(55, changedCount);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else if (Node.IsDirectory && !expanded && changedCount > 0)
            {
                builder.OpenElement(56, "span");
                builder.AddAttribute(57, "class", "tcount");
                builder.AddAttribute(58, Scope);
                builder.AddContent(59, changedCount);
                builder.CloseElement();
            }
        }
        // Closes the row div. The hover actions below are its sibling inside the wrapper, not its
        // child.
        builder.CloseElement();

        // ---------- hover actions ----------
        if (!renaming)
        {
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "trow-actions");
            builder.AddAttribute(62, Scope);
            builder.OpenElement(63, "button");
            builder.AddAttribute(64, "class", "trow-act");
            builder.AddAttribute(65, "type", "button");
            builder.AddAttribute(66, "title", "More…");
            builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                (MouseEventArgs e) => Ctx.OpenMenu(Node, e.ClientX, e.ClientY)));
            // Stops this click from bubbling up to the wrapper and its ancestors.
            builder.AddEventStopPropagationAttribute(68, "onclick", true);
            builder.AddAttribute(69, Scope);
            builder.OpenComponent<Glyph>(70);
            builder.AddComponentParameter(71, "Name", "dots");
            builder.AddComponentParameter(72, "Size", 15);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }
        // Closes the wrapper. The children below render as siblings after it and are indented only
        // by their own padding, not by nesting.
        builder.CloseElement();

        // ---------- expanded children ----------
        if (Node.IsDirectory && expanded)
        {
            // The inline-create row sits above the existing children and is indented one level
            // deeper, like them.
            if (string.Equals(Ctx.CreatingInDir(), Node.Path, StringComparison.Ordinal))
            {
                builder.OpenComponent<NewFolderInput>(73);
                builder.AddComponentParameter(74, "Depth", Depth + 1);
                // The context decides whether this creates a folder or a file.
                builder.AddComponentParameter(75, "IsDirectory", Ctx.CreatingIsDir());
                builder.AddComponentParameter(76, "OnCommit",
                    EventCallback.Factory.Create<string>(this, (string name) => Ctx.CommitCreate(name)));
                builder.AddComponentParameter(77, "OnCancel", EventCallback.Factory.Create(this, Ctx.CancelCreate));
                builder.CloseComponent();
            }

            // Children keep the order of Node.Children. With no key they are matched to earlier
            // renders by position.
            foreach (FileNode child in Node.Children)
            {
                // Skipping a child also skips its whole subtree.
                if (!Ctx.ShouldRender(child)) continue;
                builder.OpenComponent<FileTreeNode>(78);
                builder.AddComponentParameter(79, "Node", child);
                builder.AddComponentParameter(80, "Depth", Depth + 1);
                builder.AddComponentParameter(81, "Ctx", Ctx);
                builder.CloseComponent();
            }
        }
    }

    /// <summary>
    /// A click on a directory only toggles it, and a click on a file only opens it.
    /// </summary>
    private void OnRowClick()
    {
        if (Node.IsDirectory) Ctx.ToggleDir(Node.Path);
        else Ctx.OpenFile(Node);
    }

    /// <summary>
    /// F2 is the only key handled here. Other keys do nothing.
    /// </summary>
    private void OnKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "F2") Ctx.StartRename(Node);
    }

    /// <summary>The folder a new file would land in for this row: the folder
    /// itself for a directory, the enclosing folder (parent path, "" for root)
    /// for a file. Also the path a drop on this row targets.</summary>
    private string DropDir()
    {
        // "src/lib" stays "src/lib". A directory is its own drop folder.
        if (Node.IsDirectory) return Node.Path;
        int i = Node.Path.LastIndexOf('/');
        // "src/lib/a.cs" gives "src/lib", and "a.cs", which has no slash, gives "".
        return i >= 0 ? Node.Path[..i] : string.Empty;
    }

    // ---------- git status decorations ----------

    /// <summary>Class for the filename itself: only file rows carry a change,
    /// so dirs keep the plain color regardless of what's under them.</summary>
    private static string RowGitClass(GitChange c) => c switch
    {
        GitChange.Modified => "g-fg-M",
        GitChange.Added => "g-fg-A",
        GitChange.Deleted => "g-fg-D",
        GitChange.Untracked => "g-fg-U",
        _ => ""
    };

    /// <summary>Class for the right-aligned letter badge.</summary>
    private static string BadgeClass(GitChange c) => c switch
    {
        GitChange.Modified => "g-M",
        GitChange.Added => "g-A",
        GitChange.Deleted => "g-D",
        GitChange.Untracked => "g-U",
        _ => ""
    };

    /// <summary>Badge letter; "" when there is no change.</summary>
    private static string Letter(GitChange c) => c switch
    {
        GitChange.Modified => "M",
        GitChange.Added => "A",
        GitChange.Deleted => "D",
        GitChange.Untracked => "U",
        _ => ""
    };
}
