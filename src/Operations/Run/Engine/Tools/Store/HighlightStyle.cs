using System.ComponentModel;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// The style for cells that meet a conditional format rule. A part left null is not changed.
/// </summary>
internal sealed record HighlightStyle
{
    /// <summary>
    /// Parsed by FormattingArea.Color and reported under the name style.fill_color.
    /// </summary>
    [Description("Background Hex colour, e.g. #FF0000. For color_scale, the colour of the highest value.")]
    public string? FillColor { get; init; }

    [Description("Text Hex colour, e.g. #FF0000.")]
    public string? FontColor { get; init; }

    [Description("Bold text.")]
    public bool? Bold { get; init; }
}
