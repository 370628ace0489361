using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Shared;
using BridaVan.Shared.Secrets;
using BridaVan.TestCenter.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Sections;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.CompilerServices;

namespace BridaVan.TestCenter.Components.Utils;

/// <summary>
/// The Extending section's navigation: the section nav placed into the shell's sidebar pane under an
/// "Extending" header row, and the same groups as a sidebar-variant nav in the page itself.
///
/// The page passes the active section; its URL marks the current row. The groups shown depend on
/// whether the dreaming activity signal has an action, and are rebuilt when it changes.
/// </summary>
public class UtilsTabs : ComponentBase, IDisposable
{
    [Inject] private IServiceProvider Sp { get; set; } = null!;

    /// <summary>
    /// Compared by URL through ExtendingSections.Url, so only a section name it knows marks a row
    /// as current.
    /// </summary>
    [Parameter] public string Active { get; set; } = "tools";

    private DreamingActivitySignal? _dreamingActivity;
    // Cleared when the activity signal changes, so the pane is rebuilt.
    private RenderFragment? _pane;

    /// <summary>
    /// Recomputed on every read, so each render of either nav reflects the signal's current
    /// HasAction value.
    /// </summary>
    private IReadOnlyList<SectionGroup> Groups => ExtendingSections.Groups(_dreamingActivity?.HasAction == true);

    // RenderFragment captures `this`; overwriting it is the refresh.
    private RenderFragment Pane => _pane ??= builder =>
    {
        builder.OpenElement(0, "aside");
        builder.AddAttribute(1, "class", "flex flex-col min-h-0 h-full min-w-0");
        builder.AddMarkupContent(2, "<div class=\"bridavan-chrome-row\"><span class=\"text-xs font-medium\">Extending</span></div>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "flex-1 overflow-y-auto");
        builder.OpenComponent<SectionNav>(5);
        builder.AddComponentParameter(6, "Groups", Groups);
        builder.AddComponentParameter(7, "AriaLabel", "Extending");
        builder.AddComponentParameter(8, "CurrentUrl", ExtendingSections.Url(Active));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SectionContent>(0);
        builder.AddComponentParameter(1, "SectionName", "shell-sidebar-pane");
        builder.AddComponentParameter(2, "ChildContent", Pane);
        builder.CloseComponent();
        builder.OpenComponent<SectionNav>(3);
        builder.AddComponentParameter(4, "Groups", Groups);
        builder.AddComponentParameter(5, "Variant", SectionNavVariant.Sidebar);
        builder.AddComponentParameter(6, "AriaLabel", "Extending");
        builder.AddComponentParameter(7, "CurrentUrl", ExtendingSections.Url(Active));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // Resolved as optional; without the signal, no handler is attached and the groups are
        // built as if there were no action.
        _dreamingActivity = Sp.GetService<DreamingActivitySignal>();
        if (_dreamingActivity != null) _dreamingActivity.Changed += OnActivityChanged;
    }

    /// <summary>
    /// The event may fire off the renderer's thread, so the reset and re-render are marshalled
    /// through InvokeAsync.
    /// </summary>
    private void OnActivityChanged() => InvokeAsync(() => { _pane = null; StateHasChanged(); });

    public void Dispose()
    {
        // Detached on dispose so the signal holds no reference to a component that is gone.
        if (_dreamingActivity != null) _dreamingActivity.Changed -= OnActivityChanged;
    }
}
