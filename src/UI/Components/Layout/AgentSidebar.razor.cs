using System.Collections.Generic;

using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.TestCenter.Services;
using BridaVan.UI.Services;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

using static Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers;

namespace BridaVan.UI.Components.Layout;

/// <summary>
/// Always-visible left rail: the project's top areas when a project is open,
/// otherwise a way to open one.
/// </summary>
public class AgentSidebar : ComponentBase, System.IDisposable
{
    /// <summary>
    /// Rail order follows array order; entries with no fifth value construct RailItem without it.
    /// </summary>
    private static readonly BridaVan.DesignSystem.RailItem[] ProjectAreas =
    [
        new("Dashboard", "bar-chart-3", "/dashboard", false),
        new("Tests", "folder-tree", "/tests", false, "tests"),
        new("Test Plans", "list-todo", "/plans"),
        new("Extending", "puzzle", "/utils"),
        new("Devices", "monitor", "/devices", true, "devices"),
        new("Runs", "circle-play", "/runs", false, "runs"),
    ];

    [Inject] private BridaVan.TestCenter.Services.ProjectManager Project { get; set; } = null!;

    [Parameter] public RenderFragment? Footer { get; set; }

    [CascadingParameter] private ShellSidebarState? Shell { get; set; }

    override protected void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<AppRail>(0);
        __builder.AddComponentParameter(1, "Items", TypeCheck<IReadOnlyList<BridaVan.DesignSystem.RailItem>>(Items));
        // With no cascading ShellSidebarState the rail renders collapsed.
        __builder.AddComponentParameter(2, "Expanded", TypeCheck<System.Boolean>(Shell?.RailShown ?? false));
        __builder.AddComponentParameter(3, "Footer", Footer);
        __builder.CloseComponent();
    }

    private static readonly BridaVan.DesignSystem.RailItem[] NoProject =
    [
        new("Open project", "folder-open", "/"),
    ];

    /// <summary>The curated top-level nav while a project is open, otherwise the way to open one.</summary>
    private IReadOnlyList<BridaVan.DesignSystem.RailItem> Items =>
        Project.Current == null ? NoProject : ProjectAreas;

    protected override void OnInitialized()
    {
        Project.Changed += OnChanged;
        // Shell is read here once; if the cascading value is swapped later, the new instance is
        // never subscribed.
        if (Shell != null) Shell.Changed += OnChanged;
    }

    /// <summary>
    /// Events can arrive off the renderer's thread, so the rerender is marshalled through
    /// InvokeAsync.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        // Unsubscribing matters because ProjectManager outlives this component and would otherwise
        // keep it alive through the handler.
        Project.Changed -= OnChanged;
        if (Shell != null) Shell.Changed -= OnChanged;
    }
}
