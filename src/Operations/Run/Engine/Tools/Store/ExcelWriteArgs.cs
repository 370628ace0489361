using System;
using System.ComponentModel;
using System.Text.Json.Nodes;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// Arguments for copying a worksheet; the copy keeps the source sheet and gets NewName.
/// </summary>
internal sealed record CopySheetArgs : WriteArgs
{
    [Description("Worksheet name, exactly as describe_workbook lists it.")]
    public required string Sheet { get; init; }

    [Description("Name of the copy.")]
    public required string NewName { get; init; }

    [Description("1-based position of the copy. Default: right after the source.")]
    public int? Position { get; init; }
}

/// <summary>
/// Arguments for shifting rows or columns starting at Index.
/// </summary>
internal sealed record ShiftArgs : WriteArgs
{
    [Description("Worksheet name, exactly as describe_workbook lists it.")]
    public required string Sheet { get; init; }

    [Description("Rows or columns.")]
    public required ShiftKind Kind { get; init; }

    [Description("1-based row number or column number where the change starts.")]
    public required int Index { get; init; }

    /// <summary>
    /// Settable with a default of 1, so an omitted count shifts a single row or column.
    /// </summary>
    [Description("How many rows or columns. Default 1.")]
    public int Count { get; set; } = 1;
}
