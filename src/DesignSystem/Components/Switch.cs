using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// A two-position switch for on/off settings, backed by BlazorBlueprint's <see cref="BbSwitch"/>.
/// Binds via <c>Checked</c> (two-way).
/// </summary>
public class Switch : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<BbSwitch>(0);
        __builder.AddComponentParameter(1, "Id", Id);
        __builder.AddComponentParameter(2, "AriaLabel", AriaLabel);
        __builder.AddComponentParameter(3, "Size", Size);
        __builder.AddComponentParameter(4, "Disabled", Disabled);
        __builder.AddComponentParameter(5, "Checked", Checked);
        // The parent's handler is passed straight through; Checked is not updated locally, so the
        // switch reflects a toggle only after the parent rebinds it.
        __builder.AddComponentParameter(6, "CheckedChanged", EventCallback.Factory.Create<bool>(this, CheckedChanged));
        // A non-destructive switch passes a null class rather than an empty string.
        __builder.AddComponentParameter(7, "Class", Destructive ? "bridavan-switch--destructive" : null);
        __builder.CloseComponent();
    }

    /// <summary>Whether the switch is on (two-way).</summary>
    [Parameter]
    public bool Checked { get; set; }

    /// <summary>Fired when the switch is toggled.</summary>
    [Parameter]
    public EventCallback<bool> CheckedChanged { get; set; }

    /// <summary>
    /// Adds the destructive style to the switch — for a switch that disables or removes a grant.
    /// </summary>
    [Parameter]
    public bool Destructive { get; set; }

    /// <summary>Whether the switch is disabled.</summary>
    [Parameter]
    public bool Disabled { get; set; }

    /// <summary>The element id (paired with a visible <c>&lt;CodeLabel For&gt;</c>).</summary>
    [Parameter]
    public string? Id { get; set; }

    /// <summary>The <c>aria-label</c> when there is no visible label element.</summary>
    [Parameter]
    public string? AriaLabel { get; set; }

    /// <summary>Track size.</summary>
    [Parameter]
    public SwitchSize Size { get; set; } = SwitchSize.Default;
}
