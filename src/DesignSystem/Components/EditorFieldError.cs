using BridaVan.DesignSystem.Internal;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DesignSystem.Components;

// Renders the inline validation message for a Field of its ancestor FullPageEditor as
// <p class="bridavan-editor__field-error" role="alert">Message</p> — or renders nothing when the
// Field is valid. The message comes from FullPageEditor.ErrorFor; this subscribes to
// ErrorsChanged to re-render and unsubscribes when disposed.
//
// Must be a child of a FullPageEditor (non-owning [CascadingParameter]).
public class EditorFieldError : ComponentBase, IDisposable
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A null error means the Field is valid and nothing renders; an empty string still renders
        // an empty alert paragraph.
        var error = Editor.ErrorFor(Field);
        if (error is not null)
        {
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", "bridavan-editor__field-error");
            builder.AddAttribute(2, "role", "alert");
            builder.AddContent(3, error);
            builder.CloseElement();
        }
    }

    [CascadingParameter] private FullPageEditor Editor { get; set; } = null!;

    [Parameter, EditorRequired] public string Field { get; set; } = "";

    /// <summary>
    /// Subscribing in OnInitialized, paired with Dispose, keeps the editor from holding a removed
    /// component alive.
    /// </summary>
    protected override void OnInitialized() => Editor.ErrorsChanged += Redraw;

    /// <summary>
    /// ErrorsChanged may fire outside the renderer's sync context, so the re-render is marshalled
    /// through InvokeAsync.
    /// </summary>
    private void Redraw() => InvokeAsync(StateHasChanged);

    public void Dispose() => Editor.ErrorsChanged -= Redraw;
}
