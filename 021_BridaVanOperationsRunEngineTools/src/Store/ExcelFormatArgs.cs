using System.Text.Json.Serialization;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// Path comes from WorkbookArgs and gets its JSON name "path" from the naming policy, while the
/// properties below use explicit names.
/// </summary>
public class FormatRangeArgs : WorkbookArgs
{
    [JsonPropertyName("sheet")]
    public string? Sheet { get; init; }

    [JsonPropertyName("range")]
    public required string Range { get; init; }

    [JsonPropertyName("number_format")]
    public string? NumberFormat { get; init; }

    /// <summary>
    /// These nullable options are null when omitted, so an unset value can be told apart from an
    /// explicit false or 0.
    /// </summary>
    [JsonPropertyName("bold")]
    public bool? Bold { get; init; }

    [JsonPropertyName("italic")]
    public bool? Italic { get; init; }

    [JsonPropertyName("font_color")]
    public string? FontColor { get; init; }

    [JsonPropertyName("font_size")]
    public double? FontSize { get; init; }

    [JsonPropertyName("fill_color")]
    public string? FillColor { get; init; }

    /// <summary>
    /// HAlign, VAlign and Border are enum-typed. How their values read and write follows the enum
    /// types and any converters on them.
    /// </summary>
    [JsonPropertyName("h_align")]
    public HorizontalAlign? HAlign { get; init; }

    [JsonPropertyName("v_align")]
    public VerticalAlign? VAlign { get; init; }

    [JsonPropertyName("wrap_text")]
    public bool? WrapText { get; init; }

    [JsonPropertyName("border")]
    public BorderWeight? Border { get; init; }

    [JsonPropertyName("border_color")]
    public string? BorderColor { get; init; }

    [JsonPropertyName("dry_run")]
    public bool DryRun { get; init; }

    [JsonPropertyName("save_as")]
    public string? SaveAs { get; init; }

    [JsonPropertyName("overwrite")]
    public bool Overwrite { get; init; }
}

public class MergeCellsArgs
{
    [JsonPropertyName("path")]
    public required string Path { get; init; }

    [JsonPropertyName("range")]
    public required string Range { get; init; }

    [JsonPropertyName("sheet")]
    public string? Sheet { get; init; }

    [JsonPropertyName("unmerge")]
    public bool Unmerge { get; init; }

    [JsonPropertyName("dry_run")]
    public bool DryRun { get; init; }

    [JsonPropertyName("save_as")]
    public string? SaveAs { get; init; }

    [JsonPropertyName("overwrite")]
    public bool Overwrite { get; init; }
}

public class SheetLayoutArgs
{
    [JsonPropertyName("path")]
    public required string Path { get; init; }

    [JsonPropertyName("sheet")]
    public string? Sheet { get; init; }

    /// <summary>
    /// Both FreezeRows and FreezeCols are nullable, so omitting one differs from sending 0.
    /// </summary>
    [JsonPropertyName("freeze_rows")]
    public int? FreezeRows { get; init; }

    [JsonPropertyName("freeze_cols")]
    public int? FreezeCols { get; init; }

    [JsonPropertyName("freeze_range")]
    public string? FreezeRange { get; init; }

    [JsonPropertyName("unfreeze")]
    public bool Unfreeze { get; init; }

    [JsonPropertyName("autosize")]
    public bool Autosize { get; init; }

    [JsonPropertyName("autofilter_range")]
    public string? AutofilterRange { get; init; }

    /// <summary>
    /// Gridlines is nullable bool, so omitting it differs from sending false.
    /// </summary>
    [JsonPropertyName("gridlines")]
    public bool? Gridlines { get; init; }

    [JsonPropertyName("dry_run")]
    public bool DryRun { get; init; }

    [JsonPropertyName("save_as")]
    public string? SaveAs { get; init; }

    [JsonPropertyName("overwrite")]
    public bool Overwrite { get; init; }
}

public class ConditionalFormatArgs
{
    [JsonPropertyName("path")]
    public required string Path { get; init; }

    [JsonPropertyName("range")]
    public required string Range { get; init; }

    [JsonPropertyName("rule")]
    public required string Rule { get; init; }

    [JsonPropertyName("sheet")]
    public string? Sheet { get; init; }

    [JsonPropertyName("value")]
    public string? Value { get; init; }

    [JsonPropertyName("value2")]
    public string? Value2 { get; init; }

    [JsonPropertyName("fill_color")]
    public string? FillColor { get; init; }

    [JsonPropertyName("font_color")]
    public string? FontColor { get; init; }

    [JsonPropertyName("bold")]
    public bool? Bold { get; init; }

    [JsonPropertyName("dry_run")]
    public bool DryRun { get; init; }

    [JsonPropertyName("save_as")]
    public string? SaveAs { get; init; }

    [JsonPropertyName("overwrite")]
    public bool Overwrite { get; init; }
}

public class DataValidationArgs
{
    [JsonPropertyName("path")]
    public required string Path { get; init; }

    [JsonPropertyName("range")]
    public required string Range { get; init; }

    [JsonPropertyName("rule")]
    public required string Rule { get; init; }

