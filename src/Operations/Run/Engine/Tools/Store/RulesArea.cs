using System.Text.Json.Nodes;
using BridaVan.Tools;
using ClosedXML.Excel;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// Conditional formatting and data validation rules.
/// </summary>
internal static class RulesArea
{
    /// <summary>
    /// Both tools are write actions. Each returns null and reports its change through the call,
    /// naming the sheet, the range address and the rule or validation type.
    /// </summary>
    public static IEnumerable<Tool> Actions(ExcelFiles files) =>
    [
        new ExcelAction<ConditionalFormatArgs>(
            files,
            ExcelActionKind.Write,
            "add_conditional_format",
            "Highlight cells that meet a rule: a value comparison, a text match, the top n values, or a colour scale from white to the fill colour.",
            ExcelJsonContext.Default.ConditionalFormatArgs,
            AddConditionalFormat
        ),
        new ExcelAction<DataValidationArgs>(
            files,
            ExcelActionKind.Write,
            "add_data_validation",
            "Restrict what a user can type into cells: a drop-down list, whole numbers, decimals, dates, or a text length.",
            ExcelJsonContext.Default.DataValidationArgs,
            AddDataValidation
        ),
    ];

    /// <summary>
    /// Turns a missing required argument into a tool error naming the parameter and the rule it
    /// belongs to, e.g. "Parameter 'text' is required for text_contains."
    /// </summary>
    private static T Needed<T>(T? value, string parameter, string forWhat) where T : class
        => value ?? throw new ExcelToolException($"Parameter '{parameter}' is required for {forWhat}.");

    private static JsonObject? AddConditionalFormat(ExcelCall call, ConditionalFormatArgs args)
    {
        var ws = call.Sheet(args.Sheet);
        var range = ExcelCall.Range(ws, args.Range, "range");

        if (args.ClearExisting)
        {
            // Clearing runs before the new format is added, so only older rules are removed. Any
            // rule with at least one range touching this range goes, even one that reaches far
            // beyond it.
            ws.ConditionalFormats.Remove(cf => cf.Ranges.Any(r => r.Intersects(range)));
        }

        var format = range.AddConditionalFormat();
        // A colour scale takes no highlight style. The fill colour sets its top end, and green is
        // used when none is given, while the font colour and bold are ignored.
        if (args.RuleType == RuleType.ColorScale)
        {
            format.ColorScale()
                  .LowestValue(XLColor.White)
                  .HighestValue(FormattingArea.Color(args.Style.FillColor, "style.fill_color") ?? XLColor.Green);
        }
        else
        {
            Highlight(Rule(args, format), args.Style);
        }

        call.Changed(ws.Name, range.RangeAddress.ToString()!, "conditional format " + ExcelSchema.Snake(args.RuleType));
        return null;
    }

    /// <summary>Sets the comparison the rule tests, and returns the style for the matching cells.</summary>
    private static IXLStyle Rule(ConditionalFormatArgs args, IXLConditionalFormat format) => args.RuleType switch
    {
        RuleType.TextContains => format.WhenContains(Needed(args.Text, "text", "text_contains")),
        RuleType.TopN => format.WhenIsTop(args.N ?? throw new ExcelToolException("Parameter 'n' is required for top_n."), XLTopBottomType.Items),
        _ => CellValueRule(args, format),
    };

    /// <summary>
    /// Conditional formats take only these five comparisons. NotBetween and the or-equal operators
    /// are left to data validation.
    /// </summary>
    private static readonly CompareOperator[] FormatOperators =
    [
        CompareOperator.Between,
        CompareOperator.GreaterThan,
        CompareOperator.LessThan,
        CompareOperator.Equal,
        CompareOperator.NotEqual,
    ];

    private static IXLStyle CellValueRule(ConditionalFormatArgs args, IXLConditionalFormat format)
    {
        var op = args.Operator ?? throw new ExcelToolException("Parameter 'operator' is required for cell_value.");
        // The operator is checked before value1 is read, so an unsupported operator is reported
        // even when value1 is also missing.
        if (!FormatOperators.Contains(op))
        {
            throw new ExcelToolException(
                $"Operator '{ExcelSchema.Snake(op)}' is not offered by a conditional format. One of: {string.Join(", ", FormatOperators.Select(o => ExcelSchema.Snake(o)))}.");
        }

        var first = Operand(Needed(args.Value1, "value1", "cell_value"));

        return op switch
        {
            CompareOperator.Between => format.WhenBetween(first, Operand(Needed(args.Value2, "value2", "between"))),
            CompareOperator.GreaterThan => format.WhenGreaterThan(first),
            CompareOperator.LessThan => format.WhenLessThan(first),
            CompareOperator.Equal => format.WhenEquals(first),
            _ => format.WhenNotEquals(first),
        };
    }

