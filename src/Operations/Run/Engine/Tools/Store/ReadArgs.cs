using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using BridaVan.Tools;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

internal sealed record DescribeSheetArgs : WorkbookArgs
{
    [Description("Worksheet name, exactly as describe_workbook lists it.")]
    public required string Sheet { get; init; }

    [Description("How many rows to preview. Default 5.")]
    public int SampleRows { get; set; } = ReadArea.DefaultSampleRows;
}

internal sealed record ReadRangeArgs : WorkbookArgs
{
    [Description("Worksheet name, exactly as describe_workbook lists it.")]
    public required string Sheet { get; init; }

    [Description("A1 range without a sheet prefix, e.g. A1:D20 or B2.")]
    public required string Range { get; init; }

    [Description("'formatted': text as Excel shows it. 'values': numbers, booleans and text as typed values. " +
                 "Default formatted.")]
    public ReadMode Mode { get; set; }

    [Description("Rows per page, at most 1000. Default 200.")]
    public int MaxRows { get; set; } = ReadArea.DefaultMaxRows;

    [Description("Data rows to skip before this page. Default 0.")]
    public int Offset { get; init; }

    [Description("Whether the first row of the range holds column names. The header is returned apart and " +
                 "not counted. Default false.")]
    public bool HasHeader { get; init; }
}
