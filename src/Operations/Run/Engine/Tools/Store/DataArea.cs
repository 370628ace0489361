using System.ComponentModel;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using BridaVan.Tools;
using ClosedXML.Excel;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// The data tools: work with the shape of a table - its rows, its order and its quality. They work in
/// place, like the range tools.
/// </summary>
internal static class DataArea
{
    public static IEnumerable<Tool> Actions(ExcelFiles files) =>
    [
        new ExcelAction<ReplaceCellsArgs>(files, ExcelActionKind.Write, "replace_cells",
            "Replace text in text cells, in one sheet or in all sheets. Numbers, dates and formula cells " +
            "are left alone. The result reports how many replacements were made.",
            ExcelJsonContext.Default.ReplaceCellsArgs, ReplaceCells),
        new ExcelAction<SortRangeArgs>(files, ExcelActionKind.Write, "sort_range",
            "Sort the rows of a range by one or more columns.",
            ExcelJsonContext.Default.SortRangeArgs, SortRange),
        new ExcelAction<TransformRangeArgs>(files, ExcelActionKind.Write, "transform_range",
            "Clean up the data in a range: trim spaces, change case, remove duplicate rows, fill blanks " +
            "from above, or turn number text into numbers.",
            ExcelJsonContext.Default.TransformRangeArgs, TransformRange),
        .. DataCsv.Actions(files)
    ];

    private static JsonObject ReplaceCells(ExcelCall call, ReplaceCellsArgs args)
    {
        var matcher = CellValues.Matcher(args.Find, args.MatchCase, args.WholeCell, args.Regex);
        // Without regex, "$" in the replacement would be read as a group reference by
        // Regex.Replace, so it is doubled to "$$" to stay literal. For example "$5" becomes "$$5"
        // and is written as "$5".
        var replacement = args.Regex ? args.Replace : args.Replace.Replace("$", "$$");
        var total = 0;
        var perSheet = new Dictionary<string, int>();
        // The cells are collected into a list before any is written, so the loop never enumerates
        // cells it is changing. Formula cells and non-text values are left out.
        foreach (var cell in ReadArea.Cells(call, args.Sheet, args.Range)
                     .Where(static c => !c.HasFormula && c.CachedValue.Type == XLDataType.Text).ToList())
        {
            var text = cell.CachedValue.GetText();
            // The count is of matches, not cells, so one cell holding "a-a" with find "a" adds 2
            // to the total but 1 to its sheet's cell count.
            var count = matcher.Matches(text).Count;
            if (count == 0) continue;
            cell.Value = matcher.Replace(text, replacement);
            total += count;
            // The per-sheet count is of changed cells and feeds the change note; the total of
            // matches is what the result reports.
            perSheet[cell.Worksheet.Name] = perSheet.GetValueOrDefault(cell.Worksheet.Name) + 1;
        }

        foreach (var (sheet, cells) in perSheet)
            call.Changed(sheet, "", $"replaced text in {cells} cells");
        return new JsonObject { ["replacements"] = total };
    }

    private static JsonObject? SortRange(ExcelCall call, SortRangeArgs args)
    {
        var sheet = call.Sheet(args.Sheet);
        var range = ExcelCall.Range(sheet, args.Range, "range");
        // An empty sort_by is rejected here, because the key string below would otherwise be
        // empty.
        if (args.SortBy.Count == 0)
            throw new ExcelToolException(@"Parameter 'sort_by' needs at least one entry, e.g. [{""column"": ""B"", ""order"": ""desc""}].");

        var data = CellValues.DataRows(range, args.HasHeader);
        // The keys are built as "column ORDER" pairs joined by commas, such as "2 DESC, 1 ASC".
        // The columns are numbers within the data range, so the header row never takes part in the
        // sort.
        var keys = string.Join(", ", args.SortBy.Select(k =>
            $"{CellValues.ColumnIn(range, k.Column, args.HasHeader)} {ExcelSchema.Snake(k.Order).ToUpperInvariant()}"));
        data.Sort(keys);
        call.Changed(sheet.Name, data.RangeAddress.ToString(), "sorted");
        return null;
    }

    private static JsonObject? TransformRange(ExcelCall call, TransformRangeArgs args)
    {
        var sheet = call.Sheet(args.Sheet);
        var range = ExcelCall.Range(sheet, args.Range, "range");
        var data = CellValues.DataRows(range, args.HasHeader);
        var columns = CellValues.ColumnsIn(range, args.Columns ?? [], args.HasHeader);
        // The cell count is taken as a long so that a large row count times the column count
        // cannot overflow int before the limit check.
        ExcelCall.CheckCells((long)data.RowCount() * data.ColumnCount());
        switch (args.Operation)
        {
            case Transform.RemoveDuplicates: RemoveDuplicateRows(call, data, columns); break;
            case Transform.FillDown: FillBlanksDown(data, columns); break;
            case Transform.TextToNumber: ConvertTextToNumbers(call, data, columns); break;
            default: ChangeText(data, columns, args.Operation); break;
        }

        call.Changed(sheet.Name, data.RangeAddress.ToString(), ExcelSchema.Snake(args.Operation));
        return null;
    }

