using System.ComponentModel;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// Define a name. A name is a way to call a cell, a range, or a value
/// something else than its coordinates.
/// </summary>
internal sealed record SetNameArgs : WriteArgs
{
    /// <summary>
    /// The name, e.g. <c>Prices</c>.
    /// </summary>
    [Description("The name, e.g. Prices.")]
    public required string Name { get; init; }

    /// <summary>
    /// The range with its sheet, e.g. <c>Sheet1!$A$1:$A$10</c>.
    /// </summary>
    [Description("The range with its sheet, e.g. Sheet1!$A$1:$A$10.")]
    public required string RefersTo { get; init; }

    /// <summary>
    /// Where the name is valid.
    /// </summary>
    [Description("Where the name is valid. Default workbook.")]
    public NameScope Scope { get; set; }

    /// <summary>
    /// The sheet, when <see cref="Scope"/> is <see cref="NameScope.Sheet"/>.
    /// </summary>
    [Description("The sheet, when scope is sheet.")]
    public string? Sheet { get; init; }
}
