using System.Text.Json;
using System.Text.Json.Serialization;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

// Shared across most Excel tools (the first positional is the workbook path).
public class WorkbookArgs
{
    /// <summary>
    /// This has no JsonPropertyName attribute. The snake_case policy of ExcelJsonContext gives it
    /// the JSON name "path", matching the explicit names in the other classes.
    /// </summary>
    public required string Path { get; init; }
}

/// <summary>
/// Explicit JsonPropertyName attributes override the naming policy. Renaming a C# property
/// therefore leaves the JSON name unchanged.
/// </summary>
public class DescribeSheetArgs
{
    [JsonPropertyName("path")]
    public required string Path { get; init; }

    [JsonPropertyName("sheet")]
    public string? Sheet { get; init; }
}

public class ReadRangeArgs
{
    [JsonPropertyName("path")]
    public required string Path { get; init; }

    [JsonPropertyName("range")]
    public required string Range { get; init; }

    [JsonPropertyName("sheet")]
    public string? Sheet { get; init; }

    [JsonPropertyName("include_formulas")]
    public bool IncludeFormulas { get; init; }

    /// <summary>
    /// When absent from the JSON, this and MaxCols deserialize as 0.
    /// </summary>
    [JsonPropertyName("max_rows")]
    public int MaxRows { get; init; }

    [JsonPropertyName("max_cols")]
    public int MaxCols { get; init; }
}

/// <summary>
/// These names come from the snake_case policy. For example, MatchCase becomes "match_case" and
/// MaxResults becomes "max_results". Renaming a property here changes the JSON name.
/// </summary>
public class FindCellsArgs : WorkbookArgs
{
    /// <summary>
    /// A required property that is missing from the JSON makes deserialization throw.
    /// </summary>
    public required string Query { get; init; }

    public string? Sheet { get; init; }

    public string? Range { get; init; }

    public bool MatchCase { get; init; }

    public bool WholeCell { get; init; }

    public bool Regex { get; init; }

    /// <summary>
    /// This is the only settable property, so it can be changed after deserialization.
    /// </summary>
    public int MaxResults { get; set; }
}

// A scalar value for a cell write: strings are escaped XML text, numbers/booleans are emitted
// natively, null clears the cell. A union isn't expressible in the source generator, so at the
// tool's input boundary a JsonElement is converted onto this type (CellValue.FromJsonElement).
[JsonConverter(typeof(CellValueJsonConverter))]
public readonly struct CellValue
{
    /// <summary>
    /// Holds null, string, bool, or one of the numeric types that IsNumber accepts. Every other
    /// member reads the kind from this field's runtime type.
    /// </summary>
    private readonly object? _value;

    private CellValue(object? value) => _value = value;

    /// <summary>
    /// A single shared null-valued instance. The converter returns it for JSON null, and writing it
    /// emits null, which clears the cell.
    /// </summary>
    public static CellValue Empty { get; } = new(null);

    /// <summary>
    /// Of accepts any object. Write sends anything that is not empty, string or bool to AsNumber,
    /// so pass only the scalar types tested below.
    /// </summary>
    public static CellValue Of(object? value) => new(value);

    public bool IsEmpty => _value is null;

    public bool IsString => _value is string;

    /// <summary>
    /// The As* accessors cast without checking, so call the matching Is* first. A wrong kind throws
    /// InvalidCastException.
    /// </summary>
    public string AsString() => (string)_value!;

    public bool IsBool => _value is bool;

    public bool AsBool() => (bool)_value!;

    /// <summary>
    /// These are the numeric types the type accepts. FromJsonElement and the converter only ever
    /// produce long or double.
    /// </summary>
    public bool IsNumber => _value is double or int or long or decimal or float;

    /// <summary>
    /// Every number is widened to double when written. A long above 2^53, such as 9007199254740993,
    /// comes back as 9007199254740992.
    /// </summary>
    public double AsNumber() => _value is float f ? f : Convert.ToDouble(_value);

    /// <summary>Converts a JSON element (from the manifest dispatch) onto the writable scalar types.</summary>
    public static CellValue FromJsonElement(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Null => Empty,
        JsonValueKind.True => new(true),
        JsonValueKind.False => new(false),
        JsonValueKind.Number => element.TryGetInt64(out long l) ? new(l) : new(element.GetDouble()),
        JsonValueKind.String => new(element.GetString()!),
        _ => throw new ArgumentException($"Unsupported cell value type: {element.ValueKind}.")
    };
}

