using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using BlazorBlueprint.Primitives;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// A primary action attached to a chevron menu: one labeled button flush
/// against a square chevron toggle, as a single segmented control
/// (<c>display: inline-flex</c> + sharp edges so the boxes read as one).
/// The Studio shell's <c>Invoke</c> and the
/// playground mockup's <c>Execute</c>/<c>Validate</c> all share this shape.
/// Clicking the chevron opens the consumer's menu content (bb-dropdown-menu).
/// </summary>
public class SplitButton : ComponentBase
{
    /// <summary>Primary action label.</summary>
    [Parameter, EditorRequired] public string PrimaryLabel { get; set; } = "";

    /// <summary>Lucide icon name shown before the primary label
    /// (e.g. "wand-2"); consumers own variety and icon choice.</summary>
    [Parameter] public string PrimaryIcon { get; set; } = "plug";

    /// <summary>Shows an in-button spinner in place of the icon,
    /// for async primary actions.</summary>
    [Parameter] public bool PrimarySpinning { get; set; }

    /// <summary>Disables the primary action (a disabled split still shows the
    /// chevron as an escape hatch — disable just this when the action can't run).</summary>
    [Parameter] public bool PrimaryDisabled { get; set; }

    /// <summary>Native tooltip for the primary action.</summary>
    [Parameter] public string? PrimaryTitle { get; set; }

    /// <summary>Accessible name for the menu toggle and the button group.</summary>
    [Parameter, EditorRequired] public string MenuAriaLabel { get; set; } = "More actions";

    /// <summary>Optional accessible name for the primary action button when its
    /// visible content is icon-only.</summary>
    [Parameter] public string? PrimaryAriaLabel { get; set; }

    /// <summary>Invoked by a primary click.</summary>
    [Parameter] public EventCallback OnPrimary { get; set; }

    /// <summary>Menu items. Consumers typically render compact
    /// <c>bb-dropdown-menu-item</c>s with mono 10–11px text.</summary>
    [Parameter] public RenderFragment? MenuContent { get; set; }

    /// <summary>Opt into the wider variant (<c>is-wide</c>) for menus with long
    /// token/path labels; default keeps the compact one.</summary>
    [Parameter] public bool Wide { get; set; }

    /// <summary>
    /// Plain string choice instead of interpolation keeps the class attribute free of trailing
    /// spaces.
    /// </summary>
    private string CssClass => Wide ? "bridavan-split-button is-wide" : "bridavan-split-button";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", CssClass);
        builder.AddAttribute(2, "role", "group");
        // The group shares the toggle's accessible name, so MenuAriaLabel names both the group and
        // the chevron.
        builder.AddAttribute(3, "aria-label", MenuAriaLabel);

        builder.OpenComponent<BbButton>(4);
        // Primary and toggle share Variant and Size so the two buttons read as one segmented
        // control; change them together.
        builder.AddComponentParameter(5, "Variant", ButtonVariant.Default);
        builder.AddComponentParameter(6, "Size", ButtonSize.Small);
        builder.AddComponentParameter(7, "Class", "bridavan-split-button__primary");
        // Only the primary action is disabled; the chevron toggle has no Disabled parameter and
        // stays usable.
        builder.AddComponentParameter(8, "Disabled", PrimaryDisabled);
        builder.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnPrimary));
        builder.AddComponentParameter(10, "AriaLabel", PrimaryAriaLabel);
        // Lower-case "title" is passed as a component parameter, not an HTML attribute, so
        // BbButton must accept it under that name.
        builder.AddComponentParameter(11, "title", PrimaryTitle);
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(content =>
        {
            // The spinner replaces the icon in the same slot with the same margin, so the label
            // does not shift while the action runs.
            if (PrimarySpinning)
            {
                content.OpenComponent<BbSpinner>(13);
                content.AddComponentParameter(14, "Size", SpinnerSize.Small);
                content.AddComponentParameter(15, "Class", "mr-1.5 shrink-0");
                content.CloseComponent();
            }
            else
            {
                content.OpenComponent<LucideIcon>(16);
                content.AddComponentParameter(17, "Name", PrimaryIcon);
                content.AddComponentParameter(18, "Size", 13);
                content.AddComponentParameter(19, "Class", "mr-1.5 shrink-0");
                content.CloseComponent();
            }

            content.OpenElement(20, "span");
            content.AddAttribute(21, "class", "truncate");
            content.AddContent(22, PrimaryLabel);
            content.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<BbDropdownMenu>(23);
        builder.AddAttribute(24, "ChildContent", (RenderFragment)(menu =>
        {
            menu.OpenComponent<BbDropdownMenuTrigger>(25);
            menu.AddAttribute(26, "ChildContent", (RenderFragment)(trigger =>
            {
                trigger.OpenComponent<BbButton>(27);
                trigger.AddComponentParameter(28, "Variant", ButtonVariant.Default);
                trigger.AddComponentParameter(29, "Size", ButtonSize.Small);
                trigger.AddComponentParameter(30, "Class", "bridavan-split-button__toggle");
                trigger.AddComponentParameter(31, "AriaLabel", MenuAriaLabel);
                trigger.AddAttribute(32, "ChildContent", (RenderFragment)(toggle =>
                {
                    toggle.OpenComponent<LucideIcon>(33);
                    toggle.AddComponentParameter(34, "Name", "chevron-down");
                    toggle.AddComponentParameter(35, "Size", 13);
                    toggle.CloseComponent();
                }));
                trigger.CloseComponent();
            }));
            menu.CloseComponent();

            menu.OpenComponent<BbDropdownMenuContent>(36);
            // Bottom/End aligns the menu's right edge under the chevron, which sits at the group's
            // right end; the 6 px offset leaves a small gap.
            menu.AddComponentParameter(37, "Side", PopoverSide.Bottom);
            menu.AddComponentParameter(38, "Align", PopoverAlign.End);
            menu.AddComponentParameter(39, "Offset", 6);
            // The fixed w-56 width on the menu panel is separate from Wide, which only changes the
            // class on the button group.
            menu.AddComponentParameter(40, "Class", "w-56");
            menu.AddAttribute(41, "ChildContent", (RenderFragment)(items =>
            {
                items.AddContent(42, MenuContent);
            }));
            menu.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }
}
