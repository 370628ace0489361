using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// Converting cell values for results, and reading column selectors like "B", "3" and "total" against a
/// range. Shared by the range tools, the table tools and the data tools.
/// </summary>
internal static class CellValues
{
    /// <summary>
    /// The row right below the header row of a range with a header - row 1 is the header. A named table
    /// keeps its header row, so this is right for ranges and tables alike.
    /// </summary>
    private const int FirstDataRow = 2;

    /// <summary>Search patterns have to finish quickly - a pattern that does not is rejected.</summary>
    private static readonly TimeSpan MatchTimeout = TimeSpan.FromSeconds(1);

    public static JsonNode? ToJson(IXLCell cell) => ToJson(cell.CachedValue);

    /// <summary>
    /// Dates and times are written as invariant ISO-style text ("s" and "c" formats), so results do
    /// not depend on the machine's culture.
    /// </summary>
    public static JsonNode? ToJson(XLCellValue value) => value.Type switch
    {
        XLDataType.Blank => null,
        XLDataType.Boolean => value.GetBoolean(),
        XLDataType.Number => value.GetNumber(),
        XLDataType.DateTime => value.GetDateTime().ToString("s", CultureInfo.InvariantCulture),
        XLDataType.TimeSpan => value.GetTimeSpan().ToString("c", CultureInfo.InvariantCulture),
        _ => value.ToString(CultureInfo.InvariantCulture) // text, and formula cells whose computed value is an error
    };

    /// <summary>
    /// Formula cells give their computed value as plain text, and other cells give text as their
    /// number format shows it. For example, a 0.5 shown as a percentage reads as "50%".
    /// </summary>
    public static string Text(IXLCell cell) =>
        cell.HasFormula
            ? cell.CachedValue.ToString(CultureInfo.InvariantCulture)
            : cell.GetFormattedString(CultureInfo.InvariantCulture);

    public static JsonNode? Read(IXLCell cell, ReadMode mode) =>
        mode == ReadMode.Values ? ToJson(cell) : Text(cell);

    /// <summary>
    /// JSON numbers are parsed from their raw JSON text with the invariant culture, so the value
    /// does not depend on how the node was built.
    /// </summary>
    public static XLCellValue FromJson(JsonNode? node) => node switch
    {
        null => Blank.Value,
        JsonValue value => value.GetValueKind() switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => double.Parse(value.ToJsonString(), CultureInfo.InvariantCulture),
            _ => value.TryGetValue<string>(out var text) ? text : value.ToJsonString()
        },
        _ => node.ToJsonString() // arrays and objects go into the cell as JSON text
    };

    /// <summary>Find a column of the range by a number, a column letter or a header name, as a column number within the range.</summary>
    public static int ColumnIn(IXLRange range, string column, bool hasHeader)
    {
        var columns = range.ColumnCount();
        // A number in range is taken as a position within the range before header names and
        // letters are tried. A header named "2" can therefore only be reached when 2 is out of
        // range.
        if (int.TryParse(column, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) &&
            number >= 1 && number <= columns) return number;

        if (hasHeader)
        {
            var header = range.FirstRow().Cells()
                .FirstOrDefault(c => string.Equals(Text(c), column, StringComparison.OrdinalIgnoreCase));
            if (header != null) return header.Address.ColumnNumber - range.RangeAddress.FirstAddress.ColumnNumber + 1;
        }

        // Letters are sheet columns and are shifted to the range. In a range starting at C, "D"
        // becomes 2; letters outside the range fall through to the error.
        if (XLHelper.IsValidColumn(column))
        {
            var fromLetter = XLHelper.GetColumnNumberFromLetter(column) - range.RangeAddress.FirstAddress.ColumnNumber + 1;
            if (fromLetter >= 1 && fromLetter <= columns) return fromLetter;
        }

        // The error lists the headers so that the caller can correct a misspelled name.
        var headers = hasHeader
            ? " Headers: " + string.Join(", ", range.FirstRow().Cells().Select(Text)) + "."
            : "";
        throw new ExcelToolException($"Column '{column}' is not in range {range.RangeAddress}. Give a column " +
                                     $"letter, a number from 1 to {columns}, or a header name.{headers}");
    }

    /// <summary>
    /// An empty list selects every column of the range, from 1 to its width.
    /// </summary>
    public static IReadOnlyList<int> ColumnsIn(IXLRange range, IReadOnlyList<string> names, bool hasHeader) =>
        names.Count == 0
            ? Enumerable.Range(1, range.ColumnCount()).ToList()
            : names.Select(n => ColumnIn(range, n, hasHeader)).ToList();

    public static Regex Matcher(string query, bool matchCase, bool wholeCell, bool regex)
    {
        var pattern = regex ? query : Regex.Escape(query);
        // Wrapping the pattern in a non-capturing group keeps the anchors around the whole pattern
        // when it holds alternation, so "a|b" must match the whole cell and not just its start or
        // end.
        if (wholeCell) pattern = "^(?:" + pattern + ")$";
        // CultureInvariant keeps case-insensitive matching independent of the current culture.
        // Patterns that run longer than the timeout throw instead of stalling the call.
        var options = (matchCase ? RegexOptions.None : RegexOptions.IgnoreCase) | RegexOptions.CultureInvariant;
        return new Regex(pattern, options, MatchTimeout);
    }

    /// <summary>The data part of a range: its rows without the header row, when it has one.</summary>
    public static IXLRange DataRows(IXLRange range, bool hasHeader)
    {
        if (!hasHeader) return range;
        return range.RowCount() < FirstDataRow
            ? throw new ExcelToolException($"Range {range.RangeAddress} has a header row and no data rows.")
            : range.Range(FirstDataRow, 1, range.RowCount(), range.ColumnCount());
    }
}
