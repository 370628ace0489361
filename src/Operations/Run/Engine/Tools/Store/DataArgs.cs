using System.Collections.Generic;
using System.ComponentModel;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
///     Arguments for excel_sort_range.
/// </summary>
internal sealed record SortRangeArgs : WriteArgs
{
    [Description("Worksheet name, exactly as describe_workbook lists it.")]
    public required string Sheet { get; init; }

    [Description("A1 range without a sheet prefix, e.g. A1:D20 or B2.")]
    public required string Range { get; init; }

    /// <summary>
    /// Order matters: a later key only decides between rows that tie on every earlier key.
    /// </summary>
    [Description("Sort keys, most important first.")]
    public required IReadOnlyList<SortKey> SortBy { get; init; }

    /// <summary>
    /// Unlike the other properties this one has a setter, so the default of true holds only when
    /// the caller leaves it out.
    /// </summary>
    [Description(
        "Whether the first row of the range holds column names. The header stays on top. Default true."
    )]
    public bool HasHeader { get; set; } = true;
}

/// <summary>
///     Arguments for excel_transform_range.
/// </summary>
internal sealed record TransformRangeArgs : WriteArgs
{
    [Description("Worksheet name, exactly as describe_workbook lists it.")]
    public required string Sheet { get; init; }

    [Description("A1 range without a sheet prefix, e.g. A1:D20 or B2.")]
    public required string Range { get; init; }

    [Description("The change to make.")]
    public required Transform Operation { get; init; }

    /// <summary>
    /// Null means every column of the range; entries may mix letters, numbers within the range and
    /// header names.
    /// </summary>
    [Description(
        "Columns to change (letter, number within the range, or header name). For remove_duplicates, the columns that make a row a duplicate. Default: all columns of the range."
    )]
    public IReadOnlyList<string>? Columns { get; init; }

    /// <summary>
    /// With true, the first row of the range is neither changed nor counted for remove_duplicates.
    /// </summary>
    [Description(
        "Whether the first row of the range holds column names. The header is left alone. Default true."
    )]
    public bool HasHeader { get; set; } = true;
}
