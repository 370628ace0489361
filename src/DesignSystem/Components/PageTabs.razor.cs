using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// A token-themed tab group for page-level views: tabs split the page into peer views, and the
/// <see cref="PageTab"/> children each declare one tab.
///
/// Built on Blazor Blueprint's <c>BbTabs</c>, which supplies the behavior this component needs to
/// be reusable: a controlled <c>Value</c>/<c>ValueChanged</c> selection (so a page can sync the
/// active tab to a URL), the <c>tablist</c>/<c>tab</c>/<c>tabpanel</c> ARIA wiring, and keyboard
/// navigation. The tab strip uses the shared `bridavan-tablist` styling in responsive mode.
///
/// Contract a page relies on:
/// - Each tab shows its title, followed by a warning mark when the tab needs attention, or else
///   its count when it has one.
/// - The tab list is rendered only once at least one tab has registered; the tab content is placed
///   in a body container directly under the list.
/// - The selected tab is a controlled <c>Value</c> (a stable <see cref="PageTab.Id"/> string). A page
///   that wants deep links supplies <c>Value</c>/<c>ValueChanged</c> and owns the key/id mapping;
///   omit them for plain local selection that defaults to the first tab.
/// </summary>
public class PageTabs : ComponentBase, IDisposable
{
    /// <summary>
    /// Kept in registration order, which is document order, so the trigger strip lists tabs in the
    /// same order the page declares them.
    /// </summary>
    private readonly List<PageTab> _tabs = [];
    /// <summary>
    /// Remembers a locally picked tab so an unbound group keeps its selection across re-renders; a
    /// bound Value always wins over it.
    /// </summary>
    private string? _selected;
    private bool _disposed;

    /// <summary>The <see cref="PageTab"/> children, in document order.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// The selected tab's <see cref="PageTab.Id"/>. Two-way bindable (<c>Value</c> +
    /// <c>ValueChanged</c>) so a page can sync the selection to a URL fragment. When unset, the
    /// component selects the first tab on its own.
    /// </summary>
    [Parameter] public string? Value { get; set; }

    /// <summary>Fires when the user picks a tab. Pair with <see cref="Value" /> for a controlled/bound selection.</summary>
    [Parameter] public EventCallback<string> ValueChanged { get; set; }

    /// <summary>
    /// The id of the active tab: the bound <see cref="Value" /> when set, otherwise the last tab
    /// chosen locally, otherwise the first registered tab.
    /// </summary>
    private string? Active => Value ?? _selected ?? _tabs.FirstOrDefault()?.Id;

    /// <summary>Registers a tab in document order; called by <see cref="PageTab" /> on initialize.</summary>
    internal void Register(PageTab tab)
    {
        _tabs.Add(tab);
        // Re-render so the new tab's trigger appears in the tab list.
        StateHasChanged();
    }

    /// <summary>Unregisters a tab when its <see cref="PageTab" /> is disposed.</summary>
    internal void Unregister(PageTab tab)
    {
        // A tab that was never registered is ignored, and once this group is disposed a removal
        // must not call StateHasChanged on a torn-down component.
        if (!_tabs.Remove(tab) || _disposed)
        {
            return;
        }
        StateHasChanged();
    }

    /// <summary>
    /// The local choice is stored before ValueChanged fires, so an unbound group (ValueChanged has
    /// no delegate) still switches tabs.
    /// </summary>
    private async Task SelectAsync(string tab)
    {
        _selected = tab;
        await ValueChanged.InvokeAsync(tab);
    }

    /// <summary>Marks the component disposed so an unregister during tear-down does not re-render.</summary>
    public void Dispose() => _disposed = true;

    /// <summary>
    /// Cascades this instance (fixed) to the <see cref="PageTab"/> children and renders the tab strip
    /// above the body that holds them.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // IsFixed is set because the cascaded instance never changes, so children do not subscribe
        // to updates from it.
        builder.OpenComponent<CascadingValue<PageTabs>>(0);
        builder.AddComponentParameter(1, "Value", this);
        builder.AddComponentParameter(2, "IsFixed", true);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(tabs =>
        {
            tabs.OpenComponent<BbTabs>(4);
            // Active can be null before any tab registers; BbTabs then has no selection until the
            // first Register re-renders.
            tabs.AddComponentParameter(5, "Value", Active);
            tabs.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, SelectAsync));
            tabs.AddComponentParameter(7, "Class", "bridavan-page-tabs");
            tabs.AddComponentParameter(8, "ChildContent", (RenderFragment)(content =>
            {
                // With no registered tabs yet, an empty list is not drawn; the body still renders
                // so the PageTab children can mount and register.
                if (_tabs.Count > 0)
                {
                    content.OpenComponent<BbTabsList>(9);
                    content.AddComponentParameter(10, "Class", "bridavan-tablist");
                    content.AddComponentParameter(11, "Responsive", true);
                    content.AddComponentParameter(12, "ChildContent", (RenderFragment)(list =>
                    {
                        foreach (var tab in _tabs)
                        {
                            // Every trigger shares sequence 13 inside the loop; the diff matches
                            // triggers by position, so a tab removed mid-list shifts the later
                            // ones.
                            list.OpenComponent<BbTabsTrigger>(13);
                            list.AddComponentParameter(14, "Value", tab.Id);
                            list.AddComponentParameter(15, "ChildContent", (RenderFragment)(trigger => BuildTrigger(trigger, tab)));
                            list.CloseComponent();
                        }
                    }));
                    content.CloseComponent();
                }

                content.OpenElement(23, "div");
                content.AddAttribute(24, "class", "bridavan-page-tabs__body");
                // ChildContent is rendered after the list but is what creates the PageTab
                // children, so the first pass has no triggers until they register.
                content.AddContent(25, ChildContent);
                content.CloseElement();
            }));
            tabs.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>A trigger's label: the title, then a warning mark, or else the tab's count when it has one.</summary>
    private static void BuildTrigger(RenderTreeBuilder builder, PageTab tab)
    {
        // Warning takes precedence over Count: a tab flagged for attention hides its count, and a
        // null count shows nothing.
        builder.AddContent(16, tab.Title);
        if (tab.Warning)
        {
            builder.OpenElement(17, "span");
            // The mark has no text, so its aria-label is the only way assistive technology learns
            // the tab needs attention.
            builder.AddAttribute(18, "class", "bridavan-tablist__mark " + StatusTones.DotClass(StatusTone.Warning));
            builder.AddAttribute(19, "aria-label", "Needs attention");
            builder.CloseElement();
        }
        else if (tab.Count is int count)
        {
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "bridavan-tablist__count");
            builder.AddContent(22, count);
            builder.CloseElement();
        }
    }
}