    /// <summary>A number is a number; anything else is a quoted text.</summary>
    private static string Operand(string value) =>
        double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _)
            ? value
            : "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    /// <summary>Sets the matching cells' fill and font.</summary>
    private static void Highlight(IXLStyle style, HighlightStyle highlight)
    {
        // Each part of the style is set only when given, so an empty style leaves the matching
        // cells without a visible change.
        var fill = FormattingArea.Color(highlight.FillColor, "style.fill_color");
        if (fill is not null)
        {
            style.Fill.BackgroundColor = fill;
        }

        var font = FormattingArea.Color(highlight.FontColor, "style.font_color");
        if (font is not null)
        {
            style.Font.FontColor = font;
        }

        if (highlight.Bold is { } bold)
        {
            style.Font.Bold = bold;
        }
    }

    /// <summary>Excel's limit on an inline list is 255 characters.</summary>
    private const int MaxListLength = 255;

    private static JsonObject? AddDataValidation(ExcelCall call, DataValidationArgs args)
    {
        var ws = call.Sheet(args.Sheet);
        var range = ExcelCall.Range(ws, args.Range, "range");
        var validation = range.CreateDataValidation();

        // A missing list_values is treated as empty, so it reaches the same error as an empty
        // list.
        if (args.Type == ValidationType.List)
        {
            validation.List(ListFormula(args.ListValues ?? []), true);
        }
        else
        {
            var criteria = args.Type switch
            {
                ValidationType.Whole => (IXLValidationCriteria)validation.WholeNumber,
                ValidationType.Decimal => validation.Decimal,
                ValidationType.Date => validation.Date,
                _ => validation.TextLength,
            };
            Compare(args, criteria);
        }

        // IgnoreBlanks comes straight from AllowBlank. When it is false, an empty entry is checked
        // against the rule too.
        validation.IgnoreBlanks = args.AllowBlank;
        Messages(args, validation);

        call.Changed(ws.Name, range.RangeAddress.ToString()!, "data validation " + ExcelSchema.Snake(args.Type));
        return null;
    }

    /// <summary>An Excel created list, written with a ','.</summary>
    private static string ListFormula(IReadOnlyList<string> values)
    {
        if (values.Count == 0)
        {
            throw new ExcelToolException("Parameter 'list_values' needs at least one value for type list.");
        }

        // Excel will not list a value that already holds the separator.
        if (values.Any(v => v.Contains(',')))
        {
            throw new ExcelToolException("A list value must not contain a comma.");
        }

        var list = string.Join(",", values);
        // The length counts the joined text, including commas, before quotes are doubled. For
        // example, three values of 84 characters plus two commas make 254, which is allowed.
        if (list.Length > MaxListLength)
        {
            throw new ExcelToolException($"The list values add up to {list.Length} characters. Excel allows {MaxListLength}.");
        }

        return "\"" + list.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    /// <summary>Sets the comparison a value is checked with: the number, the date, or the text length.</summary>
    private static void Compare(DataValidationArgs args, IXLValidationCriteria criteria)
    {
        // value1 is always required and checked first. value2 is read only for between and
        // not_between.
        var first = Bound(args.Value1, "value1", args.Type);

        switch (args.Operator)
        {
            case CompareOperator.Between:
                criteria.Between(first, Bound(args.Value2, "value2", args.Type));
                break;
            case CompareOperator.NotBetween:
                criteria.NotBetween(first, Bound(args.Value2, "value2", args.Type));
                break;
            case CompareOperator.Equal:
                criteria.EqualTo(first);
                break;
            case CompareOperator.NotEqual:
                criteria.NotEqualTo(first);
                break;
            case CompareOperator.GreaterThan:
                criteria.GreaterThan(first);
                break;
            case CompareOperator.LessThan:
                criteria.LessThan(first);
                break;
            case CompareOperator.GreaterOrEqual:
                criteria.EqualOrGreaterThan(first);
                break;
            // Any operator not named above, including a missing one, falls through to
            // less-or-equal.
            default:
                criteria.EqualOrLessThan(first);
                break;
        }
    }

    /// <summary>A bound read for the type of data checked.</summary>
    private static string Bound(string? raw, string parameter, ValidationType type)
    {
        var text = Needed(raw, parameter, ExcelSchema.Snake(type));

        // Dates must be yyyy-MM-dd and are stored as the OLE Automation day number Excel keeps
        // dates as. For text length, the bound is still checked as a number.
        if (type == ValidationType.Date)
        {
            return DateTime.TryParseExact(text, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                       System.Globalization.DateTimeStyles.None, out var date)
                ? date.ToOADate().ToString(System.Globalization.CultureInfo.InvariantCulture)
                : throw new ExcelToolException($"Parameter '{parameter}' is '{text}', not a date such as 2026-12-31.");
        }

        if (!double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _))
        {
            throw new ExcelToolException($"Parameter '{parameter}' is '{text}', not a number.");
        }

        return text;
    }

    /// <summary>The messages Excel shows on an entry or a value that is not allowed.</summary>
    private static void Messages(DataValidationArgs args, IXLDataValidation validation)
    {
        if (args.ErrorTitle is { } errorTitle) validation.ErrorTitle = errorTitle;
        if (args.ErrorMessage is { } errorMessage) validation.ErrorMessage = errorMessage;
        // The error alert is always on, even without a title or message.
        validation.ShowErrorMessage = true;

        if (args.PromptTitle is { } promptTitle) validation.InputTitle = promptTitle;
        if (args.PromptMessage is { } promptMessage) validation.InputMessage = promptMessage;
        // The input prompt shows only when a prompt title or message is given.
        validation.ShowInputMessage = args.PromptTitle is not null || args.PromptMessage is not null;
    }
}
