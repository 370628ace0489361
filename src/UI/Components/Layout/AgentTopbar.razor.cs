using BridaVan.TestCenter.Components;
using BridaVan.UI.Services;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.UI.Components.Layout;

/// <summary>
/// Top bar of the desktop shell. It reads rail and panel state from the cascaded ShellSidebarState
/// and re-renders when that state raises Changed.
/// </summary>
public class AgentTopbar : ComponentBase, IDisposable
{
    private const string CssScope = "b-teb1260ft1";

    [Inject] private IServiceProvider Sp { get; set; } = null!;

    /// <summary>Replaces the project picker and git chip in the bar's start area.</summary>
    [Parameter] public RenderFragment? Start { get; set; }

    /// <summary>Bar-right content; replaces the sign-in button.</summary>
    [Parameter] public RenderFragment? End { get; set; }

    /// <summary>Hides the git chip and the search.</summary>
    [Parameter] public bool Minimal { get; set; }

    private bool _hasWindowControls;

    /// <summary>
    /// The shell instance whose Changed event this component is attached to. Kept apart from Shell
    /// so a swapped cascade can detach from the old one, and so Dispose detaches from the same
    /// instance.
    /// </summary>
    private ShellSidebarState? _subscribedShell;

    [CascadingParameter]
    private ShellSidebarState? Shell { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With no cascaded shell, both toggles render collapsed or closed, and their clicks do
        // nothing.
        var railShown = Shell?.RailShown ?? false;
        var railLabel = railShown ? "Collapse the rail" : "Expand the rail";
        var paneOpen = Shell?.NarrowPaneOpen ?? false;
        var paneLabel = paneOpen ? "Close the panel" : "Open the panel";

        builder.OpenElement(0, "header");
        // "has-controls" is added only when an IWindowChrome service is registered. Otherwise the
        // class ends in a trailing space.
        builder.AddAttribute(1, "class", "bridavan-desktop-topbar " + (_hasWindowControls ? "has-controls" : ""));
        // The scope attribute is added by hand to every element, so the scoped stylesheet's
        // selectors match this markup.
        builder.AddAttribute(2, CssScope);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "bridavan-desktop-topbar__start");
        builder.AddAttribute(5, CssScope);

        builder.OpenComponent<BbButton>(6);
        builder.AddComponentParameter(7, "Variant", ButtonVariant.Ghost);
        builder.AddComponentParameter(8, "Size", ButtonSize.Icon);
        builder.AddComponentParameter(9, "Class", "bridavan-rail-toggle h-8 w-8 shrink-0");
        builder.AddComponentParameter(10, "AriaLabel", railLabel);
        builder.AddComponentParameter(11, "aria-expanded", railShown ? "true" : "false");
        builder.AddComponentParameter(12, "title", railLabel);
        builder.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleRail));
        builder.AddComponentParameter(14, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<LucideIcon>(15);
            content.AddComponentParameter(16, "Name", Shell?.RailToggleIcon ?? "panel-left-open");
            content.AddComponentParameter(17, "Size", 16);
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(18, "\n        ");

        builder.OpenComponent<BbButton>(19);
        builder.AddComponentParameter(20, "Variant", ButtonVariant.Ghost);
        builder.AddComponentParameter(21, "Size", ButtonSize.Icon);
        builder.AddComponentParameter(22, "Class", "bridavan-narrow-pane-toggle h-8 w-8");
        builder.AddComponentParameter(23, "AriaLabel", paneLabel);
        builder.AddComponentParameter(24, "aria-expanded", paneOpen ? "true" : "false");
        builder.AddComponentParameter(25, "title", paneLabel);
        builder.AddComponentParameter(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePane));
        builder.AddComponentParameter(27, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<LucideIcon>(28);
            content.AddComponentParameter(29, "Name", paneOpen ? "panel-left-close" : "list-tree");
            content.AddComponentParameter(30, "Size", 16);
            content.CloseComponent();
        }));
        builder.CloseComponent();

        // Start replaces both the project picker and the git chip, whatever Minimal says.
        if (Start is not null)
        {
            builder.AddContent(31, Start);
        }
        else
        {
            builder.OpenComponent<ProjectPickerChip>(32);
            builder.CloseComponent();
            if (!Minimal)
            {
                builder.OpenComponent<GitChip>(33);
                builder.CloseComponent();
            }
        }
        builder.CloseElement();

        // Minimal drops the search even when Start or End are supplied.
        if (!Minimal)
        {
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "bridavan-desktop-topbar__center");
            builder.AddAttribute(36, CssScope);
            builder.OpenComponent<AppSearch>(37);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "bridavan-desktop-topbar__end");
        builder.AddAttribute(40, CssScope);
        // End replaces the whole EntitlementView. The sign-in button appears only through its
        // NotEntitled fragment.
        if (End is not null)
        {
            builder.AddContent(41, End);
        }
        else
        {
            builder.OpenComponent<EntitlementView>(42);
            builder.AddComponentParameter(43, "NotEntitled", (RenderFragment)(notEntitled =>
            {
                notEntitled.OpenComponent<BbButton>(44);
                notEntitled.AddComponentParameter(45, "Variant", ButtonVariant.Ghost);
                notEntitled.AddComponentParameter(46, "Size", ButtonSize.Default);
                notEntitled.AddComponentParameter(47, "Href", "/Login");
                notEntitled.AddComponentParameter(48, "ChildContent", (RenderFragment)(label =>
                {
                    label.AddContent(49, "Sign In");
                }));
                notEntitled.CloseComponent();
            }));
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    private void ToggleRail()
    {
        Shell?.ToggleRail();
    }

    private void TogglePane()
    {
        Shell?.TogglePaneForWidth();
    }

    protected override void OnInitialized()
    {
        // GetService returns null for an unregistered service, so a host without window chrome
        // just renders without "has-controls". This is checked once, not on each render.
        _hasWindowControls = Sp.GetService<IWindowChrome>() is not null;
    }

    protected override void OnParametersSet()
    {
        // This runs on every parent render. Skipping the same instance keeps the handler from
        // being attached twice, which would re-render twice per change.
        if (ReferenceEquals(_subscribedShell, Shell))
        {
            return;
        }
        // Detach from the previous shell before attaching to the new one, so the old shell no
        // longer re-renders this component.
        if (_subscribedShell is not null)
        {
            _subscribedShell.Changed -= OnShellChanged;
        }
        _subscribedShell = Shell;
        if (_subscribedShell is not null)
        {
            _subscribedShell.Changed += OnShellChanged;
        }
    }

    public void Dispose()
    {
        if (_subscribedShell is not null)
        {
            _subscribedShell.Changed -= OnShellChanged;
        }
    }

    private void OnShellChanged()
    {
        // InvokeAsync runs the re-render on the renderer's dispatcher, whichever thread raises
        // Changed.
        InvokeAsync(StateHasChanged);
    }
}
