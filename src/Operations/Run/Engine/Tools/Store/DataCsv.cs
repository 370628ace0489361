using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using ClosedXML.Excel;
using Microsoft.VisualBasic.FileIO;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
///     CSV import and export. The quoting rules are those of Microsoft.VisualBasic's TextFieldParser: a quoted field
///     holds commas and new lines, and a doubled quote inside it is one quote.
/// </summary>
internal static class DataCsv
{
    private static readonly string[] TextExtensions = [".csv", ".tsv", ".txt"];

    public const string DefaultDelimiter = ",";
    public const string DefaultEncoding = "utf-8";
    private const char Quote = '"';
    private const string LineBreak = "\r\n";

    public static IEnumerable<BridaVan.Tools.Tool> Actions(ExcelFiles files) =>
        new BridaVan.Tools.Tool[]
        {
            new ExcelAction<ImportCsvArgs>(
                files,
                ExcelActionKind.Write,
                "import_csv",
                "Write the rows of a CSV file into a sheet. Number text becomes numbers, except in the header row.",
                ExcelJsonContext.Default.ImportCsvArgs,
                ImportAsync
            ),
            new ExcelAction<ExportCsvArgs>(
                files,
                ExcelActionKind.Read,
                "export_csv",
                "Write a range of a sheet to a CSV file. The workbook does not change.",
                ExcelJsonContext.Default.ExportCsvArgs,
                ExportAsync
            ),
        };

    private static async Task<JsonObject?> ImportAsync(
        ExcelCall call,
        ImportCsvArgs args,
        CancellationToken cancellationToken
    )
    {
        var bytes = await call.Files.Access.ReadAsync(args.CsvPath, cancellationToken).ConfigureAwait(false);
        var sheet = WriteArea.SheetOrNew(call, args.Sheet, args.CreateSheetIfMissing);
        var start = args.StartCell is { Length: > 0 } origin ? ExcelCall.Cell(sheet, origin, "start_cell") : sheet.Cell(1, 1);
        // The true flag lets a byte order mark override the named encoding, so a UTF-16 file with
        // a BOM still reads correctly under the utf-8 default.
        using var reader = new StreamReader(new MemoryStream(bytes), EncodingOf(args.Encoding), true);
        var text = await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
        var rows = Parse(text, args.Delimiter);
        if (rows.Count == 0)
        {
            throw new ExcelToolException($"CSV file '{args.CsvPath}' has no rows.");
        }

        // Rows may have different lengths; the widest row sets the reported area, and shorter rows
        // leave the cells to their right untouched.
        var width = rows.Max(r => r.Length);
        // The product is taken as long so that many rows times a wide row cannot overflow int
        // before the limit check.
        ExcelCall.CheckCells((long)rows.Count * width);
        for (var r = 0; r < rows.Count; r++)
        {
            for (var c = 0; c < rows[r].Length; c++)
            {
                // Only the header row keeps its text as written, so a header such as 2024 stays
                // text; every other field that parses as a number is stored as a double.
                start.CellBelow(r).CellRight(c).Value = args.HasHeader && r == 0 ? rows[r][c] : Typed(rows[r][c]);
            }
        }

        var end = start.CellBelow(rows.Count - 1).CellRight(width - 1);
        call.Changed(sheet.Name, $"{start.Address}:{end.Address}", "imported csv");
        return null;
    }

    private static List<string[]> Parse(string text, string delimiter)
    {
        using var parser = new TextFieldParser(new StringReader(text))
        {
            HasFieldsEnclosedInQuotes = true,
            TrimWhiteSpace = false,
        };
        parser.SetDelimiters(delimiter);
        var rows = new List<string[]>();
        while (!parser.EndOfData)
        {
            // A null from ReadFields becomes an empty row, which still takes a row of space in the
            // sheet.
            rows.Add(parser.ReadFields() ?? []);
            // Checked on every row so that a huge file stops early instead of filling memory
            // before the width is known.
            ExcelCall.CheckCells(rows.Count);
        }

        return rows;
    }