    [JsonPropertyName("sheet")]
    public string? Sheet { get; init; }

    [JsonPropertyName("value")]
    public string? Value { get; init; }

    [JsonPropertyName("value2")]
    public string? Value2 { get; init; }

    /// <summary>
    /// This list is null when omitted, which differs from an empty list.
    /// </summary>
    [JsonPropertyName("values")]
    public List<string>? Values { get; init; }

    [JsonPropertyName("source")]
    public string? Source { get; init; }

    [JsonPropertyName("error")]
    public string? Error { get; init; }

    [JsonPropertyName("input")]
    public string? Input { get; init; }

    /// <summary>
    /// Clear is a plain bool and defaults to false, like Delete in TableArgs and Unmerge in
    /// MergeCellsArgs.
    /// </summary>
    [JsonPropertyName("clear")]
    public bool Clear { get; init; }

    [JsonPropertyName("dry_run")]
    public bool DryRun { get; init; }

    [JsonPropertyName("save_as")]
    public string? SaveAs { get; init; }

    [JsonPropertyName("overwrite")]
    public bool Overwrite { get; init; }
}

public class TableArgs
{
    [JsonPropertyName("path")]
    public required string Path { get; init; }

    [JsonPropertyName("range")]
    public required string Range { get; init; }

    [JsonPropertyName("sheet")]
    public string? Sheet { get; init; }

    [JsonPropertyName("name")]
    public string? Name { get; init; }

    [JsonPropertyName("style")]
    public string? Style { get; init; }

    [JsonPropertyName("has_header")]
    public bool HasHeader { get; init; }

    [JsonPropertyName("delete")]
    public bool Delete { get; init; }

    [JsonPropertyName("dry_run")]
    public bool DryRun { get; init; }

    [JsonPropertyName("save_as")]
    public string? SaveAs { get; init; }

    [JsonPropertyName("overwrite")]
    public bool Overwrite { get; init; }
}

public class SetNameArgs
{
    [JsonPropertyName("path")]
    public required string Path { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    /// <summary>
    /// RefersTo is required alongside Name. A call that omits either one fails deserialization.
    /// </summary>
    [JsonPropertyName("refers_to")]
    public required string RefersTo { get; init; }

    [JsonPropertyName("comment")]
    public string? Comment { get; init; }

    [JsonPropertyName("dry_run")]
    public bool DryRun { get; init; }

    [JsonPropertyName("save_as")]
    public string? SaveAs { get; init; }

    [JsonPropertyName("overwrite")]
    public bool Overwrite { get; init; }
}

public class DeleteNameArgs
{
    [JsonPropertyName("path")]
    public required string Path { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("dry_run")]
    public bool DryRun { get; init; }

    [JsonPropertyName("save_as")]
    public string? SaveAs { get; init; }

    [JsonPropertyName("overwrite")]
    public bool Overwrite { get; init; }
}

public class CellArgs
{
    [JsonPropertyName("path")]
    public required string Path { get; init; }

    [JsonPropertyName("cell")]
    public required string Cell { get; init; }

    [JsonPropertyName("sheet")]
    public string? Sheet { get; init; }
}

public class SetNoteArgs
{
    [JsonPropertyName("path")]
    public required string Path { get; init; }

    [JsonPropertyName("cell")]
    public required string Cell { get; init; }

    /// <summary>
    /// Text is optional here, since Clear can be sent without it.
    /// </summary>
    [JsonPropertyName("text")]
    public string? Text { get; init; }

    [JsonPropertyName("author")]
    public string? Author { get; init; }

    [JsonPropertyName("sheet")]
    public string? Sheet { get; init; }

    [JsonPropertyName("clear")]
    public bool Clear { get; init; }

    [JsonPropertyName("dry_run")]
    public bool DryRun { get; init; }

    [JsonPropertyName("save_as")]
    public string? SaveAs { get; init; }

    [JsonPropertyName("overwrite")]
    public bool Overwrite { get; init; }
}

public class InsertImageArgs
{
    [JsonPropertyName("path")]
    public required string Path { get; init; }

    [JsonPropertyName("image")]
    public required string Image { get; init; }

    [JsonPropertyName("sheet")]
    public string? Sheet { get; init; }

    [JsonPropertyName("cell")]
    public string? Cell { get; init; }

    /// <summary>
    /// Width and Height are nullable ints, so omitting one differs from sending 0.
    /// </summary>
    [JsonPropertyName("width")]
    public int? Width { get; init; }

    [JsonPropertyName("height")]
    public int? Height { get; init; }

    [JsonPropertyName("dry_run")]
    public bool DryRun { get; init; }

    [JsonPropertyName("save_as")]
    public string? SaveAs { get; init; }

    [JsonPropertyName("overwrite")]
    public bool Overwrite { get; init; }
}

public class DeleteImageArgs
{
    [JsonPropertyName("path")]
    public required string Path { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("sheet")]
    public string? Sheet { get; init; }

    [JsonPropertyName("dry_run")]
    public bool DryRun { get; init; }

    [JsonPropertyName("save_as")]
    public string? SaveAs { get; init; }

    [JsonPropertyName("overwrite")]
    public bool Overwrite { get; init; }
}
