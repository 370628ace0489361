using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;

using ClosedXML.Excel;

using BridaVan.Tools;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// The sheets write tools. Errors for a name that is taken list the existing sheets.
/// </summary>
internal static class SheetsArea
{
    private const string DefaultSheetName = "Sheet1";

    public static IEnumerable<Tool> Actions(ExcelFiles files) => [
        new ExcelAction<CreateWorkbookArgs>(files, ExcelActionKind.Create,
            "create_workbook", "Create a new, empty workbook.",
            ExcelJsonContext.Default.CreateWorkbookArgs, CreateWorkbook),
        new ExcelAction<CreateSheetArgs>(files, ExcelActionKind.Write,
            "create_sheet", "Add an empty sheet.",
            ExcelJsonContext.Default.CreateSheetArgs, (call, args) => AddSheet(call, args.Name, args.Position)),
        new ExcelAction<RenameSheetArgs>(files, ExcelActionKind.Write,
            "rename_sheet", "Rename a sheet.",
            ExcelJsonContext.Default.RenameSheetArgs, RenameSheet),
        new ExcelAction<CopySheetArgs>(files, ExcelActionKind.Write,
            "copy_sheet", "Copy a sheet with its contents and formats.",
            ExcelJsonContext.Default.CopySheetArgs, CopySheet),
        new ExcelAction<SheetArgs>(files, ExcelActionKind.Write,
            "delete_sheet", "Delete a sheet. The last sheet of a workbook cannot be deleted.",
            ExcelJsonContext.Default.SheetArgs, DeleteSheet),
        new ExcelAction<ShiftArgs>(files, ExcelActionKind.Write,
            "insert_rows_or_columns", "Insert empty rows above, or empty columns left of, a 1-based index. Cells below or to the right move.",
            ExcelJsonContext.Default.ShiftArgs, (call, args) => Shift(call, args, true)),
        new ExcelAction<ShiftArgs>(files, ExcelActionKind.Write,
            "delete_rows_or_columns", "Delete rows or columns, starting at a 1-based index. Cells below or to the right move up or left.",
            ExcelJsonContext.Default.ShiftArgs, (call, args) => Shift(call, args, false))
    ];

    private static System.Text.Json.Nodes.JsonObject? CreateWorkbook(ExcelCall call, CreateWorkbookArgs args) {
        // A null or empty list falls back to one default sheet, so a new workbook never ends up
        // with zero sheets.
        IReadOnlyList<string> names = args.Sheets is { Count: > 0 }
            ? args.Sheets
            : [DefaultSheetName];
        // Each name goes through the duplicate check in AddSheet. A repeated name throws partway,
        // after the earlier sheets were already added.
        foreach (string name in names) AddSheet(call, name, null);
        call.Changed("", "", "created workbook");
        return null;
    }

    private static System.Text.Json.Nodes.JsonObject? AddSheet(ExcelCall call, string name, int? position) {
        if (call.Workbook.TryGetWorksheet(name, out _))
            throw new ExcelToolException($"Sheet '{name}' already exists. Existing: {call.SheetNames()}");
        int sheetCount = call.Workbook.Worksheets.Count;
        // With no position the sheet is appended. The allowed range is 1 to count+1: with 3
        // sheets, 1 to 4 is allowed, and 4 means last.
        int target = position ?? sheetCount + 1;

        if (target < 1 || target > sheetCount + 1)
            throw new ExcelToolException($"Position {target} is out of range. Use 1 to {sheetCount + 1}.");
        call.Workbook.AddWorksheet(name, target);
        call.Changed(name, "", "created sheet");
        return null;
    }

    private static System.Text.Json.Nodes.JsonObject? RenameSheet(ExcelCall call, RenameSheetArgs args) {
        IXLWorksheet sheet = call.Sheet(args.Sheet);
        // The source is looked up first, so a missing sheet is reported before a taken name.
        // Passing the sheet's own name as NewName also throws here.
        if (call.Workbook.TryGetWorksheet(args.NewName, out _))
            throw new ExcelToolException($"Sheet '{args.NewName}' already exists. Existing: {call.SheetNames()}");
        // The old name is read before the assignment so the change record can mention it.
        string oldName = sheet.Name;

        sheet.Name = args.NewName;
        call.Changed(args.NewName, "", $"renamed from {oldName}");
        return null;
    }

