using System.Text.Json.Serialization;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

// One source-generated context for the Excel tool arguments. The default policy is
// snake_case both for serialization (output JSON stays consistent with input
// conventions) and deserialization.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower)]
[JsonSerializable(typeof(WorkbookArgs))]
[JsonSerializable(typeof(DescribeSheetArgs))]
[JsonSerializable(typeof(ReadRangeArgs))]
[JsonSerializable(typeof(FindCellsArgs))]
[JsonSerializable(typeof(WriteRangeArgs))]
[JsonSerializable(typeof(ClearRangeArgs))]
[JsonSerializable(typeof(CopyRangeArgs))]
[JsonSerializable(typeof(CreateWorkbookArgs))]
[JsonSerializable(typeof(CreateSheetArgs))]
[JsonSerializable(typeof(SheetArgs))]
[JsonSerializable(typeof(RenameSheetArgs))]
[JsonSerializable(typeof(CopySheetArgs))]
[JsonSerializable(typeof(ShiftArgs))]
[JsonSerializable(typeof(ReplaceCellsArgs))]
[JsonSerializable(typeof(SortRangeArgs))]
[JsonSerializable(typeof(TransformRangeArgs))]
[JsonSerializable(typeof(ImportCsvArgs))]
[JsonSerializable(typeof(ExportCsvArgs))]
[JsonSerializable(typeof(FormatRangeArgs))]
[JsonSerializable(typeof(MergeCellsArgs))]
[JsonSerializable(typeof(SheetLayoutArgs))]
[JsonSerializable(typeof(ConditionalFormatArgs))]
[JsonSerializable(typeof(DataValidationArgs))]
[JsonSerializable(typeof(TableArgs))]
[JsonSerializable(typeof(SetNameArgs))]
[JsonSerializable(typeof(DeleteNameArgs))]
[JsonSerializable(typeof(CellArgs))]
[JsonSerializable(typeof(SetNoteArgs))]
[JsonSerializable(typeof(InsertImageArgs))]
[JsonSerializable(typeof(DeleteImageArgs))]
internal sealed partial class ExcelJsonContext : JsonSerializerContext;
