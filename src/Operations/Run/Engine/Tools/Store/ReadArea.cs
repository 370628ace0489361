using System.Text.Json.Nodes;
using BridaVan.Tools;
using ClosedXML.Excel;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

// The read side of a workbook: what it contains, and what is on a sheet.
internal static class ReadArea
{
    public const int DefaultSampleRows = 5;
    public const int DefaultMaxRows = 200;
    public const int MaxRowsPerPage = 1000;
    public const int DefaultMaxResults = 100;
    public const int MaxResultsLimit = 1000;

    public static IEnumerable<Tool> Actions(ExcelFiles files)
    {
        return
        [
            new ExcelAction<WorkbookArgs>(files, ExcelActionKind.Read, "describe_workbook",
                "List the sheets of a workbook with their used ranges, tables and merged cells, and " +
                "the workbook's defined names. Call this first.",
                ExcelJsonContext.Default.WorkbookArgs, DescribeWorkbook),
            new ExcelAction<DescribeSheetArgs>(files, ExcelActionKind.Read, "describe_sheet",
                "Describe one sheet: used range, row and column count, frozen panes, a guess of the " +
                "header row, and its first rows as a preview.",
                ExcelJsonContext.Default.DescribeSheetArgs, DescribeSheet),
            new ExcelAction<ReadRangeArgs>(files, ExcelActionKind.Read, "read_range",
                "Read the cells of a range, a page at a time. The result has total_rows and truncated; " +
                "call again with a higher offset for the next page. Formula cells read as the value " +
                "Excel last saved.",
                ExcelJsonContext.Default.ReadRangeArgs, ReadRange),
            new ExcelAction<FindCellsArgs>(files, ExcelActionKind.Read, "find_cells",
                "Find the cells whose text contains a search text, in one sheet or in all sheets.",
                ExcelJsonContext.Default.FindCellsArgs, FindCells),
        ];
    }

    private static JsonObject DescribeWorkbook(ExcelCall call, WorkbookArgs args)
    {
        var workbook = call.Workbook;
        // Workbook-scoped names come first, then each sheet's names, with that sheet's name as
        // their scope.
        IEnumerable<JsonNode> definedNames =
            workbook.DefinedNames.Select(n => Name(n, "workbook"))
                .Concat(workbook.Worksheets.SelectMany(ws =>
                    ws.DefinedNames.Select(n => Name(n, ws.Name))));

        return new JsonObject
        {
            ["sheets"] = new JsonArray([.. workbook.Worksheets.Select(ws => (JsonNode)new JsonObject
            {
                ["name"] = ws.Name,
                ["position"] = ws.Position,
                ["visible"] = ws.Visibility == XLWorksheetVisibility.Visible,
                ["used_range"] = UsedRange(ws),
                ["tables"] = new JsonArray([.. ws.Tables.Select(t => (JsonNode)$"{t.Name} ({t.RangeAddress})")]),
                ["merged_cells"] = new JsonArray([.. ws.MergedRanges.Select(r => (JsonNode)r.RangeAddress.ToString())]),
            })]),
            ["defined_names"] = new JsonArray([.. definedNames]),
        };
    }

    private static JsonNode Name(IXLDefinedName name, string scope) => new JsonObject
    {
        ["name"] = name.Name,
        ["refers_to"] = name.RefersTo,
        ["scope"] = scope,
    };

    /// <summary>
    /// Null for a sheet with no used cells.
    /// </summary>
    private static string? UsedRange(IXLWorksheet sheet) =>
        sheet.RangeUsed()?.RangeAddress.ToString();

    private static JsonObject DescribeSheet(ExcelCall call, DescribeSheetArgs args)
    {
        var sheet = call.Sheet(args.Sheet);
        var used = sheet.RangeUsed();
        // A negative sample_rows gives an empty preview instead of an error.
        var sampleRows = Math.Max(0, args.SampleRows);

        var result = new JsonObject
        {
            ["sheet"] = sheet.Name,
            ["used_range"] = used?.RangeAddress.ToString(),
            // A sheet with nothing on it still has a size, as zero.
            ["row_count"] = used?.RowCount() ?? 0,
            ["column_count"] = used?.ColumnCount() ?? 0,
            ["freeze_panes"] = new JsonObject
            {
                ["rows"] = sheet.SheetView.SplitRow,
                ["columns"] = sheet.SheetView.SplitColumn,
            },
        };

        // With nothing used there is no header guess and no sample rows; only the zero sizes and
        // the panes are returned.
        if (used is null)
        {
            return result;
        }

        // The answer is bounded by sample_rows, not by the sheet.
        var readableWidth = Math.Min(sampleRows, used.RowCount());
        // The preview check covers at most sample_rows rows times the used width, never the whole
        // sheet.
        ExcelCall.CheckCells(readableWidth * (long)used.ColumnCount());

        // A header guess is only made when every column of the top row is text;
        // otherwise the sheet may simply start with data.
        var firstRow = used.FirstRow().Cells().ToList();
        // An empty cell is not text, so a gap in the top row also stops the guess.
        result["header_guess"] = firstRow.All(c => c.CachedValue.Type == XLDataType.Text)
            ? new JsonArray([.. firstRow.Select(c => (JsonNode)CellValues.Text(c))])
            : null;

        result["sample_rows"] = new JsonArray([.. used.Rows().Take(sampleRows).Select(r =>
            (JsonNode)Row(r, ReadMode.Formatted))]);
        return result;
    }