/// <summary>
/// Lets CellValue appear directly in the generated context, for example inside
/// WriteRangeArgs.Values. It accepts the same token kinds as FromJsonElement.
/// </summary>
internal sealed class CellValueJsonConverter : JsonConverter<CellValue>
{
    /// <summary>
    /// Arrays and objects fall through to the default case and fail the whole deserialization with
    /// JsonException.
    /// </summary>
    public override CellValue Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.Null:
                return CellValue.Empty;
            case JsonTokenType.True:
                return CellValue.Of(true);
            case JsonTokenType.False:
                return CellValue.Of(false);
            case JsonTokenType.String:
                // A String token never yields null from GetString, so IsString holds for this
                // value.
                return CellValue.Of(reader.GetString());
            case JsonTokenType.Number:
                // Whole numbers that fit Int64 stay long, so 42 stays 42. Values like 3.5 or 1e300
                // become double.
                return reader.TryGetInt64(out long l) ? CellValue.Of(l) : CellValue.Of(reader.GetDouble());
            default:
                throw new JsonException("Unsupported cell value type.");
        }
    }

    /// <summary>
    /// The tests run in this order because the final branch treats whatever is left as a number.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, CellValue value, JsonSerializerOptions options)
    {
        if (value.IsEmpty)
        {
            writer.WriteNullValue();
        }
        else if (value.IsString)
        {
            writer.WriteStringValue(value.AsString());
        }
        else if (value.IsBool)
        {
            writer.WriteBooleanValue(value.AsBool());
        }
        else
        {
            writer.WriteNumberValue(value.AsNumber());
        }
    }
}

/// <summary>
/// Values is a list of rows, each a list of cells. A null entry in the JSON becomes CellValue.Empty
/// rather than a null reference.
/// </summary>
public class WriteRangeArgs
{
    [JsonPropertyName("path")]
    public required string Path { get; init; }

    [JsonPropertyName("range")]
    public required string Range { get; init; }

    [JsonPropertyName("values")]
    public required List<List<CellValue>> Values { get; init; }

    [JsonPropertyName("sheet")]
    public string? Sheet { get; init; }

    [JsonPropertyName("interpret_formulas")]
    public bool InterpretFormulas { get; init; }

    /// <summary>
    /// Plain bools such as DryRun and Overwrite default to false when omitted, so callers must opt
    /// in.
    /// </summary>
    [JsonPropertyName("dry_run")]
    public bool DryRun { get; init; }

    [JsonPropertyName("save_as")]
    public string? SaveAs { get; init; }

    [JsonPropertyName("overwrite")]
    public bool Overwrite { get; init; }
}

public class ClearRangeArgs
{
    [JsonPropertyName("path")]
    public required string Path { get; init; }

    [JsonPropertyName("range")]
    public required string Range { get; init; }

    [JsonPropertyName("sheet")]
    public string? Sheet { get; init; }

    [JsonPropertyName("values")]
    public bool Values { get; init; }

    [JsonPropertyName("formats")]
    public bool Formats { get; init; }

    [JsonPropertyName("dry_run")]
    public bool DryRun { get; init; }

    [JsonPropertyName("save_as")]
    public string? SaveAs { get; init; }

    [JsonPropertyName("overwrite")]
    public bool Overwrite { get; init; }
}

