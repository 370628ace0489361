using System.ComponentModel;
using System.Text.Json.Serialization;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// Base for tool arguments that take a workbook path. Path is `required`, so System.Text.Json
/// rejects a payload that lacks "path" before any tool code runs.
/// </summary>
public class WorkbookArgs
{
    [Description("Path to the .xlsx workbook.")]
    public required string Path { get; init; }
}

/// <summary>
/// Shared base for mutating tools. Its members appear on the wire with derived ones, so renaming
/// one here renames "dry_run", "save_as" or "overwrite" for every subclass.
/// </summary>
public class WriteArgs : WorkbookArgs
{
    [Description("If true, describe the mutation without applying it.")]
    public bool DryRun { get; init; }

    [Description("Optional output path; omit to rewrite the source in place.")]
    public string? SaveAs { get; init; }

    [BoolParamDescription(false)]
    public bool Overwrite { get; init; }
}

public sealed class DescribeSheetArgs
{
    [Description("Path to the .xlsx workbook.")]
    public required string Path { get; init; }

    [Description("Sheet whose used range should be described (header row, column types, sample rows).")]
    public required string Sheet { get; init; }
}

public sealed class ReadRangeArgs
{
    [Description("Path to the .xlsx workbook.")]
    public required string Path { get; init; }

    [Description("Sheet to read cells from.")]
    public required string Sheet { get; init; }

    [Description("A1-style range (e.g., \"A1:F20\"). Must include at least one cell.")]
    public required string Range { get; init; }
}

public sealed class FindCellsArgs
{
    [Description("Path to the .xlsx workbook.")]
    public required string Path { get; init; }

    [Description("Plain string or regex pattern. Matched case-insensitively unless match_case is true.")]
    public required string Pattern { get; init; }

    [Description("If true, treat pattern as a .NET regex; otherwise substring search.")]
    public bool Regex { get; init; }

    [Description("If true, case-sensitive matching.")]
    public bool MatchCase { get; init; }

    [Description("Optional sheet name to restrict the search; omit to search every sheet.")]
    public string? Sheet { get; init; }
}

public sealed class WriteRangeArgs
{
    [Description("Path to the .xlsx workbook.")]
    public required string Path { get; init; }

    [Description("Sheet to write to.")]
    public required string Sheet { get; init; }

    /// <summary>
    /// Only the anchor is given here. The extent comes from CellsJson, so "B5" with a 3x2 array
    /// covers B5:C7.
    /// </summary>
    [Description("Top-left cell of the write region (e.g., \"B5\"). Width/height are derived from the cells array.")]
    public required string StartCell { get; init; }

    /// <summary>
    /// Carried as a JSON-encoded string, not a nested array, so this context never types the grid.
    /// It reaches the tool as raw text under "cells_json" and still has to be parsed there.
    /// </summary>
    [Description("2-D array of JSON scalars / null, indexed [row][col]. Each row's length must match the others.")]
    public required string CellsJson { get; init; }

    [BoolParamDescription(true)]
    public bool? Overwrite { get; init; }

    [Description("If true, skip empty cells in the input rather than clearing the target.")]
    public bool Clear { get; init; }

    [Description("If true, describe the mutation without applying it.")]
    public bool DryRun { get; init; }

    [Description("Optional output path; omit to rewrite the source in place.")]
    public string? SaveAs { get; init; }
}

public sealed class ClearRangeArgs
{
    [Description("Path to the .xlsx workbook.")]
    public required string Path { get; init; }

    [Description("Sheet containing the cells to clear.")]
    public required string Sheet { get; init; }

    [Description("A1-style range to clear (e.g., \"B5:D8\").")]
    public required string Range { get; init; }

    [Description("If true, describe the mutation without applying it.")]
    public bool DryRun { get; init; }

    [Description("Optional output path; omit to rewrite the source in place.")]
    public string? SaveAs { get; init; }
}

public sealed class CopyRangeArgs
{
    [Description("Path to the .xlsx workbook.")]
    public required string Path { get; init; }

    [Description("Source sheet.")]
    public required string SourceSheet { get; init; }

    [Description("Source A1-style range.")]
    public required string SourceRange { get; init; }

    [Description("Top-left cell of the paste region on the destination sheet.")]
    public required string TargetCell { get; init; }

    /// <summary>
    /// Null means the paste lands on SourceSheet.
    /// </summary>
    [Description("Optional destination sheet; defaults to the source sheet.")]
    public string? TargetSheet { get; init; }