    private static JsonArray Row(IXLRangeRow row, ReadMode mode) =>
        new([.. Enumerable.Range(1, row.CellCount()).Select(i => CellValues.Read(row.Cell(i), mode))]);

    private static JsonObject ReadRange(ExcelCall call, ReadRangeArgs args)
    {
        var sheet = call.Sheet(args.Sheet);
        var range = ExcelCall.Range(sheet, args.Range, "range")!;
        // A max_rows of zero or less still reads one row; values above MaxRowsPerPage are cut to
        // it.
        var maxRows = Math.Clamp(args.MaxRows, 1, MaxRowsPerPage);
        // A negative offset reads from the first data row.
        var offset = Math.Max(0, args.Offset);

        // With a header row the header is not data: pages count data rows only.
        var data = CellValues.DataRows(range, args.HasHeader);
        var firstDataRow = data.RangeAddress.FirstAddress.RowNumber;

        // A range may reach far beyond the last used row of the sheet: data rows are
        // counted only up to that row.
        var sheetLastRow = sheet.LastRowUsed()?.RowNumber() ?? 0;
        // For example, range A1:D100000 with a header has data starting at row 2. If the sheet's
        // last used row is 50, total_rows is min(99999, 49) = 49. If the data starts below the
        // last used row, the difference is negative and clamps to 0.
        var totalRows = Math.Max(0, Math.Min(data.RowCount(), sheetLastRow - firstDataRow + 1));

        // The page is capped first, on its own shape, so the read below cannot be rejected
        // for the size of a range the caller did not ask for.
        var take = Math.Max(0, Math.Min(maxRows, totalRows - offset));
        // The cell check uses only the rows actually returned, times the range's full width. The
        // header row is read apart and is not counted here.
        var cells = take * (long)range.ColumnCount();
        ExcelCall.CheckCells(cells);

        var result = new JsonObject { ["sheet"] = sheet.Name, ["range"] = range.RangeAddress.ToString() };
        if (args.HasHeader)
        {
            result["header"] = Row(range.FirstRow(), ReadMode.Formatted);
        }

        result["rows"] = new JsonArray([.. data.Rows().Skip(offset).Take(take)
            .Select(r => (JsonNode)Row(r, args.Mode))]);
        result["offset"] = offset;
        result["total_rows"] = totalRows;
        result["truncated"] = offset + take < totalRows;
        return result;
    }

    private static JsonObject FindCells(ExcelCall call, FindCellsArgs args)
    {
        var matcher = CellValues.Matcher(args.Query, args.MatchCase, args.WholeCell, args.Regex);
        // Zero or negative max_results still returns one match; the top is MaxResultsLimit.
        var maxResults = Math.Clamp(args.MaxResults, 1, MaxResultsLimit);

        var matches = Cells(call, args.Sheet, args.Range)
            .Where(c => matcher.IsMatch(CellValues.Text(c)))
            .Take(maxResults + 1)
            .Select(c => (JsonNode)new JsonObject
            {
                ["sheet"] = c.Worksheet.Name,
                ["cell"] = c.Address.ToString(),
                ["value"] = CellValues.Text(c),
            })
            .ToList();

        // The extra match is dropped from the output; it only sets truncated.
        var truncated = matches.Count > maxResults;
        return new JsonObject
        {
            ["matches"] = new JsonArray([.. matches.Take(maxResults)]),
            ["truncated"] = truncated,
        };
    }

    public static IEnumerable<IXLCell> Cells(ExcelCall call, string? sheetName, string? range)
    {
        if (string.IsNullOrEmpty(sheetName))
        {
            // A range belongs to one sheet, so it needs one.
            if (!string.IsNullOrEmpty(range))
            {
                throw new ExcelToolException("Parameter 'range' needs 'sheet'.");
            }

            // With no sheet, every used cell of every sheet is searched, sheet by sheet in
            // workbook order.
            return call.Workbook.Worksheets.SelectMany(ws => ws.CellsUsed());
        }

        var sheet = call.Sheet(sheetName);
        // Only used cells are searched, so empty cells never match, even an empty query.
        return string.IsNullOrEmpty(range) ? sheet.CellsUsed() : ExcelCall.Range(sheet, range, "range")!.CellsUsed();
    }
}
