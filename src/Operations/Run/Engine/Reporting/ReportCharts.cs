using System.Globalization;
using System.Net;
using System.Text;

namespace BridaVan.Operations.Run.Engine.Reporting;

/// <summary>
/// The two CI charts, hand-drawn as inline <c>&lt;svg&gt;</c>. No charting
/// library: the geometry lives here where the report's own palette does.
///
/// <para>
/// Deterministic, like everything else in the report — same data, same bytes.
/// Coordinates are formatted with <see cref="CultureInfo.InvariantCulture"/>,
/// because a comma decimal separator would turn <c>width="100.5"</c> into a broken
/// attribute on a German machine and nowhere else. They're formatted anyway,
/// rather than interpolated raw: the default formatting of a
/// <see cref="double"/> can flip to scientific notation, and an SVG path with
/// <c>1E+02</c> in it is silently invalid.
/// </para>
/// </summary>
public static class ReportCharts
{
    /// <summary>How many tests get a bar.</summary>
    public const int MaxTestsPerChart = 25;

    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    private const int Width = 720;
    private const int PercentScale = 100;
    private const int LegendMarkSize = 10;
    private const int LegendTextGap = 6;
    private const int LegendBaseline = 12;

    // Horizontal bars
    private const int RowHeight = 30;
    private const int RowsTop = 40;
    private const int LabelColumn = 200;
    private const int RateColumn = 92;
    private const int RowBarHeight = 12;
    private const int RowBarTop = 9;
    private const int RowTextBaseline = 19;
    private const int MaxTestLabel = 28;
    private const int RateCountGap = 40;
    private const int PercentTickLift = 8;
    private const int GridOverhang = 4;

    // Line chart
    private const int DayHeight = 230;
    private const int DayTop = 34;
    private const int DayBottom = 26;
    private const int DayLeft = 34;
    private const int DayRight = 24;
    private const int GridLines = 4;
    private const int TickBaselineShift = 3;
    private const int AxisTextPadding = 6;
    private const int MaxDayLabels = 8;
    private const double DotRadius = 2.6;
    private const int MagnitudeStep = 10;

    // Classes rather than inline attributes, so the stylesheet owns the colours.
    private const string Style =
        "<style>"
        + ".c-pass{fill:#16a34a}.c-fail{fill:#25244d}.c-broken{fill:#b9bad6}.c-track{fill:#efeff5}"
        + ".l-pass{stroke:#16a34a;stroke-width:2.2;fill:none;stroke-linejoin:round}"
        + ".l-fail{stroke:#25244d;stroke-width:2.2;fill:none;stroke-linejoin:round}"
        + ".a-pass{fill:#16a34a;fill-opacity:.16}.a-fail{fill:#25244d;fill-opacity:.10}"
        + ".dot-pass{fill:#fff;stroke:#16a34a;stroke-width:1.6}.dot-fail{fill:#fff;stroke:#25244d;stroke-width:1.6}"
        + ".c-grid{stroke:#e9e9f0;stroke-width:1}.c-axis{stroke:#cfd0dc;stroke-width:1}"
        + ".c-tick{fill:#7a7b8f;font:400 9px var(--font-mono)}"
        + ".c-label{fill:#25244d;font:600 10.5px var(--font-sans)}"
        + ".c-legend{fill:#4a4b60;font:500 10px var(--font-sans)}"
        + ".c-rate{fill:#25244d;font:600 13px var(--font-sans);letter-spacing:-.01em}"
        + ".c-count{fill:#7a7b8f;font:500 9px var(--font-mono)}"
        + "</style>";

    /// <summary>Where the percentage axis gets a tick and a gridline.</summary>
    private static readonly int[] PercentGrid = [0, 25, 50, 75, 100];

    /// <summary>
    /// The leading digits a gridline step may have, before its power of ten.
    /// </summary>
    private static readonly int[] NiceSteps = [1, 2, 3, 4, 5, 6, 8];

