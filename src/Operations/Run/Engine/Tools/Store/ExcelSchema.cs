using System;
using System.Text.Json;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// Shared help texts for the Excel tool argument fields, kept as constants so every tool describes
/// sheet, range and search options the same way.
/// </summary>
internal static class ExcelSchema {
    public const string SheetText = "Worksheet name, exactly as describe_workbook lists it.";
    public const string RangeText = "A1 range without a sheet prefix, e.g. A1:D20 or B2.";
    public const string HasHeaderText = "Whether the first row of the range holds column names.";
    public const string HexText = "Hex colour, e.g. #FF0000.";
    public const string CsvPathText = "Absolute path of the CSV file. It must be inside an allowed folder.";
    public const string MatchCaseText = "Match upper and lower case exactly. Default false.";
    public const string WholeCellText = "Match only when the whole cell text matches. Default false.";
    public const string RegexText = "Treat the search text as a .NET regular expression. Default false.";

    /// <summary>
    /// Takes the enum's ToString text, so a flags combination or a value with no named member
    /// yields a comma list or a number before conversion; PascalCase members become lower snake
    /// case, e.g. WholeCell to whole_cell.
    /// </summary>
    public static string Snake(this Enum value) {
        return JsonNamingPolicy.SnakeCaseLower.ConvertName(value.ToString());
    }
}