    [BoolParamDescription(true)]
    public bool? Overwrite { get; init; }

    [Description("If true, also copy source formatting, not just values.")]
    public bool Formatting { get; init; }

    [Description("If true, describe the mutation without applying it.")]
    public bool DryRun { get; init; }

    [Description("Optional output path; omit to rewrite the source in place.")]
    public string? SaveAs { get; init; }
}

public sealed class CreateWorkbookArgs
{
    [Description("Where the new .xlsx file should live.")]
    public required string Path { get; init; }

    /// <summary>
    /// Null means the tool falls back to its own default title.
    /// </summary>
    [Description("Title of the initial worksheet. Defaults to \"Sheet1\".")]
    public string? Sheet { get; init; }
}

public sealed class CreateSheetArgs
{
    [Description("Path to the .xlsx workbook.")]
    public required string Path { get; init; }

    [Description("Name of the new worksheet (must not already exist).")]
    public required string Sheet { get; init; }
}

public sealed class SheetArgs
{
    [Description("Path to the .xlsx workbook.")]
    public required string Path { get; init; }

    [Description("Sheet to delete.")]
    public required string Sheet { get; init; }
}

public sealed class RenameSheetArgs
{
    [Description("Path to the .xlsx workbook.")]
    public required string Path { get; init; }

    [Description("Current name of the sheet.")]
    public required string Sheet { get; init; }

    [Description("New name (must be valid and unused).")]
    public required string NewName { get; init; }
}

public sealed class CopySheetArgs
{
    [Description("Path to the .xlsx workbook.")]
    public required string Path { get; init; }

    [Description("Name of the sheet to copy.")]
    public required string Sheet { get; init; }

    [Description("Title for the new worksheet (must not already exist).")]
    public required string NewName { get; init; }
}

public sealed class ShiftArgs
{
    [Description("Path to the .xlsx workbook.")]
    public required string Path { get; init; }

    [Description("Sheet to edit.")]
    public required string Sheet { get; init; }

    /// <summary>
    /// Free text. The same field accepts either a bare 1-based index or an A1 range, so a parser
    /// must handle both forms.
    /// </summary>
    [Description("Where to insert/delete: one 1-based row or column, or an A1-style range anchored at one axis.")]
    public required string At { get; init; }

    /// <summary>
    /// Only the four literal direction strings are described. Nothing here restricts the value.
    /// </summary>
    [Description("Shift direction: \"down\" or \"up\" for rows; \"right\" or \"left\" for columns.")]
    public required string Direction { get; init; }

    /// <summary>
    /// Null and 0 are both described as "no columns", so callers cannot use 0 to mean anything
    /// else.
    /// </summary>
    [Description("Columns to insert or delete; omit (or 0) to leave the grid horizontal.")]
    public int? Columns { get; init; }

    /// <summary>
    /// Same rule as Columns: null and 0 both mean no vertical shift.
    /// </summary>
    [Description("Rows to insert or delete; omit (or 0) to leave the grid vertical.")]
    public int? Rows { get; init; }

    [Description("If true, describe how the grid will shift without applying it.")]
    public bool DryRun { get; init; }

    [Description("Optional output path; omit to rewrite the source in place.")]
    public string? SaveAs { get; init; }
}

/// <summary>
/// Inherits Path, DryRun, SaveAs and Overwrite from WriteArgs. Those names must stay in step with
/// the write tools that declare them directly.
/// </summary>
public sealed class ReplaceCellsArgs : WriteArgs
{
    [Description("Plain string or regex pattern to find (case-insensitive unless match_case is true).")]
    public required string Find { get; init; }

    [Description("Replacement text.")]
    public required string Replace { get; init; }

    /// <summary>
    /// Null widens the replacement to every sheet in the workbook.
    /// </summary>
    [Description("Optional sheet name to restrict the replacement; omit to replace across every sheet.")]
    public string? Sheet { get; init; }

    /// <summary>
    /// Takes a single cell or a span, and applies only within the sheet selection above.
    /// </summary>
    [Description("Optional A1-style range (\"B5\" or \"B5:D8\") to restrict the replacement within the sheet.")]
    public string? Range { get; init; }

    [BoolParamDescription(false)]
    public bool MatchCase { get; init; }

    [BoolParamDescription(false)]
    public bool WholeCell { get; init; }

    [BoolParamDescription(false)]
    public bool Regex { get; init; }
}

public sealed class SortRangeArgs
{
    [Description("Path to the .xlsx workbook.")]
    public required string Path { get; init; }

