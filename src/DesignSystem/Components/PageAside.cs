using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// PageAside — the page's detail panel: a header with the title, a button that hides (collapses)
/// the panel and one that closes it, over the caller's content. The open and collapsed state
/// cascades from the enclosing PageColumn.
/// </summary>
public class PageAside : ComponentBase, IDisposable
{
    /// <summary>
    /// The state instance whose Changed event this panel listens to; kept so the handler can be
    /// detached from that same instance when the cascade changes or the component is disposed.
    /// </summary>
    private PageAsideState? _subscribed;

    /// <summary>The title shown in the panel header.</summary>
    [Parameter, EditorRequired] public string Title { get; set; } = "";

    /// <summary>The panel content — the caller's detail grid.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>Extra classes on the panel root.</summary>
    [Parameter] public string? Class { get; set; }

    /// <summary>Open state cascaded from the enclosing PageColumn.</summary>
    [CascadingParameter] public PageAsideState? State { get; set; }

    /// <summary>
    /// Without a cascaded state the panel is neither open nor collapsed and gets only the base
    /// class and any extra classes.
    /// </summary>
    private string AsideClass =>
        "bridavan-aside"
        + (State?.Open == true ? " is-open" : "")
        + (State?.Collapsed == true ? " is-collapsed" : "")
        + (string.IsNullOrEmpty(Class) ? "" : " " + Class);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "aside");
        builder.AddAttribute(1, "class", AsideClass);
        builder.AddAttribute(2, "aria-label", Title);
        // A collapsed panel is hidden from assistive technology; otherwise the attribute is left
        // out.
        builder.AddAttribute(3, "aria-hidden", State?.Collapsed == true ? "true" : null);

        builder.OpenElement(4, "header");
        builder.AddAttribute(5, "class", "bridavan-aside__header");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "bridavan-aside__title");
        builder.AddContent(8, Title);
        builder.CloseElement();

        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "type", "button");
        builder.AddAttribute(11, "class", "bridavan-aside__hide");
        builder.AddAttribute(12, "aria-label", "Hide details");
        builder.AddAttribute(13, "title", "Hide details");
        // Hide collapses the panel, while the close button next to it closes it; both only forward
        // to the shared state and do nothing without one.
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Collapse));
        builder.OpenComponent<LucideIcon>(15);
        builder.AddComponentParameter(16, "Name", "panel-right-close");
        builder.AddComponentParameter(17, "Size", 14);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "type", "button");
        builder.AddAttribute(20, "class", "bridavan-aside__close");
        builder.AddAttribute(21, "aria-label", "Close details");
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.OpenComponent<LucideIcon>(23);
        builder.AddComponentParameter(24, "Name", "x");
        builder.AddComponentParameter(25, "Size", 14);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "bridavan-aside__body");
        builder.AddContent(28, ChildContent);
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Parameters are set on every parent render; returning early on the same instance keeps
        // the handler from being attached twice.
        if (ReferenceEquals(_subscribed, State)) return;
        if (_subscribed != null) _subscribed.Changed -= OnChanged;
        _subscribed = State;
        if (_subscribed != null) _subscribed.Changed += OnChanged;
    }

    /// <summary>
    /// Changed may be raised outside the renderer's context, so the re-render is marshalled through
    /// InvokeAsync; the task is discarded on purpose.
    /// </summary>
    private void OnChanged() => _ = InvokeAsync(StateHasChanged);
    private void Close() => State?.Close();
    private void Collapse() => State?.Collapse();

    /// <summary>
    /// Detaching here matters because the state outlives this component and would otherwise keep it
    /// referenced and re-rendering.
    /// </summary>
    public void Dispose()
    {
        if (_subscribed != null) _subscribed.Changed -= OnChanged;
    }
}
