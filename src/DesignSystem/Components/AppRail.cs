using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using BlazorBlueprint.Primitives;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// The app's main window rail — the collapsed-by-default navigation column for an
/// ASC-style desktop shell.
/// </summary>
/// <example>
/// <code>
/// &lt;AppRail Expanded="_showIcons" Footer="@Footer" Items="@NavItems" /&gt;
/// </code>
/// </example>
public class AppRail : ComponentBase
{
    /// <summary>Destinations in display order. An item that starts a group is preceded by a divider.</summary>
    [Parameter][EditorRequired] public IReadOnlyList<RailItem> Items { get; set; } = Array.Empty<RailItem>();

    /// <summary>Whether item labels are shown beside the icons.</summary>
    [Parameter] public bool Expanded { get; set; }

    /// <summary>Pinned to the bottom edge — theme toggle, sign-in.</summary>
    [Parameter] public RenderFragment? Footer { get; set; }

    /// <summary>Accessible name for the <c>nav</c> landmark.</summary>
    [Parameter] public string AriaLabel { get; set; } = "Primary";

    private RenderFragment RenderItem(RailItem item) => __builder =>
    {
        // Collapsed, the label must still reach hover and keyboard users; expanded, the label
        // is visible and a tooltip would only duplicate it.
        if (Expanded)
        {
            // Expanded items skip the tooltip wrapper, so toggling Expanded swaps the whole
            // subtree for each item.
            __builder.AddContent(10, RenderLink(item));
            return;
        }

        __builder.OpenComponent<BbTooltip>(11);
        __builder.AddAttribute(12, "ChildContent", (RenderFragment)(__b =>
        {
            __b.OpenComponent<BbTooltipTrigger>(13);
            __b.AddComponentParameter(14, "AsChild", false);
            // The trigger itself is not focusable; the NavLink inside is the single tab stop, so
            // keyboard users do not land twice on each item.
            __b.AddComponentParameter(15, "Focusable", false);
            __b.AddComponentParameter(16, "Class", "block");
            __b.AddAttribute(17, "ChildContent", (RenderFragment)(__c => __c.AddContent(18, RenderLink(item))));
            __b.CloseComponent();
            __b.AddMarkupContent(19, "\n            ");
            __b.OpenComponent<BbTooltipContent>(20);
            // Tooltip opens to the right of the rail, beside the collapsed icon column.
            __b.AddComponentParameter(21, "Side", PopoverSide.Right);
            __b.AddAttribute(22, "ChildContent", (RenderFragment)(__c =>
            {
                __c.OpenElement(23, "p");
                __c.AddContent(24, item.Label);
                __c.CloseElement();
            }));
            __b.CloseComponent();
        }));
        __builder.CloseComponent();
    };

    private static RenderFragment RenderLink(RailItem item) => __builder =>
    {
        __builder.OpenComponent<NavLink>(25);
        __builder.AddComponentParameter(26, "class", "bridavan-rail__item");
        // A null Tour leaves the data-tour attribute out.
        __builder.AddComponentParameter(27, "data-tour", item.Tour);
        __builder.AddComponentParameter(28, "href", item.Url);
        // The root URL must match exactly, otherwise every route would start with "/" and keep
        // Home marked active.
        __builder.AddComponentParameter(29, "Match", item.Url == "/" ? NavLinkMatch.All : NavLinkMatch.Prefix);
        __builder.AddAttribute(30, "ChildContent", (RenderFragment)(__b =>
        {
            __b.OpenComponent<LucideIcon>(31);
            __b.AddComponentParameter(32, "Name", item.Icon);
            __b.AddComponentParameter(33, "Size", 18);
            __b.CloseComponent();
            __b.AddMarkupContent(34, "\n            ");
            __b.OpenElement(35, "span");
            __b.AddAttribute(36, "class", "bridavan-rail__label");
            __b.AddContent(37, item.Label);
            __b.CloseElement();
        }));
        __builder.CloseComponent();
    };

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "nav");
        __builder.AddAttribute(1, "class", $"bridavan-rail {(Expanded ? "is-expanded" : "")}");
        __builder.AddAttribute(2, "aria-label", AriaLabel);

        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "bridavan-rail__nav");
        foreach (var item in Items)
        {
            // The divider goes before the grouped item, so marking the first item StartsGroup
            // yields a leading divider.
            if (item.StartsGroup)
            {
                // All rows share sequence numbers 5 and 6 inside the loop; the list is not keyed,
                // so reordering Items re-renders rows by position.
                __builder.AddMarkupContent(5, "<div class=\"bridavan-rail__divider\" role=\"separator\" aria-orientation=\"horizontal\"></div>");
            }
            __builder.AddContent(6, RenderItem(item));
        }
        __builder.CloseElement();

        // The footer wrapper appears only when a fragment is given, so there is no empty pinned
        // area.
        if (Footer is not null)
        {
            __builder.OpenElement(7, "div");
            __builder.AddAttribute(8, "class", "bridavan-rail__footer");
            __builder.AddContent(9, Footer);
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }
}
