using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

using ClosedXML.Excel;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// Arguments of a data validation rule. <c>list_values</c> is for list,
/// the comparison for the other kinds.
/// </summary>
internal sealed record DataValidationArgs : WriteArgs
{
    [Description("Worksheet name, exactly as describe_workbook lists it.")]
    public required string Sheet { get; init; }
    [Description("A1 range without a sheet prefix, e.g. A1:D20 or B2.")]
    public required string Range { get; init; }
    [Description("The kind of rule.")]
    public required ValidationType Type { get; init; }
    /// <summary>
    /// Only the comparison kinds read this. A list rule takes its values from ListValues instead.
    /// </summary>
    [Description("For every type but list: the comparison. Default between.")]
    public CompareOperator Operator { get; set; }
    [Description("The value to compare with, or the lower bound. Dates as yyyy-mm-dd.")]
    public string? Value1 { get; init; }
    [Description("The upper bound for between and not_between.")]
    public string? Value2 { get; init; }
    /// <summary>
    /// Each entry is one allowed value, kept in the order given.
    /// </summary>
    [Description("For list: the allowed values. A value must not contain a comma.")]
    public IReadOnlyList<string>? ListValues { get; init; }
    [Description("Allow empty cells. Default true.")]
    public bool AllowBlank { get; set; } = true;
    [Description("Title of the message shown for a wrong entry.")]
    public string? ErrorTitle { get; init; }
    [Description("Text of the message shown for a wrong entry.")]
    public string? ErrorMessage { get; init; }
    [Description("Title of the hint shown when the cell is selected.")]
    public string? PromptTitle { get; init; }
    [Description("Text of the hint shown when the cell is selected.")]
    public string? PromptMessage { get; init; }
}