    /// <summary>
    /// Horizontal bars, one <b>test</b> per row, the lowest pass rate first.
    /// Each bar is split into the test's passed, failed and not conclusive runs.
    ///
    /// <para>
    /// A test without a pass rate gets no row, rather than a zero-width bar that
    /// would read as a measured zero.
    /// </para>
    /// </summary>
    public static string PassRatePerTest(IReadOnlyList<ManagementTestRow> tests, int max = MaxTestsPerChart)
    {
        // The ordinal name tie-break fixes the order of equal pass rates independent of culture,
        // so the same data yields the same bytes.
        var rows = tests
            .Where(t => t.Counts.PassRate is not null)
            .OrderBy(t => t.Counts.PassRate)
            .ThenBy(t => t.Name, StringComparer.Ordinal)
            .Take(max)
            .ToList();

        // With no qualifying tests there is still one row of height, 40 + 30 = 70. The legend and
        // percentage axis then have room to draw.
        var height = RowsTop + Math.Max(1, rows.Count) * RowHeight;
        var sb = Open(height, "Pass rate per test");
        // 720 − 200 − 92 = 428 units for the bar between the label and rate columns.
        const int barWidth = Width - LabelColumn - RateColumn;

        AppendLegend(sb, ("c-pass", "Passed"), ("c-fail", "Failed"), ("c-broken", "Not conclusive"));

        // The percentage axis along the top, ticked and gridded.
        foreach (var p in PercentGrid)
        {
            // Worked example: the 50% tick sits at 200 + 428 × 50 / 100 = 414.
            var x = LabelColumn + barWidth * p / 100.0;
            sb.Append(Invariant, $"<line class=\"c-grid\" x1=\"{x:0.#}\" y1=\"{RowsTop - GridOverhang}\" x2=\"{x:0.#}\" y2=\"{height}\"/>");
            sb.Append(Invariant, $"<text class=\"c-tick\" x=\"{x:0.#}\" y=\"{RowsTop - PercentTickLift}\" text-anchor=\"middle\">{p}%</text>");
        }

        for (var i = 0; i < rows.Count; i++)
        {
            AppendTestRow(sb, rows[i], RowsTop + i * RowHeight, barWidth);
        }

        return Close(sb);
    }

    private static void AppendTestRow(StringBuilder sb, ManagementTestRow row, int y, int barWidth)
    {
        // The cast to double makes the segment widths fractional. Without it, integer division
        // would round each segment down and leave the three short of the track.
        var total = (double)row.Counts.Total;
        // The segments share the Total denominator and are laid end to end. If Passed + Failed +
        // NotConclusive equals Total, they fill the 428-wide track exactly.
        var pass = barWidth * row.Counts.Passed / total;
        var fail = barWidth * row.Counts.Failed / total;
        var broken = barWidth * row.Counts.NotConclusive / total;
        var barY = y + RowBarTop;

        sb.Append(Invariant, $"<g><title>{WebUtility.HtmlEncode(row.Name)}: {row.Counts.Passed} passed, {row.Counts.Failed} failed, {row.Counts.NotConclusive} not conclusive</title>");
        // The name is clipped before encoding, so an entity such as &amp; is never cut in half.
        sb.Append(Invariant, $"<text class=\"c-label\" x=\"0\" y=\"{y + RowTextBaseline}\">{WebUtility.HtmlEncode(Clip(row.Name))}</text>");
        sb.Append(Invariant, $"<rect class=\"c-track\" x=\"{LabelColumn}\" y=\"{barY}\" width=\"{barWidth}\" height=\"{RowBarHeight}\"/>");
        sb.Append(Invariant, $"<rect class=\"c-pass\" x=\"{LabelColumn}\" y=\"{barY}\" width=\"{pass:0.##}\" height=\"{RowBarHeight}\"/>");
        sb.Append(Invariant, $"<rect class=\"c-fail\" x=\"{LabelColumn + pass:0.##}\" y=\"{barY}\" width=\"{fail:0.##}\" height=\"{RowBarHeight}\"/>");
        sb.Append(Invariant, $"<rect class=\"c-broken\" x=\"{LabelColumn + pass + fail:0.##}\" y=\"{barY}\" width=\"{broken:0.##}\" height=\"{RowBarHeight}\"/>");
        sb.Append(Invariant, $"<text class=\"c-rate\" x=\"{Width - RateCountGap}\" y=\"{y + RowTextBaseline}\" text-anchor=\"end\">{row.Counts.PassRate}%</text>");
        sb.Append(Invariant, $"<text class=\"c-count\" x=\"{Width}\" y=\"{y + RowTextBaseline}\" text-anchor=\"end\">{row.Counts.Passed}/{row.Counts.Decided}</text></g>");
    }

