using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// A tiny icon + label that signals a DATA STATUS (not an action and not body prose), standardizing
/// the "? Collecting" / "! No devices" / "# pending" markers as recurring icon + label pairs. It
/// composes <see cref="LucideIcon"/> at a fixed marker size so consumers do not re-derive the
/// icon/size/color triple or drift from the app's icon stack.
///
/// Deliberately minimal: it has no child content, color, or size override. Reach for it only where
/// an icon-plus-label status actually repeats; a one-off decorative icon does not earn a component.
///
/// Namespaced <c>BridaVan.DesignSystem.Components</c> and NOT a subfolder component because
/// it is a leaf primitive matching the family's status-marker role.
/// </summary>
public class StatusMarker : ComponentBase
{
    /// <summary>The visual tone, resolved to a Lucide icon and a themed color by <see cref="StatusTones" />.</summary>
    [Parameter, EditorRequired] public StatusTone Tone { get; set; }

    /// <summary>The short status text rendered after the icon (e.g. "Collecting", "Pending").</summary>
    [Parameter, EditorRequired] public string Label { get; set; } = "";

    /// <summary>
    /// Extra attributes spread onto the root <c>&lt;span&gt;</c>, so a host can add markup
    /// (e.g. a test hook) without wrapping the marker.
    /// </summary>
    [Parameter(CaptureUnmatchedValues = true)] public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "bridavan-status-marker");
        // Spread after the fixed class, so a host-supplied class attribute replaces
        // bridavan-status-marker rather than adding to it.
        builder.AddMultipleAttributes(2, AdditionalAttributes);

        builder.OpenComponent<LucideIcon>(3);
        // Tone drives both the icon and its color through StatusTones, so a new tone needs
        // mappings there for both.
        builder.AddComponentParameter(4, "Name", StatusTones.Icon(Tone));
        builder.AddComponentParameter(5, "Size", 14);
        // The icon is hidden from assistive technology; the label alone carries the status, so an
        // empty Label leaves the marker silent.
        builder.AddComponentParameter(6, "aria-hidden", "true");
        builder.AddComponentParameter(7, "Class", "bridavan-status-marker__icon " + StatusTones.TextClass(Tone));
        builder.CloseComponent();

        // Keeps a space-sized gap between icon and label, as the equivalent markup would produce.
        builder.AddMarkupContent(8, "\n    ");

        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "bridavan-status-marker__label");
        builder.AddContent(11, Label);
        builder.CloseElement();

        builder.CloseElement();
    }
}
