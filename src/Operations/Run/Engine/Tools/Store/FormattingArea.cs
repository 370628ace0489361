using System.ComponentModel;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using BridaVan.Tools;
using ClosedXML.Excel;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// How cells look and how the sheet itself is laid out — the display side of an
/// exchange. Styling is its own concern.
/// </summary>
internal static partial class FormattingArea
{
    /// <summary>
    /// The zoom range Excel itself offers.
    /// </summary>
    private const int MinZoom = 10, MaxZoom = 400;

    public static IEnumerable<global::BridaVan.Tools.Tool> Actions(ExcelFiles files) =>
    [
        new ExcelAction<FormatRangeArgs>(files, ExcelActionKind.Write,
            "format_range",
            "Format the cells of a range. Only the given settings change; the others stay as they are.",
            ExcelJsonContext.Default.FormatRangeArgs, FormatRange),
        new ExcelAction<MergeCellsArgs>(files, ExcelActionKind.Write,
            "merge_cells",
            "Merge the cells of a range into one, or split a merged range again.",
            ExcelJsonContext.Default.MergeCellsArgs, MergeCells),
        new ExcelAction<SheetLayoutArgs>(files, ExcelActionKind.Write,
            "set_sheet_layout",
            "Set column widths, row heights, frozen panes, hidden rows and columns, the tab colour and the zoom of a sheet. Only the given settings change.",
            ExcelJsonContext.Default.SheetLayoutArgs, SetSheetLayout),
    ];

    [GeneratedRegex(@"^#?[0-9A-Fa-f]{6}$")]
    private static partial Regex HexColor();

    /// <summary>
    /// A hex colour such as FF0000 or #FF0000, or none at all.
    /// </summary>
    public static XLColor? Color(string? hex, string parameter)
    {
        // A missing colour means "leave this setting alone", so callers pass the result straight
        // to When.
        if (hex is null) return null;
        // Exactly six hex digits with an optional leading #; short forms such as #F00 and colours
        // with alpha are rejected here rather than passed on.
        if (!HexColor().IsMatch(hex))
            throw new ExcelToolException($"Parameter '{parameter}' is '{hex}', not a hex colour such as #FF0000.");

        // XLColor.FromHtml is handed the leading # in every case, so FF0000 and #FF0000 give the
        // same colour.
        return XLColor.FromHtml(hex.StartsWith('#') ? hex : "#" + hex);
    }

    /// <summary>
    /// Two overloads, because nullable value types and nullable references cannot share one
    /// constraint; both apply only a present value.
    /// </summary>
    private static void When<T>(T? value, Action<T> apply) where T : struct
    {
        if (value is { } present) apply(present);
    }

    private static void When<T>(T? value, Action<T> apply) where T : class
    {
        if (value is not null) apply(value);
    }

    private static JsonObject? FormatRange(ExcelCall call, FormatRangeArgs args)
    {
        var worksheet = call.Sheet(args.Sheet);
        var target = ExcelCall.Range(worksheet, args.Range, "range");

        // This check comes after the sheet and range are resolved, so a bad sheet or range is
        // reported before a missing setting.
        if (!args.ChangesAnything)
            throw new ExcelToolException(
                "Give at least one setting to change: number_format, bold, italic, font_color, font_size, fill_color, h_align, v_align, wrap_text, border, border_color.");

        FormatText(args, target.Style);
        FormatCells(args, target.Style);

        call.Changed(worksheet.Name, target.RangeAddress.ToString()!, "formatted");
        return null;
    }

    /// <summary>
    /// The font, the number format and the wrapping — what the text looks like.
    /// </summary>
    private static void FormatText(FormatRangeArgs args, IXLStyle style)
    {
        When(args.NumberFormat, value => style.NumberFormat.Format = value);
        When(args.Bold, value => style.Font.Bold = value);
        When(args.Italic, value => style.Font.Italic = value);
        When(Color(args.FontColor, "font_color"), value => style.Font.FontColor = value);
        When(args.FontSize, value => style.Font.FontSize = value);
        When(args.WrapText, value => style.Alignment.WrapText = value);
    }

