/*
 * Bundles the queries and actions a file tree row needs into one object, so an owner can cascade
 * one value instead of wiring many parameters. Rows read state through Func delegates, so each
 * read sees whatever the owner holds at the moment of the call, and they change that state through
 * Action delegates. Filter is the only plain value, fixed when the context is created. Every
 * member is required, so a context cannot exist with a missing callback.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Talvetro.Ui.Components.Files;

/// <summary>
/// Everything a file tree row needs from its owner, passed as ONE cascading value.
/// </summary>
public sealed class FileTreeContext
{
    public required Func<string, Services.GitChange> StatusOf { get; init; }
    public required Func<string, bool> IsExpanded { get; init; }
    public required Action<string> ToggleDir { get; init; }
    public required Action<Services.FileNode> OpenFile { get; init; }
    public required Func<string, int> ChangedUnder { get; init; }
    public required Func<Services.FileNode, bool> IsRelevant { get; init; }
    public required Func<Services.FileNode, bool> ShouldRender { get; init; }
    public required Func<string, bool> IsRepo { get; init; }
    public required Func<string, bool> IsActiveFile { get; init; }
    /// <summary>
    /// Unlike the delegates, this is a snapshot; a new filter needs a new context instance.
    /// </summary>
    public required string Filter { get; init; }
    public required Action<Services.FileNode, double, double> OpenMenu { get; init; }
    public required Action<Services.FileNode> StartRename { get; init; }
    /// <summary>
    /// A delegate rather than a string, so rows compare against the owner's current rename target
    /// each time they render.
    /// </summary>
    public required Func<string> RenamingPath { get; init; }
    public required Action<Services.FileNode, string> CommitRename { get; init; }
    public required Action CancelRename { get; init; }
    public required Func<string> CreatingInDir { get; init; }
    public required Func<bool> CreatingIsDir { get; init; }
    public required Action<string> CommitCreate { get; init; }
    public required Action CancelCreate { get; init; }
    /// <summary>
    /// Read together with BeginDrag, EndDrag and SetDragOver, so the owner keeps the single drag
    /// state for all rows.
    /// </summary>
    public required Func<string> DragSource { get; init; }
    public required Action<string> BeginDrag { get; init; }
    public required Action EndDrag { get; init; }
    public required Func<string> DragOverDir { get; init; }
    public required Action<string> SetDragOver { get; init; }
    public required Action<string, bool> PerformDrop { get; init; }
}
