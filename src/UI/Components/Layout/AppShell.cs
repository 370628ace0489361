using BridaVan.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Sections;

namespace BridaVan.UI.Components.Layout;

/// <summary>
/// The desktop window's frame around every app page: the rail (with the profile menu at its foot)
/// and the top bar around the page content, the portal host and the toast provider. It owns the
/// <see cref="ShellSidebarState"/> and cascades it to the rail, the top bar and the settings.
/// </summary>
public class AppShell : ComponentBase, IDisposable
{
    private readonly ShellSidebarState _shell = new();

    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void OnInitialized() => _shell.Changed += OnShellChanged;

    // The rail and panel classes on the frame follow the state.
    private void OnShellChanged() => _ = InvokeAsync(StateHasChanged);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CascadingValue<ShellSidebarState>>(0);
        builder.AddComponentParameter(1, "Value", _shell);
        builder.AddComponentParameter(2, "IsFixed", true);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(frame =>
        {
            frame.OpenElement(4, "div");
            frame.AddAttribute(5, "class", "bridavan-page-frame h-screen"
                + (_shell.RailExpanded ? " is-rail-expanded" : "")
                + (_shell.NarrowPaneOpen ? " is-pane-open" : "")
                + " is-pane-" + _shell.PaneSide.ToString().ToLowerInvariant());
            frame.OpenComponent<AgentSidebar>(6);
            frame.AddComponentParameter(7, "Footer", (RenderFragment)(footer =>
            {
                footer.OpenComponent<ProfileMenu>(8);
                footer.CloseComponent();
            }));
            frame.CloseComponent();
            // The side panel: a page fills it through a SectionContent named "shell-sidebar-pane"
            // (the test tree, the run list); the frame's is-pane-left/right class orders it.
            frame.OpenElement(9, "aside");
            frame.AddAttribute(10, "class", "bridavan-shell-pane");
            frame.OpenComponent<SectionOutlet>(11);
            frame.AddComponentParameter(12, "SectionName", "shell-sidebar-pane");
            frame.CloseComponent();
            frame.CloseElement();
            frame.OpenElement(13, "div");
            frame.AddAttribute(14, "class", "flex-1 min-w-0 flex flex-col");
            frame.OpenComponent<AgentTopbar>(15);
            frame.CloseComponent();
            frame.OpenElement(16, "main");
            frame.AddAttribute(17, "class", "flex-1 min-h-0 flex flex-col overflow-auto");
            frame.AddContent(18, ChildContent);
            frame.CloseElement();
            frame.CloseElement();
            frame.CloseElement();
        }));
        builder.CloseComponent();
        // Siblings of the frame, so overlays and toasts stay out of its scroll areas.
        builder.OpenComponent<BbPortalHost>(15);
        builder.CloseComponent();
        builder.OpenComponent<BbToastProvider>(16);
        builder.CloseComponent();
    }

    public void Dispose() => _shell.Changed -= OnShellChanged;
}