    [Description("Sheet containing the range to sort.")]
    public required string Sheet { get; init; }

    [Description("A1-style range to sort in place (e.g., \"A1:F20\").")]
    public required string Range { get; init; }

    /// <summary>
    /// Counts from the range's first column, not column A. In C3:F9, a Column of 2 sorts by D.
    /// </summary>
    [Description("1-based column within the range to sort by.")]
    public required int Column { get; init; }

    [Description("If true, sort descending; default ascending.")]
    public bool Descending { get; init; }

    [Description("Whether the first row of the range is a header (kept in place).")]
    [DefaultValue(true)]
    public bool Header { get; init; } = true;

    [Description("If true, describe the mutation without applying it.")]
    public bool DryRun { get; init; }

    [Description("Optional output path; omit to rewrite the source in place.")]
    public string? SaveAs { get; init; }
}

public sealed class TransformRangeArgs
{
    [Description("Path to the .xlsx workbook.")]
    public required string Path { get; init; }

    [Description("Sheet containing the range to transform.")]
    public required string Sheet { get; init; }

    [Description("A1-style range to transform in place.")]
    public required string Range { get; init; }

    /// <summary>
    /// Only some transforms read the extra arguments: Decimals goes with round and fixed, Words
    /// with normalize_case.
    /// </summary>
    [Description("Transform to apply: trim, lower, upper, title, round (decimals), fixed (decimals), normalize_case (words), or none.")]
    public required string Transform { get; init; }

    [Description("Round target: round half-up, fixed two decimals, or none.")]
    [DefaultValue(0)]
    public int? Decimals { get; init; }

    [BoolParamDescription(false)]
    public bool Words { get; init; }

    [Description("If true, describe the mutation without applying it.")]
    public bool DryRun { get; init; }

    [Description("Optional output path; omit to rewrite the source in place.")]
    public string? SaveAs { get; init; }
}

public sealed class ImportCsvArgs
{
    [Description("Path to the .xlsx workbook.")]
    public required string Path { get; init; }

    [Description("Sheet to import values into.")]
    public required string Sheet { get; init; }

    /// <summary>
    /// The extension only shapes a title hint, so a CSV with another extension is still read.
    /// </summary>
    [Description("Source CSV file path. The .csv extension is checked only as a sheet-title hint, not enforced.")]
    public required string CsvPath { get; init; }

    /// <summary>
    /// Null means A1. The imported width and height follow the CSV's shape.
    /// </summary>
    [Description("Top-left cell where CSV rows begin (e.g. \"B3\"). Defaults to A1. Widths are derived from the CSV.")]
    public string? Cell { get; init; }

    [BoolParamDescription(false)]
    public bool Overwrite { get; init; }

    [BoolParamDescription(false)]
    public bool Clear { get; init; }

    [Description("If true, describe the mutation without applying it.")]
    public bool DryRun { get; init; }

    [Description("Optional output path; omit to rewrite the source in place.")]
    public string? SaveAs { get; init; }
}

public sealed class ExportCsvArgs
{
    [Description("Path to the .xlsx workbook.")]
    public required string Path { get; init; }

    [Description("Sheet to export from.")]
    public required string Sheet { get; init; }

    [Description("A1-style range to export (e.g., \"A1:F20\"). Must include at least one cell.")]
    public required string Range { get; init; }

    [Description("Destination CSV file. A .csv extension is recommended but not enforced.")]
    public required string CsvPath { get; init; }

    [BoolParamDescription(true)]
    public bool Overwrite { get; init; }
}

public sealed class FormatRangeArgs
{
    [Description("Path to the .xlsx workbook.")]
    public required string Path { get; init; }

    [Description("Sheet containing the cells to format.")]
    public required string Sheet { get; init; }

    [Description("A1-style range to format (e.g., \"A1:F20\").")]
    public required string Range { get; init; }

    /// <summary>
    /// Each nullable formatting field uses null for "leave unchanged", so false must stay distinct
    /// from omitted.
    /// </summary>
    [Description("Bold font toggle; omit to leave unchanged.")]
    public bool? Bold { get; init; }

    [Description("Italic font toggle; omit to leave unchanged.")]
    public bool? Italic { get; init; }

    /// <summary>
    /// A double, so fractional point sizes such as 14.5 round-trip.
    /// </summary>
    [Description("Font size in points (e.g., 12, 14.5).")]
    public double? FontSize { get; init; }

