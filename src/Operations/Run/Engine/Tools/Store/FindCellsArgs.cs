using System.ComponentModel;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// Arguments for searching cell text. Range only narrows a search when a sheet is named, and the
/// result count is capped at 1000.
/// </summary>
internal sealed record FindCellsArgs : WorkbookArgs
{
    [Description("The text to search for.")]
    public required string Query { get; init; }

    [Description("Sheet to search. Default: all sheets.")]
    public string? Sheet { get; init; }

    [Description("A1 range to search within the sheet. Needs 'sheet'.")]
    public string? Range { get; init; }

    [Description("Match upper and lower case exactly. Default false.")]
    public bool MatchCase { get; init; }

    [Description("Match only when the whole cell text matches. Default false.")]
    public bool WholeCell { get; init; }

    [Description("Treat the search text as a .NET regular expression. Default false.")]
    public bool Regex { get; init; }

    /// <summary>
    /// Settable rather than init-only, unlike the other members, so the value can be changed after
    /// the arguments are read.
    /// </summary>
    [Description("The most matches to return, at most 1000. Default 100.")]
    public int MaxResults { get; set; } = 100;
}
