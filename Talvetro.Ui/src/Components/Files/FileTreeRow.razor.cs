/*
 * Renders a temporary row shaped like a tree row, indented by depth, with a folder or file glyph.
 * The row holds an empty RenameInput whose commit and cancel are forwarded to this component's own
 * callbacks. The same row serves for new folders and new files, and IsDirectory only switches the
 * glyph and the tdir class.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Talvetro.Components;
using Talvetro.Services;

namespace Talvetro.Ui.Components.Files;

/// <summary>An inline tree row for naming a new file or folder.</summary>
public class NewFolderInput : ComponentBase
{
    [Parameter] public int Depth { get; set; }
    [Parameter] public EventCallback<string> OnCommit { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }
    [Parameter] public bool IsDirectory { get; set; } = true;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "trow-wrap");
        builder.OpenElement(2, "div");
        // When IsDirectory is false, the class value becomes "trow " with a trailing space and no
        // tdir.
        builder.AddAttribute(3, "class", "trow " + (IsDirectory ? "tdir" : ""));
        // The indent grows 14px per level from an 8px base; for example, Depth 2 gives 8 + 28 =
        // 36px.
        builder.AddAttribute(4, "style", "padding-left: " + (8 + Depth * 14).ToString() + "px");
        builder.AddMarkupContent(5, "<span class=\"tchev placeholder\"></span>\n        ");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "ticon");
        builder.OpenComponent<Glyph>(8);
        builder.AddComponentParameter(9, "Name", IsDirectory ? "folder" : "file");
        builder.AddComponentParameter(10, "Size", 14);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n        ");
        builder.OpenComponent<RenameInput>(12);
        // Starts blank because there is no existing name to edit.
        builder.AddComponentParameter(13, "InitialName", "");
        // Re-wraps the parent's callback with this component as receiver, so the commit is routed
        // through this component.
        builder.AddComponentParameter(14, "OnCommit", EventCallback.Factory.Create<string>(this, OnCommit));
        builder.AddComponentParameter(15, "OnCancel", EventCallback.Factory.Create(this, OnCancel));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }
}
