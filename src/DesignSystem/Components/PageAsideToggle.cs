using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// PageAsideToggle — the panel toggle: a panel icon plus "Details", shown in a PageHeader's
/// actions. It renders nothing without the cascaded panel state.
/// </summary>
public class PageAsideToggle : ComponentBase, IDisposable
{
    /// <summary>
    /// The state instance currently subscribed to, so the handler can be removed from that exact
    /// instance.
    /// </summary>
    private PageAsideState? _subscribed;

    /// <summary>Open state cascaded from the enclosing PageColumn.</summary>
    [CascadingParameter] public PageAsideState? State { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Outside a PageColumn with an aside no state cascades, and the toggle renders nothing.
        if (State == null) return;

        builder.OpenComponent<BbButton>(0);
        builder.AddComponentParameter(1, "Variant", ButtonVariant.Outline);
        // The collapsed class lets styling reflect a hidden panel while aria-pressed reports the
        // open state.
        builder.AddComponentParameter(2, "Class", "bridavan-aside-toggle" + (State.Collapsed ? " is-collapsed" : ""));
        builder.AddComponentParameter(3, "AriaLabel", "Show details");
        builder.AddComponentParameter(4, "aria-pressed", State.Open ? "true" : "false");
        // The handler is bound to the state present at this render; a new state instance gets a
        // new callback on the next render.
        builder.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, State.Toggle));
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<LucideIcon>(7);
            content.AddComponentParameter(8, "Name", "panel-right");
            content.AddComponentParameter(9, "Size", 16);
            content.CloseComponent();
            content.AddContent(10, "Details");
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Resubscribes only when the cascaded instance changes, avoiding duplicate handlers across
    /// parent renders.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (ReferenceEquals(_subscribed, State)) return;
        if (_subscribed != null) _subscribed.Changed -= OnChanged;
        _subscribed = State;
        if (_subscribed != null) _subscribed.Changed += OnChanged;
    }

    /// <summary>
    /// Re-renders through InvokeAsync because the state may raise Changed from any context.
    /// </summary>
    private void OnChanged() => _ = InvokeAsync(StateHasChanged);

    /// <summary>
    /// Unhooks so the longer-lived state does not keep this toggle alive.
    /// </summary>
    public void Dispose()
    {
        if (_subscribed != null) _subscribed.Changed -= OnChanged;
    }
}
