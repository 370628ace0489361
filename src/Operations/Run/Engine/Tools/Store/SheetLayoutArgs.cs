namespace BridaVan.Operations.Run.Engine.Tools.Store;

using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json.Nodes;
using ClosedXML.Excel;
using BridaVan.Tools;

#pragma warning disable CA1819 // The tool arguments module binds read-only collections only.

/// <summary>
/// Arguments shared by every action that changes one worksheet's layout.
/// </summary>
internal sealed record SheetLayoutArgs : WriteArgs
{
    [Description("Worksheet name, exactly as describe_workbook lists it.")]
    public required string Sheet { get; init; }

    /// <summary>
    /// Keys are column letters, not numbers; widths are in characters, not pixels.
    /// </summary>
    [Description("Column letter to width in characters, e.g. {\"A\": 20, \"C\": 12}.")]
    public IReadOnlyDictionary<string, double>? ColumnWidths { get; init; }

    /// <summary>
    /// Keys are row numbers written as strings, because JSON object keys are always strings.
    /// </summary>
    [Description("Row number to height in points, e.g. {\"1\": 30}.")]
    public IReadOnlyDictionary<string, double>? RowHeights { get; init; }

    [Description("Column letters to fit to their content.")]
    public IReadOnlyList<string>? AutoFitColumns { get; init; }

    /// <summary>
    /// Zero is a value of its own that unfreezes; null leaves the pane as it is.
    /// </summary>
    [Description("Rows to freeze at the top. 0 unfreezes.")]
    public int? FreezeRows { get; init; }

    [Description("Columns to freeze at the left. 0 unfreezes.")]
    public int? FreezeColumns { get; init; }

    [Description("Column letters to hide.")]
    public IReadOnlyList<string>? HideColumns { get; init; }

    [Description("Row numbers to hide.")]
    public IReadOnlyList<int>? HideRows { get; init; }

    [Description("Tab Hex colour, e.g. #FF0000.")]
    public string? TabColor { get; init; }

    /// <summary>
    /// Null leaves the zoom unchanged; the allowed range is 10 to 400 percent.
    /// </summary>
    [Description("Zoom in percent, 10 to 400.")]
    public int? Zoom { get; init; }
}