    /// <summary>
    /// The fill, the alignment and the border — how the cell itself looks.
    /// </summary>
    private static void FormatCells(FormatRangeArgs args, IXLStyle style)
    {
        // Colours are checked as they are applied, so an invalid fill or border colour can throw
        // after the text settings of the same range have already changed.
        When(Color(args.FillColor, "fill_color"), value => style.Fill.BackgroundColor = value);
        When(args.HAlign, align => style.Alignment.Horizontal = Horizontal(align));
        When(args.VAlign, align => style.Alignment.Vertical = Vertical(align));
        // One weight is applied both around the range and between its cells; None clears both.
        When(args.Border, weight =>
        {
            style.Border.OutsideBorder = Weight(weight);
            style.Border.InsideBorder = Weight(weight);
        });
        // The border colour is set on its own, so a colour can be given without a weight and the
        // other way round.
        When(Color(args.BorderColor, "border_color"), value =>
        {
            style.Border.OutsideBorderColor = value;
            style.Border.InsideBorderColor = value;
        });
    }

    /// <summary>
    /// Any other value maps to Right, Bottom or Thick in these switches, so each enum's last member
    /// is the fallback.
    /// </summary>
    private static XLAlignmentHorizontalValues Horizontal(HorizontalAlign align) => align switch
    {
        HorizontalAlign.Left => XLAlignmentHorizontalValues.Left,
        HorizontalAlign.Center => XLAlignmentHorizontalValues.Center,
        _ => XLAlignmentHorizontalValues.Right,
    };

    private static XLAlignmentVerticalValues Vertical(VerticalAlign align) => align switch
    {
        VerticalAlign.Top => XLAlignmentVerticalValues.Top,
        VerticalAlign.Middle => XLAlignmentVerticalValues.Center,
        _ => XLAlignmentVerticalValues.Bottom,
    };

    private static XLBorderStyleValues Weight(BorderWeight weight) => weight switch
    {
        BorderWeight.None => XLBorderStyleValues.None,
        BorderWeight.Thin => XLBorderStyleValues.Thin,
        BorderWeight.Medium => XLBorderStyleValues.Medium,
        _ => XLBorderStyleValues.Thick,
    };

    private static JsonObject? MergeCells(ExcelCall call, MergeCellsArgs args)
    {
        var worksheet = call.Sheet(args.Sheet);
        var target = ExcelCall.Range(worksheet, args.Range, "range");

        if (args.Unmerge)
            target.Unmerge();
        else
            target.Merge();

        call.Changed(worksheet.Name, target.RangeAddress.ToString()!,
            args.Unmerge ? "unmerged" : "merged");
        return null;
    }

    private static readonly IReadOnlyDictionary<string, double> NoSizes = new Dictionary<string, double>();

    private static JsonObject? SetSheetLayout(ExcelCall call, SheetLayoutArgs args)
    {
        var sheet = call.Sheet(args.Sheet);

        Size(args, sheet);
        Freeze(args, sheet);

        foreach (var column in args.HideColumns ?? [])
            sheet.Column(Letter(column)).Hide();
        foreach (var row in args.HideRows ?? [])
            sheet.Row(RowNumber(row.ToString(CultureInfo.InvariantCulture))).Hide();

        When(Color(args.TabColor, "tab_color"), value => sheet.TabColor = value);
        When(args.Zoom, value =>
        {
            var view = sheet.SheetView;
            // The range check runs only when a zoom is given; earlier settings in this call have
            // already been applied by the time it can throw.
            if (value is < MinZoom or > MaxZoom)
                throw new ExcelToolException($"Zoom {value} is out of range. Use {MinZoom} to {MaxZoom}.");
            view.ZoomScale = value;
        });

        // A layout change covers the whole sheet, so no range address is reported.
        call.Changed(sheet.Name, "", "layout");
        return null;
    }

    /// <summary>
    /// Column widths, row heights, and fitting a column to its content.
    /// </summary>
    private static void Size(SheetLayoutArgs args, IXLWorksheet sheet)
    {
        // Row and column keys are checked one at a time, so a bad key part-way through leaves the
        // earlier sizes already set.
        foreach (var (column, width) in args.ColumnWidths ?? NoSizes)
            sheet.Column(Letter(column)).Width = width;

        foreach (var (row, height) in args.RowHeights ?? NoSizes)
            sheet.Row(RowNumber(row)).Height = height;

        // Fitting runs after the explicit widths, so a column named in both ends up with the
        // fitted width.
        foreach (var column in args.AutoFitColumns ?? [])
            sheet.Column(Letter(column)).AdjustToContents();
    }

