using System.ComponentModel;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// Which cell.
/// </summary>
internal sealed record CellArgs : WriteArgs
{
    /// <summary>
    /// Worksheet name, exactly as <c>describe_workbook</c> lists it.
    /// </summary>
    [Description("Worksheet name, exactly as describe_workbook lists it.")]
    public required string Sheet { get; init; }

    /// <summary>
    /// The cell, e.g. <c>B2</c>.
    /// </summary>
    [Description("The cell, e.g. B2.")]
    public required string Cell { get; init; }
}
