using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using BridaVan.Tools;
using ClosedXML.Excel;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

// write_range, clear_range, copy_range.
internal static class WriteArea
{
    public static IEnumerable<Tool> Actions(ExcelFiles files) =>
    [
        new ExcelAction<WriteRangeArgs>(files, ExcelActionKind.Write, "write_range",
            "Write a block of values, row by row, starting at one cell. Numbers and booleans keep their type. "
            + "Text starting with '=' is stored as text: formulas are not supported.",
            ExcelJsonContext.Default.WriteRangeArgs, WriteRange),

        new ExcelAction<ClearRangeArgs>(files, ExcelActionKind.Write, "clear_range",
            "Clear the contents, the formats, or both, of a range.",
            ExcelJsonContext.Default.ClearRangeArgs, ClearRange),

        new ExcelAction<CopyRangeArgs>(files, ExcelActionKind.Write, "copy_range",
            "Copy a range to another place, on the same sheet or another one.",
            ExcelJsonContext.Default.CopyRangeArgs, CopyRange),
    ];

    /// <summary>
    /// Writes a rectangular block; rows shorter than the widest row leave their trailing cells
    /// untouched.
    /// </summary>
    private static JsonObject? WriteRange(ExcelCall call, WriteRangeArgs args)
    {
        var sheet = SheetOrNew(call, args.Sheet, args.CreateSheetIfMissing);
        var values = args.Values;
        // An empty block has no last cell to report, so it is rejected before anything is written.
        if (values.Count == 0)
        {
            throw new ExcelToolException("Parameter 'values' is empty.");
        }

        var start = ExcelCall.Cell(sheet, args.StartCell, "start_cell");
        // A row that is not an array counts as one cell, so [1, [2, 3]] gives width 2.
        var width = values.Max(row => row is JsonArray cells ? cells.Count : 1);
        // Widened to long so a huge row count times width cannot overflow before the size check.
        ExcelCall.CheckCells((long)values.Count * width);

        for (var row = 0; row < values.Count; row++)
        {
            // A scalar row is wrapped as a one-cell row; the clone keeps the node from being moved
            // out of Values.
            var cells = values[row] as JsonArray ?? [values[row]?.DeepClone()];
            for (var column = 0; column < cells.Count; column++)
            {
                start.CellRight(column).CellBelow(row).Value = CellValues.FromJson(cells[column]);
            }
        }

        // The reported range spans the full width, even where some rows were shorter.
        var last = start.CellRight(width - 1).CellBelow(values.Count - 1);
        call.Changed(sheet.Name, $"{start.Address}:{last.Address}", "values");
        return null;
    }

    /// <summary>
    /// Returns an existing sheet first; only when missing does the flag decide between creating it
    /// and letting call.Sheet handle the unknown name.
    /// </summary>
    public static IXLWorksheet SheetOrNew(ExcelCall call, string name, bool create) =>
        call.Workbook.TryGetWorksheet(name, out var sheet)
            ? sheet
            : create ? call.Workbook.AddWorksheet(name) : call.Sheet(name);

    private static JsonObject? ClearRange(ExcelCall call, ClearRangeArgs args)
    {
        var sheet = call.Sheet(args.Sheet);
        var cells = ExcelCall.Range(sheet, args.Range, "range");
        // Any scope other than contents or formats clears everything except the data type.
        cells.Clear(args.Scope switch
        {
            ClearScope.Contents => XLClearOptions.Contents,
            ClearScope.Formats => XLClearOptions.AllFormats,
            _ => XLClearOptions.All, // ClosedXML 0.105 keeps no data type to spare
        });
        call.Changed(sheet.Name, cells.RangeAddress.ToString(), $"cleared {ExcelSchema.Snake(args.Scope)}");
        return null;
    }

    private static JsonObject? CopyRange(ExcelCall call, CopyRangeArgs args)
    {
        var source = ExcelCall.Range(call.Sheet(args.Sheet), args.SourceRange, "source_range");
        // An empty or null target sheet means the copy lands on the source sheet.
        var target =
            string.IsNullOrEmpty(args.TargetSheet) ? source.Worksheet : call.Sheet(args.TargetSheet);
        var first = ExcelCall.Cell(target, args.TargetCell, "target_cell");
        // The size check runs before any cell of the target is touched.
        ExcelCall.CheckCells((long)source.RowCount() * source.ColumnCount());

        if (args.Paste == PasteMode.All)
        {
            first.CopyFrom(source);
        }
        else
        {
            // When the target starts after the source, cells are copied from the last one back so an
            // overlapping target never overwrites a source cell before it has been read.
            IEnumerable<IXLCell> order = source.Cells();
            var from = source.RangeAddress.FirstAddress;
            if (first.Address.RowNumber > from.RowNumber
                || (first.Address.RowNumber == from.RowNumber && first.Address.ColumnNumber > from.ColumnNumber))
            {
                order = order.Reverse();
            }

            foreach (var cell in order)
            {
                // Offset of the cell inside the source, applied from the target's top-left cell.
                var copy = first.CellRight(cell.Address.ColumnNumber - source.RangeAddress.FirstAddress.ColumnNumber)
                    .CellBelow(cell.Address.RowNumber - source.RangeAddress.FirstAddress.RowNumber);
                if (args.Paste == PasteMode.Values)
                {
                    // Copies the cached result, so a formula cell pastes as its last computed
                    // value.
                    copy.Value = cell.CachedValue;
                }
                else
                {
                    copy.Style = cell.Style;
                }
            }
        }

        var last = first.CellRight(source.ColumnCount() - 1).CellBelow(source.RowCount() - 1);
        call.Changed(target.Name, $"{first.Address}:{last.Address}", $"copied {ExcelSchema.Snake(args.Paste)}");
        return null;
    }
}
