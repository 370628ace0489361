using BridaVan.DesignSystem.Internal;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BlazorBlueprint.Components;

namespace BridaVan.DesignSystem.Components;

// One tab of its ancestor FullPageEditor. Registers itself with the editor while it
// lives and renders an always-mounted BbTabsContent panel (bridavan-editor__panel) holding
// ChildContent, keyed by Id.
public class EditorTab : ComponentBase, IDisposable
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbTabsContent>(0);
        builder.AddComponentParameter(1, "Value", Id);
        // ForceMount keeps every panel mounted, so inactive tabs keep their state and this tab
        // stays registered while hidden.
        builder.AddComponentParameter(2, "ForceMount", true);
        builder.AddComponentParameter(3, "Class", "bridavan-editor__panel");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(panel => panel.AddContent(5, ChildContent)));
        builder.CloseComponent();
    }

    [CascadingParameter] private FullPageEditor Editor { get; set; } = null!;

    [Parameter, EditorRequired] public string Id { get; set; } = "";
    [Parameter, EditorRequired] public string Title { get; set; } = "";
    [Parameter] public int? Count { get; set; }
    [Parameter] public bool Warning { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Registration happens once, on initialization, so a later change to Id or Title is not
    /// re-registered here.
    /// </summary>
    protected override void OnInitialized() => Editor.Register(this);
    /// <summary>
    /// Unregistering on dispose removes the tab when it leaves the render tree, so the editor's
    /// list matches the tabs present.
    /// </summary>
    public void Dispose() => Editor.Unregister(this);
}