    private static System.Text.Json.Nodes.JsonObject? CopySheet(ExcelCall call, CopySheetArgs args) {
        IXLWorksheet source = call.Sheet(args.Sheet);
        if (call.Workbook.TryGetWorksheet(args.NewName, out _))
            throw new ExcelToolException($"Sheet '{args.NewName}' already exists. Existing: {call.SheetNames()}");
        // The copy is created before the position check, so the count already includes it. With 3
        // sheets before the copy, 1 to 4 is allowed. The default places it right after the source.
        IXLWorksheet copy = source.CopyTo(args.NewName);
        int target = args.Position ?? source.Position + 1;

        if (target < 1 || target > call.Workbook.Worksheets.Count)
            throw new ExcelToolException($"Position {target} is out of range. Use 1 to {call.Workbook.Worksheets.Count}.");
        copy.Position = target;
        call.Changed(args.NewName, "", $"copied from {source.Name}");
        return null;
    }

    private static System.Text.Json.Nodes.JsonObject? DeleteSheet(ExcelCall call, SheetArgs args) {
        IXLWorksheet sheet = call.Sheet(args.Sheet);
        // Deletion is refused when only one sheet remains, even if it is the named one.
        if (call.Workbook.Worksheets.Count == 1)
            throw new ExcelToolException($"Sheet '{sheet.Name}' is the last sheet. A workbook needs at least one sheet.");
        // The name is captured before Delete, because the record of the change is written after
        // the sheet is gone.
        string name = sheet.Name;

        sheet.Delete();
        call.Changed(name, "", "deleted sheet");
        return null;
    }

    /// <summary>Inserts or deletes rows or columns. The <paramref name="insert"/> flag decides which.</summary>
    private static System.Text.Json.Nodes.JsonObject? Shift(ExcelCall call, ShiftArgs args, bool insert) {
        IXLWorksheet sheet = call.Sheet(args.Sheet);
        bool byRow = args.Kind == ShiftKind.Rows;
        int limit = byRow ? XLHelper.MaxRowNumber : XLHelper.MaxColumnNumber;

        // The last touched index must stay within the sheet. For rows the limit is 1,048,576:
        // index 1,048,576 with count 1 passes, and count 2 fails.
        if (args.Index < 1 || args.Count < 1 || args.Index + args.Count - 1 > limit)
            throw new ExcelToolException($"Index {args.Index} with count {args.Count} is out of range. {ExcelSchema.Snake(args.Kind)} run from 1 to {limit}.");
        // This is the inclusive end. Index 5 with count 3 gives 7, so rows 5, 6 and 7 are
        // affected.
        int last = args.Index + args.Count - 1;

        if (byRow) ShiftRows(sheet, args.Index, last, args.Count, insert);
        else ShiftColumns(sheet, args.Index, last, args.Count, insert);
        // The reported range uses A1 whole-row or whole-column form. Rows 5 to 7 give "5:7", and
        // columns 2 to 4 give "B:D".
        string range = byRow
            ? $"{args.Index}:{last}"
            : $"{XLHelper.GetColumnLetterFromNumber(args.Index)}:{XLHelper.GetColumnLetterFromNumber(last)}";
        call.Changed(sheet.Name, range, $"{(insert ? "inserted" : "deleted")} {ExcelSchema.Snake(args.Kind)}");
        return null;
    }

    private static void ShiftRows(IXLWorksheet sheet, int first, int last, int count, bool insert) {
        // Insert needs only the start row and the count. Delete removes the inclusive span first
        // to last.
        if (insert) sheet.Row(first).InsertRowsAbove(count);
        else sheet.Rows(first, last).Delete();
    }

    private static void ShiftColumns(IXLWorksheet sheet, int first, int last, int count, bool insert) {
        // Same split as for rows: insert goes before the first column, and delete removes first to
        // last.
        if (insert) sheet.Column(first).InsertColumnsBefore(count);
        else sheet.Columns(first, last).Delete();
    }
}

/// <summary>Arguments of <c>create_workbook</c>.</summary>
internal sealed record CreateWorkbookArgs : WriteArgs
{
    [Description("Names of the sheets to create, in order. Default one sheet 'Sheet1'.")]
    public IReadOnlyList<string>? Sheets { get; init; }
}

/// <summary>
/// <c>create_sheet</c>. <see cref="Position"/> is 1-based.
/// </summary>
internal sealed record CreateSheetArgs : WriteArgs
{
    [Description("Name of the new sheet.")]
    public required string Name { get; init; }
    [Description("1-based position. Default: after the last sheet.")]
    public int? Position { get; init; }
}

/// <summary>Arguments of <c>delete_sheet</c>.</summary>
internal sealed record SheetArgs : WriteArgs
{
    [Description("Worksheet name, exactly as describe_workbook lists it.")]
    public required string Sheet { get; init; }
}

/// <summary>Arguments of <c>rename_sheet</c>.</summary>
internal sealed record RenameSheetArgs : WriteArgs
{
    [Description("Worksheet name, exactly as describe_workbook lists it.")]
    public required string Sheet { get; init; }
    [Description("The new name.")]
    public required string NewName { get; init; }
}
