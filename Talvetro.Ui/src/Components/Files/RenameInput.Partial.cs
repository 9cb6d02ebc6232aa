/*
 * Renders a single input whose text is kept in _value, seeded once from InitialName. Typing
 * updates _value, and the Enter key and blur both route to Commit, which reports the trimmed text
 * through OnCommit at most once per instance. After the first render, the captured element
 * reference is handed to a JavaScript function to select the base name.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Talvetro.Ui.Components.Files;

// Inline rename input. Enter commits, Escape cancels, blur commits; the
// name's base (before the final extension dot) is preselected on mount.
public class RenameInput : ComponentBase
{
    private Microsoft.AspNetCore.Components.ElementReference _input;
    /// <summary>
    /// Set by the first commit or by Escape, so a blur that follows Enter or Escape does not commit
    /// again.
    /// </summary>
    private bool _done;
    private string _value = "";

    [Microsoft.AspNetCore.Components.Parameter]
    public string InitialName { get; set; } = "";

    [Microsoft.AspNetCore.Components.Parameter]
    public Microsoft.AspNetCore.Components.EventCallback<string> OnCommit { get; set; }

    [Microsoft.AspNetCore.Components.Parameter]
    public Microsoft.AspNetCore.Components.EventCallback OnCancel { get; set; }

    [Microsoft.AspNetCore.Components.Inject]
    private IJSRuntime JS { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "input");
        builder.AddAttribute(1, "class", "tname-input");
        builder.AddAttribute(2, "value", _value);
        builder.AddAttribute(3, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            _value = e.Value?.ToString() ?? string.Empty;
        }));
        builder.AddAttribute(4, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        builder.AddAttribute(5, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, Commit));
        // Keeps clicks inside the field from reaching onclick handlers on ancestor elements.
        builder.AddEventStopPropagationAttribute(6, "onclick", true);
        // The reference is only filled in during rendering, which is why the JavaScript call waits
        // for OnAfterRenderAsync.
        builder.AddElementReferenceCapture(7, reference => _input = reference);
        builder.CloseElement();
    }

    /// <summary>
    /// Runs once per instance, so later changes to InitialName do not overwrite what the user has
    /// typed.
    /// </summary>
    protected override void OnInitialized() => _value = InitialName;

    protected override async System.Threading.Tasks.Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Any interop failure is swallowed; the input still works, just without the
            // preselection.
            try { await JS.InvokeVoidAsync("talvetroSelectBasename", _input); } catch { }
        }
    }

    private async System.Threading.Tasks.Task OnKeyDown(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
        {
            await Commit();
        }
        else if (e.Key == "Escape")
        {
            _done = true; // suppress the blur commit
            await OnCancel.InvokeAsync();
        }
    }

    private async System.Threading.Tasks.Task Commit()
    {
        if (_done) return;
        _done = true;
        // For example, "  a.txt " is committed as "a.txt"; an all-blank value is committed as an
        // empty string.
        await OnCommit.InvokeAsync(_value.Trim());
    }
}
