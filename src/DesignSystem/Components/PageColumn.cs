using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// PageColumn — the standard column: `.bridavan-page` plus the caller's classes. With
/// <see cref="Aside"/> the page is wrapped in `.bridavan-page-frame` beside a PageAside, and the
/// panel state is cascaded to the panel and to the header's toggle. With an
/// <see cref="AsideKey"/> the state is keyed in PageAsideMemory when that service is registered.
/// </summary>
public class PageColumn : ComponentBase
{
    /// <summary>
    /// The provider is injected instead of the memory service itself, so the page still works when
    /// PageAsideMemory is not registered.
    /// </summary>
    [Inject] private IServiceProvider Services { get; set; } = default!;

    /// <summary>The page content (PageHeader + panel for standard pages).</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>Extra classes appended to `.bridavan-page`.</summary>
    [Parameter] public string? Class { get; set; }

    /// <summary>The panel content. Provide this to wrap the page with a PageAside.</summary>
    [Parameter] public RenderFragment? Aside { get; set; }

    /// <summary>Panel title; defaults to "About this page".</summary>
    [Parameter] public string AsideTitle { get; set; } = "About this page";

    /// <summary>Key for the panel's remembered open state.</summary>
    [Parameter] public string? AsideKey { get; set; }

    /// <summary>
    /// Without a key the panel state is local to this column instance and lost when it is disposed.
    /// </summary>
    private PageAsideState _aside = new();

    protected override void OnInitialized()
    {
        // The key is read once at initialization; a later change to AsideKey does not rebind the
        // state. An empty key counts as no key.
        if (AsideKey is { Length: > 0 })
            _aside = new PageAsideState(Services.GetService(typeof(PageAsideMemory)) as PageAsideMemory, AsideKey);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Without aside content no state is cascaded, so a PageHeader inside gets no toggle.
        if (Aside == null)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", $"bridavan-page {Class}");
            builder.AddContent(2, ChildContent);
            builder.CloseElement();
            return;
        }

        builder.OpenComponent<CascadingValue<PageAsideState>>(3);
        builder.AddComponentParameter(4, "Value", _aside);
        // IsFixed is valid because _aside is created once in OnInitialized and never reassigned
        // afterward; descendants then do not track the value, which is why PageAside and
        // PageAsideToggle subscribe to Changed themselves.
        builder.AddComponentParameter(5, "IsFixed", true);
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(frame =>
        {
            frame.OpenElement(7, "div");
            frame.AddAttribute(8, "class", "bridavan-page-frame");
            frame.OpenElement(9, "div");
            frame.AddAttribute(10, "class", $"bridavan-page {Class}");
            frame.AddContent(11, ChildContent);
            frame.CloseElement();
            frame.OpenComponent<PageAside>(12);
            frame.AddComponentParameter(13, "Title", AsideTitle);
            frame.AddComponentParameter(14, "ChildContent", Aside);
            frame.CloseComponent();
            frame.CloseElement();
        }));
        builder.CloseComponent();
    }
}
