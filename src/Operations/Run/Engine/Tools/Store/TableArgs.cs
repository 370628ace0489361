namespace BridaVan.Operations.Run.Engine.Tools.Store;

using System.ComponentModel;

/// <summary>
/// The arguments of <c>set_table</c>.
/// </summary>
internal sealed record TableArgs : WriteArgs
{
    [Description("Worksheet name, exactly as describe_workbook lists it.")]
    public required string Sheet { get; init; }

    [Description("A1 range of the table, header row included.")]
    public required string Range { get; init; }

    [Description("Table name, unique in the workbook, e.g. Orders.")]
    public required string Name { get; init; }

    /// <summary>
    /// False is refused by set_table rather than creating a table without a header, so this flag
    /// can only ever succeed as true.
    /// </summary>
    [Description("The first row holds the column names. Default true. A range without a header row cannot become a table; write the names above the data first.")]
    public bool HasHeader { get; set; } = true;

    [Description("Table style, e.g. TableStyleLight9. Default TableStyleMedium2.")]
    public string? Style { get; init; }

    /// <summary>
    /// Nullable so that leaving it out keeps an existing table's totals row as it is.
    /// </summary>
    [Description("Show a totals row. Default false.")]
    public bool? ShowTotals { get; init; }

    /// <summary>
    /// When true, only Sheet, Range and Name are used; style and totals are ignored.
    /// </summary>
    [Description("Remove the table and keep the data. Default false.")]
    public bool Delete { get; init; }
}