    private static IEnumerable<IXLCell> TextCells(IXLRange data, IReadOnlyList<int> columns) =>
        columns.SelectMany(c => data.Column(c).Cells())
            .Where(static c => !c.HasFormula && c.CachedValue.Type == XLDataType.Text);

    private static void ChangeText(IXLRange data, IReadOnlyList<int> columns, Transform operation)
    {
        // Any operation not matched earlier falls to title case. The text is lowered first because
        // ToTitleCase leaves all-caps words as they are, so "ACME CO" becomes "Acme Co".
        Func<string, string> change = operation switch
        {
            Transform.Trim => static t => t.Trim(),
            Transform.Upper => static t => t.ToUpperInvariant(),
            Transform.Lower => static t => t.ToLowerInvariant(),
            _ => static t => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(t.ToLowerInvariant())
        };
        foreach (var cell in TextCells(data, columns).ToList())
            cell.Value = change(cell.CachedValue.GetText());
    }

    private static void ConvertTextToNumbers(ExcelCall call, IXLRange data, IReadOnlyList<int> columns)
    {
        var skipped = 0;
        foreach (var cell in TextCells(data, columns).ToList())
        {
            // Parsing uses the invariant culture with thousands separators, so "1,234.5" becomes
            // 1234.5, while "1.234,5" fails and is counted as skipped.
            if (double.TryParse(cell.CachedValue.GetText().Trim(), NumberStyles.Float | NumberStyles.AllowThousands,
                    CultureInfo.InvariantCulture, out var number))
                cell.Value = number;
            else skipped++;
        }

        if (skipped > 0) call.Warnings.Add($"{skipped} text cells are not numbers and were left as text.");
    }

    /// <summary>Every empty cell gets the value the cell above it holds. Leading empty cells stay empty.</summary>
    private static void FillBlanksDown(IXLRange data, IReadOnlyList<int> columns)
    {
        foreach (var column in columns)
        {
            // Each column starts from blank, so empty cells before the first value stay empty.
            var last = (XLCellValue)Blank.Value;
            foreach (var cell in data.Column(column).Cells())
            {
                // A blank formula cell is not filled, but its cached value still becomes the new
                // value to carry down.
                if (cell.CachedValue.IsBlank && !cell.HasFormula) cell.Value = last;
                else last = cell.CachedValue;
            }
        }
    }

    private static void RemoveDuplicateRows(ExcelCall call, IXLRange data, IReadOnlyList<int> columns)
    {
        var width = data.ColumnCount();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Rows are compared by the formatted text of the chosen columns joined by U+001F, so a
        // separator inside cell text cannot make two different rows look alike. The first
        // occurrence is kept, and all columns of that row are copied as values.
        var kept = data.Rows()
            .Where(r => seen.Add(string.Join('\u001F', columns.Select(c => CellValues.Text(r.Cell(c))))))
            .Select(r => Enumerable.Range(1, width).Select(c => r.Cell(c).CachedValue).ToArray())
            .ToList();
        // Only the contents are cleared, so formulas in the range are replaced by their cached
        // values when the kept rows are written back. Rows below the kept ones keep their formats.
        data.Clear(XLClearOptions.Contents);
        for (var i = 0; i < kept.Count; i++)
            for (var j = 0; j < width; j++)
                data.Cell(i + 1, j + 1).Value = kept[i][j];
        // The removed count is the original row count minus the kept rows; the range itself keeps
        // its size.
        call.Warnings.Add($"Removed {data.RowCount() - kept.Count} duplicate rows. The {kept.Count} kept rows " +
                          $"moved up; the cleared rows keep their formats.");
    }
}

internal sealed record ReplaceCellsArgs : WriteArgs
{
    [Description("The text to find.")] public required string Find { get; init; }
    [Description("The replacement text. With regex=true, $1 refers to a group.")]
    public required string Replace { get; init; }
    [Description("Sheet to change. Default: all sheets.")] public string? Sheet { get; init; }
    [Description("A1 range within the sheet. Needs 'sheet'.")] public string? Range { get; init; }
    [Description("Match upper and lower case exactly. Default false.")] public bool MatchCase { get; init; }
    [Description("Match only when the whole cell text matches. Default false.")] public bool WholeCell { get; init; }
    [Description("Treat the search text as a .NET regular expression. Default false.")]
    public bool Regex { get; init; }
}

internal sealed record SortKey
{
    [Description("Column letter, 1-based number within the range, or header name.")]
    public required string Column { get; init; }
    [Description("Default asc.")] public SortOrder Order { get; set; }
}