    /// <summary>
    /// The frozen panes. <c>0</c> takes a freeze off, which ClosedXML only does
    /// when the split is reset too.
    /// </summary>
    private static void Freeze(SheetLayoutArgs args, IXLWorksheet sheet)
    {
        // Neither value given leaves the panes exactly as they are; giving only one counts the
        // other as 0, so freeze_rows 2 alone also drops any frozen columns.
        if (args.FreezeRows is null && args.FreezeColumns is null) return;

        // The split is reset before any new freeze, because ClosedXML only takes a freeze off when
        // the split goes back to zero as well; without this, giving 0 would leave the old panes
        // frozen.
        sheet.SheetView.SplitRow = 0;
        sheet.SheetView.SplitColumn = 0;

        var rows = args.FreezeRows ?? 0;
        var columns = args.FreezeColumns ?? 0;
        // Freezing 0 rows and 0 columns is what taking the freeze off means, so Freeze is only
        // called when at least one of them is positive.
        if (rows > 0 || columns > 0)
            sheet.SheetView.Freeze(rows, columns);
    }

    private static string Letter(string column)
    {
        if (!XLHelper.IsValidColumn(column))
            throw new ExcelToolException($"'{column}' is not a column letter such as A or BC.");

        return column;
    }

    private static int RowNumber(string row)
    {
        // The row key must be a whole number from 1 up to the last row the sheet allows; for
        // example "5" gives 5, while "0", "-1" and "1.5" are all rejected.
        if (!int.TryParse(row, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) || number is < 1 or > XLHelper.MaxRowNumber)
            throw new ExcelToolException($"'{row}' is not a row number from 1 to {XLHelper.MaxRowNumber}.");

        return number;
    }
}

/// <summary>
/// A share of a range's settings. Every setting is optional, and giving none is
/// an error rather than a no-op.
/// </summary>
internal sealed record FormatRangeArgs : WriteArgs
{
    [Description("Worksheet name, exactly as describe_workbook lists it.")]
    public required string Sheet { get; init; }

    [Description("A1 range without a sheet prefix, e.g. A1:D20 or B2.")]
    public required string Range { get; init; }

    [Description("Excel number format code, e.g. 0.00, #,##0, yyyy-mm-dd, 0%.")]
    public string? NumberFormat { get; init; }

    [Description("Bold text.")]
    public bool? Bold { get; init; }

    [Description("Italic text.")]
    public bool? Italic { get; init; }

    [Description("Hex colour, e.g. #FF0000.")]
    public string? FontColor { get; init; }

    [Description("Font size in points.")]
    public double? FontSize { get; init; }

    [Description("Background Hex colour, e.g. #FF0000.")]
    public string? FillColor { get; init; }

    [Description("Horizontal alignment.")]
    public HorizontalAlign? HAlign { get; init; }

    [Description("Vertical alignment.")]
    public VerticalAlign? VAlign { get; init; }

    [Description("Wrap long text onto several lines.")]
    public bool? WrapText { get; init; }

    [Description("Border around and between the cells.")]
    public BorderWeight? Border { get; init; }

    [Description("Border Hex colour, e.g. #FF0000.")]
    public string? BorderColor { get; init; }

    /// <summary>
    /// Whether there is anything to change at all.
    /// </summary>
    [JsonIgnore]
    public bool ChangesAnything =>
        new object?[] { NumberFormat, Bold, Italic, FontColor, FontSize, FillColor,
            HAlign, VAlign, WrapText, Border, BorderColor }.Any(value => value is not null);
}

/// <summary>
/// A range that is merged into one cell, or split again.
/// </summary>
internal sealed record MergeCellsArgs : WriteArgs
{
    [Description("Worksheet name, exactly as describe_workbook lists it.")]
    public required string Sheet { get; init; }

    [Description("A1 range without a sheet prefix, e.g. A1:D20 or B2.")]
    public required string Range { get; init; }

    /// <summary>
    /// Defaults to false, so leaving it out merges.
    /// </summary>
    [Description("Split instead of merge. Default false.")]
    public bool Unmerge { get; init; }
}