    /// <summary>
    /// Per day: a filled <b>band for the executions</b> (<c>c-fail</c>,
    /// 10% opacity) whose lower edge is a
    /// <b><c>c-pass</c> line for the passes</b> — so the band's thickness at a
    /// date is the tests that did not pass that day, and the passes below it read
    /// as a height held to a line.
    /// </summary>
    public static string ExecutionsPerDay(IReadOnlyList<ManagementDay> days)
    {
        // With no days the top falls back to NiceMax(0) = 4. The empty chart still gets a grid and
        // axis labels.
        var max = NiceMax(days.Count == 0 ? 0 : days.Max(d => d.Tests));
        // The plot area is 720 − 34 − 24 = 662 wide and 230 − 34 − 26 = 170 tall.
        var plot = new Plot(DayLeft, DayTop, Width - DayLeft - DayRight, DayHeight - DayTop - DayBottom, max, days.Count);

        var sb = Open(DayHeight, "Tests per day");

        AppendLegend(sb, ("c-pass", "Passed"), ("c-fail", "Not passed"));
        AppendGrid(sb, plot);

        // Area, Band and the dots index the first and last points, so they need at least one day.
        if (days.Count > 0)
        {
            var passed = days.Select((d, i) => plot.Point(i, d.Passed)).ToList();
            var executed = days.Select((d, i) => plot.Point(i, d.Tests)).ToList();

            // The fills first, so the lines paint over them.
            sb.Append(Invariant, $"<path class=\"a-pass\" d=\"{Area(passed, plot.Bottom)}\"/>");
            // Executed points run forward, then passed points run back, closing one polygon. Both
            // lists come from the same days in the same order, so they have equal lengths.
            sb.Append(Invariant, $"<path class=\"a-fail\" d=\"{Band(executed, passed)}\"/>");
            // The executions line goes under the passes line. Where every test passed, the two
            // coincide and the pass colour shows.
            sb.Append(Invariant, $"<path class=\"l-fail\" d=\"{Line(executed)}\"/>");
            sb.Append(Invariant, $"<path class=\"l-pass\" d=\"{Line(passed)}\"/>");

            AppendDots(sb, days, executed, passed);
        }

        AppendDayLabels(sb, days, plot);
        return Close(sb);
    }

    private static void AppendGrid(StringBuilder sb, Plot plot)
    {
        for (var step = 0; step <= GridLines; step++)
        {
            // Exact integer division, because NiceMax returned a multiple of GridLines. For
            // example, with a top of 40 the ticks are 0, 10, 20, 30 and 40.
            var value = plot.Max * step / GridLines;
            var y = plot.Bottom - plot.Height * step / (double)GridLines;
            // Whole numbers on the axis: the nice maximum keeps every step whole.
            sb.Append(Invariant, $"<line class=\"{(step == 0 ? "c-axis" : "c-grid")}\" x1=\"{plot.Left}\" y1=\"{y:0.#}\" x2=\"{plot.Left + plot.Span}\" y2=\"{y:0.#}\"/>");
            sb.Append(Invariant, $"<text class=\"c-tick\" x=\"{plot.Left - AxisTextPadding}\" y=\"{y + TickBaselineShift:0.#}\" text-anchor=\"end\">{value}</text>");
        }
    }

    /// <summary>
    /// The two per-day counts as dots, the executions first and the passes over
    /// them. <b>Only where there's a run that day</b>: a dot on a 0 would read
    /// as a measured zero.
    /// </summary>
    private static void AppendDots(
        StringBuilder sb, IReadOnlyList<ManagementDay> days,
        List<(double X, double Y)> executed, List<(double X, double Y)> passed)
    {
        for (var i = 0; i < days.Count; i++)
        {
            // Days with no run still keep a point in the lines above. Only the dot is dropped.
            if (days[i].Tests == 0)
            {
                continue;
            }
            sb.Append(Invariant, $"<g><title>{days[i].Date:yyyy-MM-dd}: {days[i].Passed} of {days[i].Tests} passed</title>");
            sb.Append(Invariant, $"<circle class=\"dot-fail\" cx=\"{executed[i].X:0.##}\" cy=\"{executed[i].Y:0.##}\" r=\"{DotRadius}\"/>");
            sb.Append(Invariant, $"<circle class=\"dot-pass\" cx=\"{passed[i].X:0.##}\" cy=\"{passed[i].Y:0.##}\" r=\"{DotRadius}\"/></g>");
        }
    }

    private static void AppendDayLabels(StringBuilder sb, IReadOnlyList<ManagementDay> days, Plot plot)
    {
        // Every day when there are few; thinned when there are many, so the axis
        // stays legible without a rotated label.
        var step = Math.Max(1, (int)Math.Ceiling(days.Count / (double)MaxDayLabels));
        for (var i = 0; i < days.Count; i += step)
        {
            var x = plot.XAt(i);
            sb.Append(Invariant, $"<text class=\"c-tick\" x=\"{x:0.#}\" y=\"{DayHeight - AxisTextPadding}\" text-anchor=\"middle\">{days[i].Date:MMM d}</text>");
        }
    }

    /// <summary>A polyline through the points.</summary>
    private static string Line(List<(double X, double Y)> points)
    {
        return string.Join(" ", points.Select((p, i) => string.Create(
            Invariant, $"{(i == 0 ? "M" : "L")}{p.X:0.##},{p.Y:0.##}")));
    }

