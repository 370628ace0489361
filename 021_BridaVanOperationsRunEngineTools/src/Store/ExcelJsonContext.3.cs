using System.Text.Json.Serialization;
using BridaVan.Extending.Actions;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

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
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower
)]
internal sealed partial class ExcelJsonContext : JsonSerializerContext;
