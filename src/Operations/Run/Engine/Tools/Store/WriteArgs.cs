using System;
using System.ComponentModel;
using System.Text.Json.Nodes;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// Arguments for write_range.
/// </summary>
internal sealed record WriteRangeArgs : WriteArgs
{
    [Description("Worksheet name, exactly as describe_workbook lists it.")]
    public required string Sheet { get; init; }

    [Description("Top-left cell of the block, e.g. B2.")]
    public required string StartCell { get; init; }

    [Description("Rows of values, e.g. [[\"Name\", \"Qty\"], [\"Apple\", 3]]. null clears a cell.")]
    public required JsonArray Values { get; init; }

    /// <summary>
    /// When false, a missing sheet is left to call.Sheet.
    /// </summary>
    [Description("Create the sheet when it does not exist. Default false.")]
    public bool CreateSheetIfMissing { get; init; }
}

internal sealed record ClearRangeArgs : WriteArgs
{
    [Description("Worksheet name, exactly as describe_workbook lists it.")]
    public required string Sheet { get; init; }

    [Description("A1 range without a sheet prefix, e.g. A1:D20 or B2.")]
    public required string Range { get; init; }

    /// <summary>
    /// The default enum value is the contents scope.
    /// </summary>
    [Description("What to clear. Default contents.")]
    public ClearScope Scope { get; set; }
}

internal sealed record CopyRangeArgs : WriteArgs
{
    [Description("Sheet of the source range.")]
    public required string Sheet { get; init; }

    [Description("A1 range without a sheet prefix, e.g. A1:D20 or B2.")]
    public required string SourceRange { get; init; }

    [Description("Top-left cell of the copy, e.g. F1.")]
    public required string TargetCell { get; init; }

    [Description("Sheet of the copy. Default: the source sheet.")]
    public string? TargetSheet { get; init; }

    /// <summary>
    /// The default enum value is the all mode, which copies through CopyFrom rather than cell by
    /// cell.
    /// </summary>
    [Description("What to copy. Default all.")]
    public PasteMode Paste { get; set; }
}