public class CopyRangeArgs
{
    [JsonPropertyName("path")]
    public required string Path { get; init; }

    [JsonPropertyName("src_range")]
    public required string SourceRange { get; init; }

    [JsonPropertyName("dst_range")]
    public required string DestinationRange { get; init; }

    [JsonPropertyName("src_sheet")]
    public string? SourceSheet { get; init; }

    [JsonPropertyName("dst_sheet")]
    public string? DestinationSheet { get; init; }

    [JsonPropertyName("paste_type")]
    public string? PasteType { get; init; }

    [JsonPropertyName("transpose")]
    public bool Transpose { get; init; }

    [JsonPropertyName("dry_run")]
    public bool DryRun { get; init; }

    [JsonPropertyName("save_as")]
    public string? SaveAs { get; init; }

    [JsonPropertyName("overwrite")]
    public bool Overwrite { get; init; }
}

/// <summary>
/// This class has no save_as, unlike the other write argument classes.
/// </summary>
public class CreateWorkbookArgs
{
    [JsonPropertyName("path")]
    public required string Path { get; init; }

    [JsonPropertyName("sheets")]
    public List<string>? Sheets { get; init; }

    [JsonPropertyName("overwrite")]
    public bool Overwrite { get; init; }

    [JsonPropertyName("dry_run")]
    public bool DryRun { get; init; }
}

public class CreateSheetArgs
{
    [JsonPropertyName("path")]
    public required string Path { get; init; }

    [JsonPropertyName("name")]
    public string? Name { get; init; }

    [JsonPropertyName("position")]
    public int? Position { get; init; }

    [JsonPropertyName("dry_run")]
    public bool DryRun { get; init; }

    [JsonPropertyName("save_as")]
    public string? SaveAs { get; init; }

    [JsonPropertyName("overwrite")]
    public bool Overwrite { get; init; }
}

public class SheetArgs
{
    [JsonPropertyName("path")]
    public required string Path { get; init; }

    [JsonPropertyName("sheet")]
    public string? Sheet { get; init; }

    [JsonPropertyName("dry_run")]
    public bool DryRun { get; init; }

    [JsonPropertyName("save_as")]
    public string? SaveAs { get; init; }

    [JsonPropertyName("overwrite")]
    public bool Overwrite { get; init; }
}

public class RenameSheetArgs
{
    [JsonPropertyName("path")]
    public required string Path { get; init; }

    [JsonPropertyName("new_name")]
    public required string NewName { get; init; }

    [JsonPropertyName("sheet")]
    public string? Sheet { get; init; }

    [JsonPropertyName("dry_run")]
    public bool DryRun { get; init; }

    [JsonPropertyName("save_as")]
    public string? SaveAs { get; init; }

    [JsonPropertyName("overwrite")]
    public bool Overwrite { get; init; }
}

public class CopySheetArgs
{
    [JsonPropertyName("path")]
    public required string Path { get; init; }

    [JsonPropertyName("src_sheet")]
    public string? SourceSheet { get; init; }

    [JsonPropertyName("new_name")]
    public string? NewName { get; init; }

    [JsonPropertyName("position")]
    public int? Position { get; init; }

    [JsonPropertyName("dry_run")]
    public bool DryRun { get; init; }

    [JsonPropertyName("save_as")]
    public string? SaveAs { get; init; }

    [JsonPropertyName("overwrite")]
    public bool Overwrite { get; init; }
}

public class ShiftArgs
{
    [JsonPropertyName("path")]
    public required string Path { get; init; }

    [JsonPropertyName("range")]
    public required string Range { get; init; }

    [JsonPropertyName("shift")]
    public required string Shift { get; init; }

    [JsonPropertyName("sheet")]
    public string? Sheet { get; init; }

    [JsonPropertyName("dry_run")]
    public bool DryRun { get; init; }

    [JsonPropertyName("save_as")]
    public string? SaveAs { get; init; }