    /// <summary>
    /// Both the bare and the '#'-prefixed hex forms are described as accepted.
    /// </summary>
    [Description("Font color as hex (e.g., \"FF0000\" or \"#FF0000\"), or omit to leave unchanged.")]
    public string? FontColor { get; init; }

    [Description("Fill color as hex (e.g., \"FFFF00\" or \"#FFFF00\"), or omit to leave unchanged.")]
    public string? FillColor { get; init; }

    [Description("Number format string (e.g., \"0.00\", \"#,##0\", \"yyyy-mm-dd\"), or omit to leave unchanged.")]
    public string? NumberFormat { get; init; }

    [Description("Horizontal alignment: left|center|right|justify.")]
    public string? AlignH { get; init; }

    [Description("Vertical alignment: top|middle|bottom.")]
    public string? AlignV { get; init; }

    [Description("If true, describe the mutation without applying it.")]
    public bool DryRun { get; init; }

    [Description("Optional output path; omit to rewrite the source in place.")]
    public string? SaveAs { get; init; }
}

public sealed class MergeCellsArgs
{
    [Description("Path to the .xlsx workbook.")]
    public required string Path { get; init; }

    [Description("Sheet containing the cells to merge.")]
    public required string Sheet { get; init; }

    [Description("A1-style range to merge (e.g., \"A1:D1\").")]
    public required string Range { get; init; }

    [Description("If true, un-merge the range instead.")]
    public bool Split { get; init; }

    [Description("If true, describe the mutation without applying it.")]
    public bool DryRun { get; init; }

    [Description("Optional output path; omit to rewrite the source in place.")]
    public string? SaveAs { get; init; }
}

public sealed class SheetLayoutArgs
{
    [Description("Path to the .xlsx workbook.")]
    public required string Path { get; init; }

    [Description("Sheet whose layout (column widths, row heights, freeze panes, hidden flags, tab colour) to set.")]
    public required string Sheet { get; init; }

    /// <summary>
    /// Several width specs can be packed into one string, by letter or by 1-based number. The tool
    /// must split them on commas and colons.
    /// </summary>
    [Description("Width of one column: \"B:30\" (or 1-based \"2:30\"); repeat, comma-separate, or use \"A:B\"/\"A:Z\" for a range.")]
    public string? ColWidth { get; init; }

    [Description("Height of one row, in points: \"5:24\"; repeat, comma-separate, or use \"1:3\" for a range.")]
    public string? RowHeight { get; init; }

    /// <summary>
    /// Rows come first, then columns. "2,1" freezes two header rows and one header column.
    /// </summary>
    [Description("Frozen block size \"N,M\" (header rows then header columns). Pair with `at` to set the divider.")]
    public string? Freeze { get; init; }

    /// <summary>
    /// Null means the divider falls just after the Freeze block. For "2,1" that is B3.
    /// </summary>
    [Description("Where frozen panes divide: one 1-based row or column, or an A1-style range anchored at one axis. Defaults to the single cell after the `freeze` block.")]
    public string? At { get; init; }

    /// <summary>
    /// Goes out as "freeze_rows_count2", which is how the naming policy renders the digit suffix.
    /// Renaming the property changes the wire name.
    /// </summary>
    [Description("Toggle the header rows (`freeze` first arg) pinned while scrolling; omit to leave unchanged.")]
    public bool? FreezeRowsCount2 { get; init; }

    /// <summary>
    /// Wire name "freeze_cols_count2". Null leaves the column pin unchanged.
    /// </summary>
    [Description("Toggle the header columns (`freeze` second arg) pinned while scrolling; omit to leave unchanged.")]
    public bool? FreezeColsCount2 { get; init; }

    [Description("Comma-separated 1-based rows to show or hide; pair with hidden.")]
    public string? HideRows { get; init; }

    [Description("Comma-separated 1-based columns to show or hide; pair with hidden.")]
    public string? HideCols { get; init; }

    /// <summary>
    /// Null leaves visibility unchanged even when HideRows or HideCols are given. Those lists take
    /// effect only when this is set.
    /// </summary>
    [Description("Hidden state applied to hide_rows and hide_cols; omit to leave row/column visibility unchanged.")]
    public bool? Hidden { get; init; }

    [Description("New tab colour as a hex RGB string (e.g., \"FF0000\" or \"#00FF00\").")]
    public string? TabColor { get; init; }

    /// <summary>
    /// A plain bool. Its interplay with TabColor in the same call is left to the tool.
    /// </summary>
    [Description("Clear the sheet's tab colour, if one is set.")]
    public bool ClearTabColor { get; init; }