    /// <summary>
    /// Invariant culture means "1.5" becomes a number but "1,5" stays text; Float also accepts
    /// leading signs, exponents and surrounding spaces.
    /// </summary>
    private static XLCellValue Typed(string field) =>
        double.TryParse(field, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            ? number
            : field;

    /// <summary>
    ///     The CSV target: a text file that does not exist yet, unless overwritten.
    /// </summary>
    private static async Task<string> CsvTargetAsync(ExcelCall call, ExportCsvArgs args, CancellationToken cancellationToken)
    {
        var csvPath = call.Files.Access.Resolve(args.CsvPath);
        if (!TextExtensions.Contains(Path.GetExtension(csvPath), StringComparer.OrdinalIgnoreCase))
        {
            throw new ExcelToolException(
                $"'{Path.GetFileName(csvPath)}' is not a text file for CSV. Use a .csv, .tsv or .txt path."
            );
        }

        // The existence check runs only when overwriting is off, so Overwrite true replaces any
        // existing file without asking.
        if (!args.Overwrite && await call.Files.Access.ExistsAsync(csvPath, cancellationToken).ConfigureAwait(false))
        {
            throw ExcelToolException.AlreadyExists(csvPath);
        }

        return csvPath;
    }

    private static async Task<JsonObject?> ExportAsync(
        ExcelCall call,
        ExportCsvArgs args,
        CancellationToken cancellationToken
    )
    {
        var sheet = call.Sheet(args.Sheet);
        // The target is checked before any cells are read, so a bad path or existing file fails
        // without the range being built.
        var csvPath = await CsvTargetAsync(call, args, cancellationToken).ConfigureAwait(false);

        // RangeUsed gives null on an empty sheet; the export then writes an empty file and reports
        // zero rows and columns.
        var range = args.Range is { Length: > 0 } a1 ? ExcelCall.Range(sheet, a1, "range") : sheet.RangeUsed();
        var encoding = EncodingOf(args.Encoding);
        var text = new StringBuilder();
        if (range is not null)
        {
            ExcelCall.CheckCells((long)range.RowCount() * range.ColumnCount());
            foreach (var row in range.Rows())
            {
                // Iterating up to CellCount includes blank cells, so every line has the same
                // number of fields even where trailing cells are empty.
                var fields =
                    from column in Enumerable.Range(1, row.CellCount())
                    select Field(row.Cell(column), args.Mode, args.Delimiter);
                // Every line ends in CRLF, the last one included.
                text.Append(string.Join(args.Delimiter, fields)).Append(LineBreak);
            }
        }

        await call
            .Files.Access.WriteAsync(
                csvPath,
                async (stream, ct) =>
                {
                    // leaveOpen keeps the stream alive because WriteAsync owns it; disposing the
                    // writer still flushes the text.
                    await using var writer = new StreamWriter(stream, encoding, leaveOpen: true);
                    await writer.WriteAsync(text, ct).ConfigureAwait(false);
                },
                cancellationToken
            )
            .ConfigureAwait(false);

        return new JsonObject { ["csv_path"] = csvPath, ["rows"] = range?.RowCount() ?? 0, ["columns"] = range?.ColumnCount() ?? 0 };
    }

    private static string Field(IXLCell cell, ReadMode mode, string delimiter)
    {
        // In values mode a null JSON value becomes an empty field, while formatted mode uses the
        // cell text as Excel shows it.
        var raw = mode == ReadMode.Values ? CellValues.ToJson(cell)?.ToString() ?? "" : CellValues.Text(cell);
        // A field is quoted when it holds the delimiter, a quote or a line break; for example a"b
        // becomes "a""b".
        var needsQuotes = raw.Contains(delimiter, StringComparison.Ordinal) || raw.IndexOfAny(['"', '\r', '\n']) >= 0;
        return needsQuotes ? Quote + raw.Replace("\"", "\"\"", StringComparison.Ordinal) + Quote : raw;
    }

    private static Encoding EncodingOf(string name)
    {
        try
        {
            // Names that GetEncoding does not recognise are turned into a tool error that lists
            // the supported names.
            return Encoding.GetEncoding(name);
        }
        catch (ArgumentException)
        {
            throw new ExcelToolException($"Encoding '{name}' is not known. Use utf-8, utf-16, utf-32, ascii or latin1.");
        }
    }
}

/// <summary>
///     Arguments for excel_import_csv.
/// </summary>
internal sealed record ImportCsvArgs : WriteArgs
{
    [Description("Absolute path of the CSV file. It must be inside an allowed folder.")]
    public required string CsvPath { get; init; }

    [Description("Sheet to write into.")]
    public required string Sheet { get; init; }

    [Description("Top-left cell. Default A1.")]
    public string? StartCell { get; init; }

    [Description("Field separator. Default ','.")]
    public string Delimiter { get; set; } = ",";

    [Description("Text encoding, e.g. utf-8, utf-16, latin1. Default utf-8.")]
    public string Encoding { get; set; } = "utf-8";

    [Description("Whether the first CSV row holds column names. Default true.")]
    public bool HasHeader { get; set; } = true;

    [Description("Create the sheet when it does not exist. Default true.")]
    public bool CreateSheetIfMissing { get; set; } = true;
}

/// <summary>
///     Arguments for excel_export_csv.
/// </summary>
internal sealed record ExportCsvArgs : WorkbookArgs
{
    [Description("Worksheet name, exactly as describe_workbook lists it.")]
    public required string Sheet { get; init; }

    [Description("Absolute path of the CSV file to write. It must be inside an allowed folder.")]
    public required string CsvPath { get; init; }

    [Description("A1 range to export. Default: the used range.")]
    public string? Range { get; init; }

    [Description("Field separator. Default ','.")]
    public string Delimiter { get; set; } = ",";

    [Description("Text encoding. Default utf-8.")]
    public string Encoding { get; set; } = "utf-8";

    [Description("'formatted': text as Excel shows it. 'values': raw values. Default formatted.")]
    public ReadMode Mode { get; set; }

    [Description("Replace a file that already exists at csv_path. Default false.")]
    public bool Overwrite { get; init; }
}
