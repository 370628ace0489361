using System.ComponentModel;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// Remove a name.
/// </summary>
internal sealed record DeleteNameArgs : WriteArgs
{
    /// <summary>
    /// The name.
    /// </summary>
    [Description("The name.")]
    public required string Name { get; init; }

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
