using System.ComponentModel;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// Remove a picture.
/// </summary>
internal sealed record DeleteImageArgs : WriteArgs
{
    /// <summary>
    /// Worksheet name, exactly as <c>describe_workbook</c> lists it.
    /// </summary>
    [Description("Worksheet name, exactly as describe_workbook lists it.")]
    public required string Sheet { get; init; }

    /// <summary>
    /// The picture name.
    /// </summary>
    [Description("The picture name.")]
    public string? Name { get; init; }

    /// <summary>
    /// The cell of the picture's top-left corner.
    /// </summary>
    [Description("The cell of the picture's top-left corner.")]
    public string? Cell { get; init; }
}