    [JsonPropertyName("overwrite")]
    public bool Overwrite { get; init; }
}

public class ReplaceCellsArgs
{
    [JsonPropertyName("path")]
    public required string Path { get; init; }

    [JsonPropertyName("search")]
    public required string Search { get; init; }

    [JsonPropertyName("replace")]
    public required string Replace { get; init; }

    [JsonPropertyName("sheet")]
    public string? Sheet { get; init; }

    [JsonPropertyName("range")]
    public string? Range { get; init; }

    [JsonPropertyName("match_case")]
    public bool MatchCase { get; init; }

    [JsonPropertyName("regex")]
    public bool Regex { get; init; }

    [JsonPropertyName("dry_run")]
    public bool DryRun { get; init; }

    [JsonPropertyName("save_as")]
    public string? SaveAs { get; init; }

    [JsonPropertyName("overwrite")]
    public bool Overwrite { get; init; }
}

public class SortRangeArgs
{
    [JsonPropertyName("path")]
    public required string Path { get; init; }

    [JsonPropertyName("range")]
    public required string Range { get; init; }

    [JsonPropertyName("by")]
    public required string By { get; init; }

    [JsonPropertyName("sheet")]
    public string? Sheet { get; init; }

    [JsonPropertyName("descending")]
    public bool Descending { get; init; }

    [JsonPropertyName("numeric")]
    public bool Numeric { get; init; }

    [JsonPropertyName("ignore_case")]
    public bool IgnoreCase { get; init; }

    [JsonPropertyName("has_header")]
    public bool HasHeader { get; init; }

    [JsonPropertyName("dry_run")]
    public bool DryRun { get; init; }

    [JsonPropertyName("save_as")]
    public string? SaveAs { get; init; }

    [JsonPropertyName("overwrite")]
    public bool Overwrite { get; init; }
}

public class TransformRangeArgs
{
    [JsonPropertyName("path")]
    public required string Path { get; init; }

    [JsonPropertyName("range")]
    public required string Range { get; init; }

    [JsonPropertyName("fn")]
    public required string Fn { get; init; }

    [JsonPropertyName("sheet")]
    public string? Sheet { get; init; }

    [JsonPropertyName("arg")]
    public string? Arg { get; init; }

    [JsonPropertyName("suffix")]
    public bool Suffix { get; init; }

    [JsonPropertyName("new_text")]
    public bool NewText { get; init; }

    [JsonPropertyName("dry_run")]
    public bool DryRun { get; init; }

    [JsonPropertyName("save_as")]
    public string? SaveAs { get; init; }

    [JsonPropertyName("overwrite")]
    public bool Overwrite { get; init; }
}

public class ImportCsvArgs
{
    [JsonPropertyName("path")]
    public required string Path { get; init; }

    [JsonPropertyName("csv")]
    public required string Csv { get; init; }

    [JsonPropertyName("sheet")]
    public string? Sheet { get; init; }

    [JsonPropertyName("range")]
    public string? Range { get; init; }

    [JsonPropertyName("delimiter")]
    public string? Delimiter { get; init; }

    [JsonPropertyName("interpret_formulas")]
    public bool InterpretFormulas { get; init; }

    [JsonPropertyName("dry_run")]
    public bool DryRun { get; init; }

    [JsonPropertyName("save_as")]
    public string? SaveAs { get; init; }

    [JsonPropertyName("overwrite")]
    public bool Overwrite { get; init; }
}

public class ExportCsvArgs
{
    [JsonPropertyName("path")]
    public required string Path { get; init; }

    [JsonPropertyName("sheet")]
    public string? Sheet { get; init; }

    [JsonPropertyName("range")]
    public string? Range { get; init; }

    [JsonPropertyName("delimiter")]
    public string? Delimiter { get; init; }

    [JsonPropertyName("include_formulas")]
    public bool IncludeFormulas { get; init; }
}
