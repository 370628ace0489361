using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// A series as a small line: plain SVG, one point per value from left to right, scaled to
/// <see cref="Max"/> or, without it, to the largest value.
/// </summary>
public class Sparkline : ComponentBase
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    private const double Width = 100;
    private const double Height = 24;

    [Parameter, EditorRequired] public IReadOnlyList<double> Values { get; set; } = [];
    /// <summary>The value at the top edge; null scales to the largest value of the series.</summary>
    [Parameter] public double? Max { get; set; }
    [Parameter, EditorRequired] public string AriaLabel { get; set; } = "";

    /// <summary>The polyline's points: 60, 75 … on Max 100 give "0,9.6 25,6 …".</summary>
    private string Points()
    {
        var top = Max ?? (Values.Count == 0 ? 0 : Values.Max());
        var step = Values.Count > 1 ? Width / (Values.Count - 1) : 0;
        return string.Join(" ", Values.Select((v, i) =>
        {
            var y = top <= 0 ? Height : Height - Math.Clamp(v / top, 0, 1) * Height;
            return (i * step).ToString("0.##", Invariant) + "," + y.ToString("0.##", Invariant);
        }));
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "svg");
        builder.AddAttribute(1, "class", "bridavan-sparkline");
        builder.AddAttribute(2, "viewBox", $"0 0 {Width.ToString(Invariant)} {Height.ToString(Invariant)}");
        builder.AddAttribute(3, "preserveAspectRatio", "none");
        builder.AddAttribute(4, "role", "img");
        builder.AddAttribute(5, "aria-label", AriaLabel);
        builder.OpenElement(6, "polyline");
        builder.AddAttribute(7, "class", "bridavan-sparkline__line");
        builder.AddAttribute(8, "fill", "none");
        builder.AddAttribute(9, "points", Points());
        builder.CloseElement();
        builder.CloseElement();
    }
}