    [Description("Remove the freeze panes, if any.")]
    public bool Unfreeze { get; init; }

    [Description("If true, describe the mutation without applying it.")]
    public bool DryRun { get; init; }

    [Description("Optional output path; omit to rewrite the source in place.")]
    public string? SaveAs { get; init; }
}

public sealed class ConditionalFormatArgs
{
    [Description("Path to the .xlsx workbook.")]
    public required string Path { get; init; }

    [Description("Sheet containing the range to add a conditional-format rule to.")]
    public required string Sheet { get; init; }

    [Description("A1-style range the rule applies to (e.g., \"B2:F100\").")]
    public required string Range { get; init; }

    [Description("Rule kind: less_than | greater_than | equal_to | between | contains_text | is_number | is_text | is_date | is_blank | not_blank | color_scale.")]
    public required RuleType RuleType { get; init; }

    [Description("Fill colour applied when the rule matches, as hex (e.g. \"FFC7CE\"); omit for no fill.")]
    public string? Fill { get; init; }

    /// <summary>
    /// Min and Max are nullable so that rules needing only one bound can omit the other.
    /// </summary>
    [Description("Lower threshold for less_than / between; omit for the other rule kinds.")]
    public double? Min { get; init; }

    [Description("Upper threshold for greater_than / between; omit for the other rule kinds.")]
    public double? Max { get; init; }

    /// <summary>
    /// A string even for equal_to, so the comparison value is not forced to a number here.
    /// </summary>
    [Description("Comparison value for equal_to and substring matches for contains_text.")]
    public string? Text { get; init; }

    [BoolParamDescription(false)]
    public bool DryRun { get; init; }

    [Description("Optional output path; omit to rewrite the source in place.")]
    public string? SaveAs { get; init; }
}

public sealed class DataValidationArgs
{
    [Description("Path to the .xlsx workbook.")]
    public required string Path { get; init; }

    [Description("Sheet containing the range to constrain.")]
    public required string Sheet { get; init; }

    [Description("A1-style range the validation applies to (e.g., \"B2:B100\").")]
    public required string Range { get; init; }

    [Description("Validation rule: list | whole_number | decimal | length | date | time.")]
    public required string Rule { get; init; }

    /// <summary>
    /// Does double duty: list tokens for list rules, or a lower bound for the comparison rules. The
    /// tool must interpret it by Rule.
    /// </summary>
    [Description("List tokens for items or whole_number/decimal when list-like matching is wanted; minimum value otherwise.")]
    public string? Items { get; init; }

    /// <summary>
    /// Kept as a string so that date and time bounds fit alongside numbers.
    /// </summary>
    [Description("Maximum value for whole_number/decimal/length/date/time; omit for other rules.")]
    public string? Max { get; init; }

    [Description("Operator for whole_number/decimal/length/date/time: equal | not_equal | between | not_between | greater_than | greater_than_or_equal | less_than | less_than_or_equal; omit for list.")]
    public string? Op { get; init; }

    [Description("Drop any pre-existing validation on the range before adding this one.")]
    public bool Replace { get; init; }

    [Description("If true, describe the mutation without applying it.")]
    public bool DryRun { get; init; }

    [Description("Optional output path; omit to rewrite the source in place.")]
    public string? SaveAs { get; init; }
}

public sealed class TableArgs
{
    [Description("Path to the .xlsx workbook.")]
    public required string Path { get; init; }

    [Description("Sheet containing the range to promote (for action=create) or where a table lives (for action=delete).")]
    public required string Sheet { get; init; }

    /// <summary>
    /// Marked required, so "range" must be present even for delete, although delete ignores its
    /// value.
    /// </summary>
    [Description("A1-style range defining the new table's extent (required for create; omit for delete).")]
    public required string Range { get; init; }

    [Description("Operation: create | delete. Defaults to create.")]
    public string Action { get; init; } = "create";

    [Description("Name for the new table (defaults to the XlsxTableName auto-generated name). Ignored for delete.")]
    public string? Name { get; init; }

    [BoolParamDescription(true)]
    public bool Header { get; init; } = true;

    [Description("Table style preset: none | gray | blue | green | orange | red | purple | yellow | teal; omit to use the default.")]
    public string? Style { get; init; }

    [Description("Drop any pre-existing table on the range before creating (ignored for delete).")]
    public bool Replace { get; init; }

    [Description("If true, describe the mutation without applying it.")]
    public bool DryRun { get; init; }

    [Description("Optional output path; omit to rewrite the source in place.")]
    public string? SaveAs { get; init; }
}

