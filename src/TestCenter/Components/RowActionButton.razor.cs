using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using BlazorBlueprint.Components;
using BlazorBlueprint.Primitives;
using BlazorBlueprint.Icons.Lucide.Components;

namespace BridaVan.TestCenter.Components;

/// <summary>
/// Primary action button + chevron dropdown sharing the same pill. The dropdown content
/// is injected via <see cref="MenuContent"/>.
/// </summary>
public class RowActionButton : ComponentBase
{
    [Parameter] public bool PrimarySpinning { get; set; }
    [Parameter] public bool PrimaryDisabled { get; set; }
    [Parameter] public string? PrimaryTitle { get; set; }
    [Parameter] public string? PrimaryAriaLabel { get; set; }
    [Parameter][EditorRequired] public string PrimaryLabel { get; set; } = "";
    [Parameter] public string PrimaryIcon { get; set; } = "plug";
    [Parameter] public EventCallback OnPrimary { get; set; }

    // Dropdown content slot, rendered inside the dropdown menu content.
    [Parameter] public RenderFragment? MenuContent { get; set; }

    // Chevron sits right after the primary inside the shared `.bridavan-row-actions` shape.
    [Parameter][EditorRequired] public string MenuAriaLabel { get; set; } = "More actions";
    [Parameter] public string? Class { get; set; }

    /// <summary>
    /// The sequence numbers are hand-assigned and unique across this method and the fragments it
    /// calls, so that Blazor's diffing can match frames between renders. If you add a frame, give
    /// it a new number and never reuse an existing one.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // When Class is null, concatenation adds nothing after the trailing space, so the two base
        // classes are always present.
        builder.AddAttribute(1, "class", "bridavan-split-button bridavan-row-actions " + Class);
        builder.AddAttribute(2, "role", "group");
        // The group is labelled with MenuAriaLabel, the same text the chevron button uses.
        builder.AddAttribute(3, "aria-label", MenuAriaLabel);

        builder.OpenComponent<BbButton>(4);
        builder.AddComponentParameter(5, "Variant", ButtonVariant.Default);
        builder.AddComponentParameter(6, "Size", ButtonSize.Small);
        builder.AddComponentParameter(7, "Class", "bridavan-split-button__primary");
        builder.AddComponentParameter(8, "Disabled", PrimaryDisabled);
        // Wrapping OnPrimary with this component as receiver makes the parent's handler run and
        // then re-renders this component. When OnPrimary is unset, a click does nothing.
        builder.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnPrimary));
        builder.AddComponentParameter(10, "AriaLabel", PrimaryAriaLabel);
        builder.AddComponentParameter(11, "title", PrimaryTitle);
        builder.AddAttribute(12, "ChildContent", (RenderFragment)RenderPrimaryContent);
        builder.CloseComponent();

        // This whitespace keeps the spacing that markup-authored siblings would have between the
        // two inline buttons.
        builder.AddMarkupContent(21, "\n    ");

        builder.OpenComponent<BbDropdownMenu>(22);
        builder.AddAttribute(23, "ChildContent", (RenderFragment)RenderMenu);
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void RenderPrimaryContent(RenderTreeBuilder content)
    {
        content.OpenComponent<LucideIcon>(13);
        content.AddComponentParameter(14, "Name", PrimaryIcon);
        content.AddComponentParameter(15, "Size", 13);
        // Only the animation class changes, so the icon keeps its size and spacing while spinning.
        content.AddComponentParameter(16, "Class", PrimarySpinning ? "mr-1.5 shrink-0 animate-spin" : "mr-1.5 shrink-0");
        content.CloseComponent();
        content.AddMarkupContent(17, "\n        ");
        content.OpenElement(18, "span");
        content.AddAttribute(19, "class", "truncate");
        // The label is truncated inside its span, so a long PrimaryLabel cannot push the chevron
        // out of the pill.
        content.AddContent(20, PrimaryLabel);
        content.CloseElement();
    }

    private void RenderMenu(RenderTreeBuilder menu)
    {
        menu.OpenComponent<BbDropdownMenuTrigger>(24);
        menu.AddAttribute(25, "ChildContent", (RenderFragment)RenderToggle);
        menu.CloseComponent();

        menu.AddMarkupContent(35, "\n        ");

        menu.OpenComponent<BbDropdownMenuContent>(36);
        menu.AddComponentParameter(37, "Side", PopoverSide.Bottom);
        // End alignment lines the menu up with the chevron side of the pill.
        menu.AddComponentParameter(38, "Align", PopoverAlign.End);
        menu.AddComponentParameter(39, "Offset", 6);
        menu.AddComponentParameter(40, "Class", "w-56");
        // MenuContent is passed straight through. When it is null, the menu still opens but stays
        // empty.
        menu.AddAttribute(41, "ChildContent", (RenderFragment)(items => items.AddContent(42, MenuContent)));
        menu.CloseComponent();
    }

    private void RenderToggle(RenderTreeBuilder trigger)
    {
        trigger.OpenComponent<BbButton>(26);
        trigger.AddComponentParameter(27, "Variant", ButtonVariant.Default);
        trigger.AddComponentParameter(28, "Size", ButtonSize.Small);
        trigger.AddComponentParameter(29, "Class", "bridavan-split-button__toggle");
        trigger.AddComponentParameter(30, "AriaLabel", MenuAriaLabel);
        trigger.AddAttribute(31, "ChildContent", (RenderFragment)(icon =>
        {
            icon.OpenComponent<LucideIcon>(32);
            icon.AddComponentParameter(33, "Name", "chevron-down");
            icon.AddComponentParameter(34, "Size", 13);
            icon.CloseComponent();
        }));
        trigger.CloseComponent();
    }
}