    /// <summary>The same line closed down to the baseline, for the fill behind it.</summary>
    private static string Area(List<(double X, double Y)> points, double bottom)
    {
        // Closing from the last point down to the baseline and back to the first point's x keeps
        // the fill under the line only.
        return string.Create(Invariant, $"{Line(points)} L{points[^1].X:0.##},{bottom:0.##} L{points[0].X:0.##},{bottom:0.##} Z");
    }

    /// <summary>The upper line with the lower one's points appended reversed, so the fill sits between them.</summary>
    private static string Band(List<(double X, double Y)> upper, List<(double X, double Y)> lower)
    {
        // The lower line is reversed so the path walks back along it. Appending it in order would
        // cross the band over itself.
        return Line(upper) + " " + string.Join(" ", lower.AsEnumerable().Reverse()
            .Select(p => string.Create(Invariant, $"L{p.X:0.##},{p.Y:0.##}"))) + " Z";
    }

    private static StringBuilder Open(int height, string label)
    {
        var sb = new StringBuilder();
        // The viewBox is fixed (width 720) and the height is this chart's; with
        // width="100%" and no fixed height the whole image scales together, so
        // the text keeps its proportions.
        sb.Append(Invariant, $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {Width} {height}\" width=\"100%\" role=\"img\" aria-label=\"{label}\">");
        sb.Append(Style);
        return sb;
    }

    private static string Close(StringBuilder sb)
    {
        return sb.Append("</svg>").ToString();
    }

    private static void AppendLegend(StringBuilder sb, params (string Swatch, string Meaning)[] entries)
    {
        // Rough widths, and they don't need to be exact — each entry is its own
        // <text>, so the worst outcome of being a little out is a narrower gap.
        var x = 0.0;
        foreach (var (swatch, meaning) in entries)
        {
            sb.Append(Invariant, $"<rect class=\"{swatch}\" x=\"{x:0.#}\" y=\"3\" width=\"{LegendMarkSize}\" height=\"{LegendMarkSize}\" rx=\"2\"/>");
            sb.Append(Invariant, $"<text class=\"c-legend\" x=\"{x + LegendMarkSize + LegendTextGap:0.#}\" y=\"{LegendBaseline}\">{meaning}</text>");
            // Each entry's advance is the swatch, the gap, about 6 units per character and an
            // 18-unit spacing. "Passed" advances 10 + 6 + 36 + 18 = 70.
            x += LegendMarkSize + LegendTextGap + meaning.Length * 6 + 18;
        }
    }

    /// <summary>
    /// Rounds the axis top up so that each gridline step is a whole number made
    /// of one of the <see cref="NiceSteps"/> times a power of ten, and the top is
    /// at least the data's maximum.
    /// </summary>
    internal static int NiceMax(int value)
    {
        // Worked example: a busiest day of 37 needs a step of at least ceil(37 / 4) = 10. Since 8
        // × 1 < 10, the magnitude grows to 10 and the step becomes 1 × 10, so the top is 40. A
        // value of 0 still needs a step of 1, giving a top of 4. The result is therefore never
        // zero, and Plot.Point can divide by it.
        var needed = Math.Max(1, (int)Math.Ceiling(value / (double)GridLines));
        var magnitude = 1;
        // Grow the power of ten until the largest nice digit reaches the needed step. After this
        // loop, First below always finds a match.
        while (NiceSteps[^1] * magnitude < needed)
        {
            magnitude *= MagnitudeStep;
        }
        var step = NiceSteps.First(step => step * magnitude >= needed);
        // The top is always a multiple of GridLines. This keeps every tick in AppendGrid a whole
        // number.
        return step * magnitude * GridLines;
    }

    private static string Clip(string name)
    {
        // A clipped name keeps 27 characters plus the ellipsis, so it is exactly MaxTestLabel
        // characters long.
        return name.Length <= MaxTestLabel ? name : name[..(MaxTestLabel - 1)] + "…";
    }

    private readonly record struct Plot(double Left, double Top, double Span, double Height, int Max, int Days)
    {
        private const double Middle = 0.5;

        public double Bottom => Top + Height;

        public double XAt(int day)
        {
            // One day draws in the middle rather than at the left edge.
            return Days <= 1
                ? Left + (Span * Middle)
                : Left + (Span * day / (Days - 1));
        }

        public (double X, double Y) Point(int day, int value)
        {
            // Y grows downward in SVG, so the value is subtracted from Bottom. Max is never zero
            // because it comes from NiceMax.
            return (XAt(day), Bottom - (Height * value / Max));
        }
    }
}
