using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// One action of a <see cref="ContextMenu"/>: an icon, the verb, and its shortcut at the right.
/// A disabled item takes no click (its reason goes in a title); a destructive one reads in the
/// fail tone.
/// </summary>
public class ContextMenuItem : ComponentBase
{
    [Parameter] public string? Icon { get; set; }
    /// <summary>The key hint shown at the right, e.g. "⌘C".</summary>
    [Parameter] public string? Shortcut { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public bool Destructive { get; set; }
    [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "bridavan-context-menu__item" + (Destructive ? " is-destructive" : ""));
        builder.AddAttribute(3, "role", "menuitem");
        builder.AddAttribute(4, "disabled", Disabled);
        builder.AddAttribute(5, "aria-disabled", Disabled ? "true" : null);
        if (!Disabled)
        {
            builder.AddAttribute(6, "onclick", OnClick);
        }
        builder.AddMultipleAttributes(7, AdditionalAttributes);
        if (Icon is { Length: > 0 })
        {
            builder.OpenComponent<LucideIcon>(8);
            builder.AddComponentParameter(9, "Name", Icon);
            builder.AddComponentParameter(10, "Size", 14);
            builder.AddComponentParameter(11, "Class", "bridavan-context-menu__icon");
            builder.CloseComponent();
        }
        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "bridavan-context-menu__text");
        builder.AddContent(14, ChildContent);
        builder.CloseElement();
        if (Shortcut is { Length: > 0 })
        {
            builder.OpenElement(15, "kbd");
            builder.AddAttribute(16, "class", "bridavan-context-menu__shortcut");
            builder.AddContent(17, Shortcut);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
