using System.Text.Json;
using System.Text.Json.Nodes;
using ClosedXML.Excel;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

internal sealed class ExcelCall(ExcelFiles files, string path, XLWorkbook workbook, IReadOnlyList<string> unkept)
{
    /// <summary>
    /// Upper bound on the cells one call may touch, enforced through CheckCells.
    /// </summary>
    public const int MaxCells = 100_000;

    private readonly List<JsonObject> _changed = [];

    public ExcelFiles Files { get; } = files;
    public string Path { get; } = path;
    public XLWorkbook Workbook { get; } = workbook;
    public IReadOnlyList<string> Unkept { get; } = unkept;
    public List<string> Warnings { get; } = [];

    public IReadOnlyList<JsonObject> GetChanged() => _changed;

    /// <summary>
    /// Records one changed range; the list is reported as "changed" only when the call saves.
    /// </summary>
    public void Changed(string sheet, string range, string kind)
        => _changed.Add(new JsonObject
        {
            ["sheet"] = sheet,
            ["range"] = range,
            ["kind"] = kind,
        });

    public IXLWorksheet Sheet(string name)
    {
        if (!Workbook.TryGetWorksheet(name, out var sheet))
        {
            throw new ExcelToolException("Sheet '" + name + "' not found. Available: " + SheetNames());
        }

        return sheet;
    }

    public string SheetNames() => string.Join(", ", Workbook.Worksheets.Select(w => w.Name));

    public static IXLRange Range(IXLWorksheet sheet, string address, string parameter = "range")
    {
        // A sheet-qualified address such as Sheet1!A1 is refused, so the sheet always comes from
        // the separate sheet parameter.
        if (address.Contains('!'))
        {
            throw new ExcelToolException(
                $"Parameter '{parameter}' is '{address}'. Give the sheet in 'sheet' and the range without it, e.g. A1:D20.");
        }

        try
        {
            return sheet.Range(address);
        }
        catch (ArgumentException)
        {
            throw new ExcelToolException(
                $"Parameter '{parameter}' is '{address}', not an A1 range such as A1:D20 or B2.");
        }
    }

    /// <summary>
    /// Any valid range is accepted; only its top-left cell is used.
    /// </summary>
    public static IXLCell Cell(IXLWorksheet sheet, string address, string parameter)
        => Range(sheet, address, parameter).FirstCell();

    public static void CheckCells(long count)
    {
        if (count > MaxCells)
        {
            throw new ExcelToolException(
                $"The call touches {count} cells, over the limit of {MaxCells}. Split it into smaller ranges.");
        }
    }
}