/// <summary>
/// Inherits Path, DryRun, SaveAs and Overwrite from WriteArgs.
/// </summary>
public sealed class SetNameArgs : WriteArgs
{
    [Description("Defined-name identifier: letters, digits, dots, underscores, or backslashes; must start with a letter, '_', or '\\'.")]
    public required string Name { get; init; }

    /// <summary>
    /// When the sheet prefix is left off a range, the tool adds one. A value starting with '=' or
    /// plain text is taken as a literal.
    /// </summary>
    [Description("Refers-to target: an A1-style range (\"Sheet1!$A$1:$C$10\" or the bare range \"$A$1:$C$10\"; the sheet is added when omitted) or a literal value (\"=42\", \"text\").")]
    public required string RefersTo { get; init; }

    /// <summary>
    /// Null selects the workbook scope. Names with the same identifier can exist in each scope.
    /// </summary>
    [Description("Sheet to scope the name to; omit for the workbook-wide scope.")]
    public string? Sheet { get; init; }
}

public sealed class DeleteNameArgs
{
    [Description("Path to the .xlsx workbook.")]
    public required string Path { get; init; }

    [Description("Defined-name identifier to remove.")]
    public required string Name { get; init; }

    /// <summary>
    /// Must match the scope used when the name was set, or a different name is targeted.
    /// </summary>
    [Description("Sheet scope (omit for the workbook-wide scope).")]
    public string? Sheet { get; init; }

    [Description("If true, describe the mutation without applying it.")]
    public bool DryRun { get; init; }

    [Description("Optional output path; omit to rewrite the source in place.")]
    public string? SaveAs { get; init; }
}

public sealed class CellArgs
{
    [Description("Path to the .xlsx workbook.")]
    public required string Path { get; init; }

    [Description("Sheet that contains the cell.")]
    public required string Sheet { get; init; }

    [Description("Single cell address, e.g. \"K11\".")]
    public required string Cell { get; init; }
}

public sealed class SetNoteArgs
{
    [Description("Path to the .xlsx workbook.")]
    public required string Path { get; init; }

    [Description("Sheet containing the target cell.")]
    public required string Sheet { get; init; }

    [Description("A1-style cell address where the comment should be anchored.")]
    public required string Cell { get; init; }

    /// <summary>
    /// The separator is the two-character escape as written, as opposed to a raw newline.
    /// </summary>
    [Description("Comment text; newlines are separated by '\\n'.")]
    public required string Text { get; init; }

    /// <summary>
    /// A plain bool. With it set, Text is still required by the schema.
    /// </summary>
    [BoolParamDescription(false)]
    public bool ClearNote { get; init; }

    [BoolParamDescription(false)]
    public bool DryRun { get; init; }

    [Description("Optional output path; omit to rewrite the source in place.")]
    public string? SaveAs { get; init; }

    [BoolParamDescription(false)]
    public bool Overwrite { get; init; }
}

public sealed class InsertImageArgs
{
    [Description("Path to the .xlsx workbook.")]
    public required string Path { get; init; }

    [Description("Sheet to anchor the image on.")]
    public required string Sheet { get; init; }

    [Description("A1-style cell address whose top-left corner anchors the image.")]
    public required string Cell { get; init; }

    [Description("Path to a PNG or JPEG image file.")]
    public required string ImagePath { get; init; }

    /// <summary>
    /// Null keeps the image's intrinsic size. Width and Height are independent, so setting only one
    /// can change the aspect ratio.
    /// </summary>
    [Description("Rendered width in pixels; defaults to the image's own width.")]
    public int? Width { get; init; }

    [Description("Rendered height in pixels; defaults to the image's own height.")]
    public int? Height { get; init; }

    [Description("If true, describe the mutation without applying it.")]
    public bool DryRun { get; init; }

    [Description("Optional output path; omit to rewrite the source in place.")]
    public string? SaveAs { get; init; }

    [BoolParamDescription(false)]
    public bool Overwrite { get; init; }
}

public sealed class DeleteImageArgs
{
    [Description("Path to the .xlsx workbook.")]
    public required string Path { get; init; }

    [Description("Sheet to inspect.")]
    public required string Sheet { get; init; }

    /// <summary>
    /// The address need not hit an anchor exactly. The nearest anchor on Sheet is chosen.
    /// </summary>
    [Description("Single cell address, e.g. \"K30\". Resolved to the closest image anchor on the sheet.")]
    public required string Cell { get; init; }
}
