using System.ComponentModel;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// Arguments for add_conditional_format. Operator, Value1, Value2, Text and N apply only to their
/// own rule type. Each becomes required just for that type and is ignored by the others.
/// </summary>
internal sealed record ConditionalFormatArgs : WriteArgs
{
    [Description("Worksheet name, exactly as describe_workbook lists it.")]
    public required string Sheet { get; init; }

    [Description("A1 range without a sheet prefix, e.g. A1:D20 or B2.")]
    public required string Range { get; init; }

    [Description("The kind of rule.")]
    public required RuleType RuleType { get; init; }

    [Description("The highlight, e.g. {\"fill_color\": \"#FFC7CE\", \"font_color\": \"#9C0006\", \"bold\": true}.")]
    public required HighlightStyle Style { get; init; }

    /// <summary>
    /// Other CompareOperator values are rejected for conditional formats even though the type
    /// allows them.
    /// </summary>
    [Description("For cell_value: the comparison, one of between, greater_than, less_than, equal, not_equal.")]
    public CompareOperator? Operator { get; init; }

    /// <summary>
    /// Kept as a string. A value that reads as an invariant-culture number is compared as a number,
    /// and any other value as quoted text.
    /// </summary>
    [Description("For cell_value: the value to compare with, or the lower bound of between.")]
    public string? Value1 { get; init; }

    [Description("For cell_value with between: the upper bound.")]
    public string? Value2 { get; init; }

    [Description("For text_contains: the text to look for.")]
    public string? Text { get; init; }

    [Description("For top_n: how many of the highest values.")]
    public int? N { get; init; }

    [Description("Remove the conditional formats that overlap the range first. Default false.")]
    public bool ClearExisting { get; init; }
}
