using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// PageTab — one tab panel of a PageTabs strip. It registers itself with the enclosing
/// PageTabs and keeps its content mounted while inactive (ForceMount on the content).
/// </summary>
public class PageTab : ComponentBase, IDisposable
{
    /// <summary>
    /// Set by the enclosing PageTabs; a tab used outside one fails at registration.
    /// </summary>
    [CascadingParameter] private PageTabs? Tabs { get; set; }

    /// <summary>Tab identity, the value of the tab panel.</summary>
    [Parameter, EditorRequired] public string Id { get; set; } = "";

    /// <summary>Tab title.</summary>
    [Parameter, EditorRequired] public string Title { get; set; } = "";

    /// <summary>Count for the tab; null for none.</summary>
    [Parameter] public int? Count { get; set; }

    /// <summary>Mark the count as a warning.</summary>
    [Parameter] public bool Warning { get; set; }

    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbTabsContent>(0);
        builder.AddComponentParameter(1, "Value", Id);
        // ForceMount keeps the panel's content and its component state alive while another tab is
        // active.
        builder.AddComponentParameter(2, "ForceMount", true);
        builder.AddComponentParameter(3, "Class", "bridavan-page-tabs__panel");
        builder.AddComponentParameter(4, "ChildContent", ChildContent);
        builder.CloseComponent();
    }

    /// <summary>
    /// Registration at initialization lets PageTabs know of this tab; the matching Unregister on
    /// disposal removes it when the tab leaves the render tree.
    /// </summary>
    protected override void OnInitialized() => Tabs!.Register(this);
    public void Dispose() => Tabs!.Unregister(this);
}
