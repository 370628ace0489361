using BridaVan.Operations.Run.Engine.Tools;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

using BridaVan.DesignSystem.Components;

using BlazorBlueprint.Components;

namespace BridaVan.TestCenter.Components.Utils;

/// <summary>
/// Renders a tool's supported target systems as one badge per device, plus a "default" badge for
/// <see cref="ToolKind.Default"/> tools (they run against the run's default target). For parity
/// with the agent-side catalog this is drawn from a <see cref="ToolCatalogEntry"/>'s own
/// <see cref="ToolCatalogEntry.Devices"/> / <see cref="ToolCatalogEntry.Kind"/>, not re-derived from the client.
/// </summary>
public class ToolDeviceBadges : ComponentBase
{
    [Parameter, EditorRequired]
    public IReadOnlyList<ToolDevice> Devices { get; set; } = Array.Empty<ToolDevice>();

    [Parameter]
    public ToolKind Kind { get; set; } = ToolKind.Optional;

    [Parameter]
    public string Class { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex flex-wrap gap-1 " + Class);

        // Badges follow the order of Devices, and duplicates give duplicate badges. An empty list
        // leaves only the optional "default" badge, or an empty div.
        foreach (var device in Devices)
        {
            builder.OpenComponent<BbBadge>(2);
            builder.AddComponentParameter(3, "Variant", BadgeVariant.Secondary);
            // Each iteration captures its own device, since a C# foreach variable is
            // per-iteration. Sequence numbers 2–5 repeat per badge, which Blazor allows inside
            // loops.
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(content => content.AddContent(5, DeviceLabel(device))));
            builder.CloseComponent();
        }

        // Kind defaults to Optional, so this badge appears only when a caller passes Default
        // explicitly.
        if (Kind == ToolKind.Default)
        {
            builder.OpenComponent<BbBadge>(6);
            builder.AddComponentParameter(7, "Variant", BadgeVariant.Outline);
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(content => content.AddContent(9, "default")));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Unlisted values fall back to the lowercased enum name, and ToLowerInvariant keeps that
    /// independent of the current culture.
    /// </summary>
    private static string DeviceLabel(ToolDevice device) => device switch
    {
        ToolDevice.Universal => "universal",
        ToolDevice.Computer => "computer",
        ToolDevice.Android => "android",
        ToolDevice.Ios => "ios",
        ToolDevice.Web => "web",
        _ => device.ToString().ToLowerInvariant()
    };
}
