using System.Globalization;
using System.Net;
using System.Text;

namespace BridaVan.Operations.Run.Engine.Reporting;

/// <summary>
/// The two charts the reporting overview speaks in, drawn as static SVG.
///
/// Neither needs JavaScript: the rate is already a number, so a bar per test and a
/// point per day are facts, not interpretations of raw rows. Every geometry value
/// is measured off a fixed internal coordinate system, so a chart is identical in
/// the preview and in the PDF and scales with its container.
/// </summary>
public static class ReportCharts
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    private static readonly int[] PercentGrid = [0, 25, 50, 75, 100];

    /// <summary>
    /// Must stay ascending: `NiceMax` relies on `[^1]` being the largest step and on `First`
    /// finding the smallest one that fits.
    /// </summary>
    private static readonly int[] NiceSteps = [1, 2, 3, 4, 5, 6, 8];

    /// <summary>
    /// The classes of the chart's marks, carried inside every chart so that it
    /// looks the same wherever it is embedded.
    /// </summary>
    private const string Style =
        "<style>" +
        ".c-pass{fill:#16a34a}.c-fail{fill:#25244d}.c-broken{fill:#b9bad6}.c-track{fill:#efeff5}" +
        ".l-pass{stroke:#16a34a;stroke-width:2.2;fill:none;stroke-linejoin:round}" +
        ".l-fail{stroke:#25244d;stroke-width:2.2;fill:none;stroke-linejoin:round}" +
        ".a-pass{fill:#16a34a;fill-opacity:.16}.a-fail{fill:#25244d;fill-opacity:.10}" +
        ".dot-pass{fill:#fff;stroke:#16a34a;stroke-width:1.6}.dot-fail{fill:#fff;stroke:#25244d;stroke-width:1.6}" +
        ".c-grid{stroke:#e9e9f0;stroke-width:1}.c-axis{stroke:#cfd0dc;stroke-width:1}" +
        ".c-tick{fill:#7a7b8f;font:400 9px var(--font-mono)}.c-label{fill:#25244d;font:600 10.5px var(--font-sans)}" +
        ".c-legend{fill:#4a4b60;font:500 10px var(--font-sans)}.c-rate{fill:#25244d;font:600 13px var(--font-sans);letter-spacing:-.01em}" +
        ".c-count{fill:#7a7b8f;font:500 9px var(--font-mono)}" +
        "</style>";

    /// <summary>At most this many tests are drawn by default, see <see cref="PassRatePerTest"/>.</summary>
    public const int MaxTestsPerChart = 25;

    private const int Width = 720;
    private const int PercentScale = 100;
    private const int LegendMarkSize = 10;
    private const int LegendTextGap = 6;
    private const int LegendBaseline = 12;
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

    /// <summary>
    /// At most <paramref name="max"/> of the executed <paramref name="tests"/>, drawn
    /// as one bar per test, rising from the worst pass rate to the best.
    /// </summary>
    /// <remarks>
    /// Ties are broken by name, so re-running the report draws the same bars in
    /// the same order.
    /// </remarks>
    public static string PassRatePerTest(IReadOnlyList<ManagementTestRow> tests, int max = MaxTestsPerChart)
    {
        // Never drawn: the rate is undefined over zero executions, so a skipped test
        // would have to be invented a place on the scale.
        var drawn = tests
            .Where(t => t.Counts.Executed > 0)
            .OrderBy(t => t.Counts.PassRate)
            .ThenBy(t => t.Name, StringComparer.Ordinal)
            .Take(max)
            .ToList();
        // At least one row high, so an empty chart still shows its legend and percent ticks. For
        // example, 3 tests give 40 + 3×30 = 130.
        var height = RowsTop + (Math.Max(1, drawn.Count) * RowHeight);

        var chart = Open(height, "Pass rate per test");
        // This is 720 − 200 − 92 = 428 units. Bars start at x = 200, and the rate and count share
        // the last 92.
        var barWidth = Width - LabelColumn - RateColumn;
        AppendLegend(chart,
        [
            ("c-pass", "Passed"),
            ("c-fail", "Failed"),
            ("c-broken", "Broken"),
        ]);
        // The gridlines run over the bars only: a test's name and its numbers are
        // never behind a line.
        foreach (var percent in PercentGrid)
        {
            // For example, 50% gives 200 + 428×50/100 = 414.
            var x = LabelColumn + (barWidth * percent / (double)PercentScale);
            chart.Append(Invariant, $"""<line class="c-grid" x1="{x:0.#}" y1="{RowsTop - GridOverhang}" x2="{x:0.#}" y2="{height}"/>""");
            chart.Append(Invariant, $"""<text class="c-tick" x="{x:0.#}" y="{RowsTop - PercentTickLift}" text-anchor="middle">{percent}%</text>""");
        }

        for (var i = 0; i < drawn.Count; i++)
        {
            // Row i starts at y = 40 + 30i, so the first bar's top is at 49.
            AppendTestRow(chart, drawn[i], y: RowsTop + (i * RowHeight), barWidth: barWidth);
        }

        return Close(chart);
    }

    /// <summary>One test: its name, a proportional bar, its pass rate and its counts.</summary>
    /// <remarks>
    /// The bar is split into the three outcomes the row carries, each sized by
    /// its share of the executions, and its title names the same counts — the
    /// picture is what was measured, never a number invented for drawing.
    /// </remarks>
    private static void AppendTestRow(StringBuilder sb, ManagementTestRow row, int y, int barWidth)
    {
        // Never zero: `PassRatePerTest` draws only tests with `Executed > 0`, so the widths are
        // never infinite or NaN.
        var denominator = (double)row.Counts.Executed;
        // For example, 6 passed of 8 with a 428-wide bar gives 321. The segments lie end to end
        // and fill the bar only when passed, failed and broken account for every execution; any
        // rest shows the track.
        var passed = barWidth * row.Counts.Passed / denominator;
        var failed = barWidth * row.Counts.Failed / denominator;
        var broken = barWidth * row.Counts.Broken / denominator;
        var barTop = y + RowBarTop;

        sb.Append(Invariant, $"""<g><title>{WebUtility.HtmlEncode(row.Name)}: {row.Counts.Passed} passed, {row.Counts.Failed} failed, {row.Counts.Broken} broken</title>""");
        // The name is clipped before encoding, so the cut counts characters of the name rather
        // than entity text.
        sb.Append(Invariant, $"""<text class="c-label" x="0" y="{y + RowTextBaseline}">{WebUtility.HtmlEncode(Clip(row.Name))}</text>""");
        sb.Append(Invariant, $"""<rect class="c-track" x="{LabelColumn}" y="{barTop}" width="{barWidth}" height="{RowBarHeight}"/>""");
        sb.Append(Invariant, $"""<rect class="c-pass" x="{LabelColumn}" y="{barTop}" width="{passed:0.##}" height="{RowBarHeight}"/>""");
        sb.Append(Invariant, $"""<rect class="c-fail" x="{LabelColumn + passed:0.##}" y="{barTop}" width="{failed:0.##}" height="{RowBarHeight}"/>""");
        sb.Append(Invariant, $"""<rect class="c-broken" x="{LabelColumn + passed + failed:0.##}" y="{barTop}" width="{broken:0.##}" height="{RowBarHeight}"/>""");
        // The rate ends at 680 and the count ends at the right edge, 720.
        sb.Append(Invariant, $"""<text class="c-rate" x="{Width - RateCountGap}" y="{y + RowTextBaseline}" text-anchor="end">{row.Counts.PassRate}%</text>""");
        sb.Append(Invariant, $"""<text class="c-count" x="{Width}" y="{y + RowTextBaseline}" text-anchor="end">{row.Counts.Passed}/{row.Counts.Executed}</text></g>""");
    }

    /// <summary>Executions and passes per day over the report's period.</summary>
    public static string ExecutionsPerDay(IReadOnlyList<ManagementDay> days)
    {
        // An empty period still yields `NiceMax(0)` = 4. The ceiling is therefore never zero, and
        // `Plot.Point` can divide by it.
        var ceiling = NiceMax(days.Count == 0 ? 0 : days.Max(d => d.Executed));
        // The plot area starts at (34, 34) and is 662 wide and 170 high.
        var plot = new Plot(DayLeft, DayTop, Width - DayLeft - DayRight, DayHeight - DayTop - DayBottom, ceiling, days.Count);
        var chart = Open(DayHeight, "Tests executed per day");
        AppendLegend(chart,
        [
            ("c-pass", "Passed"),
            ("c-fail", "Failed or broken"),
        ]);
        AppendGrid(chart, plot);

        if (days.Count > 0)
        {
            // Two lines and the band between them: executed at the top end,
            // passed beneath it. A single day lands in the middle of the span, so
            // a point is never pinned to the left edge.
            var passed = days.Select((d, i) => plot.Point(i, d.Passed)).ToList();
            var executed = days.Select((d, i) => plot.Point(i, d.Executed)).ToList();

            // SVG paints in document order. Fills go first so that the lines stay visible, and the
            // passed line is drawn last, on top.
            chart.Append(Invariant, $"""<path class="a-pass" d="{Area(passed, plot.Bottom)}"/>""");
            chart.Append(Invariant, $"""<path class="a-fail" d="{Band(executed, passed)}"/>""");
            chart.Append(Invariant, $"""<path class="l-fail" d="{Line(executed)}"/>""");
            chart.Append(Invariant, $"""<path class="l-pass" d="{Line(passed)}"/>""");

            // Dots come after the lines so that they sit on top of them.
            AppendDots(chart, days, executed, passed);
        }

        AppendDayLabels(chart, days, plot);

        return Close(chart);
    }

    /// <summary>Horizontal gridlines and their values, the axis line strongest.</summary>
    private static void AppendGrid(StringBuilder sb, Plot plot)
    {
        for (var i = 0; i <= GridLines; i++)
        {
            // Exact in integer arithmetic because `NiceMax` always returns a multiple of four. For
            // example, a ceiling of 40 gives ticks at 0, 10, 20, 30 and 40.
            var value = plot.Max * i / GridLines;
            // SVG y grows downward, so values rise from `Bottom`.
            var y = plot.Bottom - (plot.Height * i / (double)GridLines);
            sb.Append(Invariant, $"""<line class="{(i == 0 ? "c-axis" : "c-grid")}" x1="{plot.Left}" y1="{y:0.#}" x2="{plot.Left + plot.Span}" y2="{y:0.#}"/>""");
            sb.Append(Invariant, $"""<text class="c-tick" x="{plot.Left - AxisTextPadding:0.#}" y="{y + TickBaselineShift:0.#}" text-anchor="end">{value}</text>""");
        }
    }

    /// <summary>A pass dot on top of an executed dot, titled in words as well as colour.</summary>
    private static void AppendDots(StringBuilder sb, IReadOnlyList<ManagementDay> days, List<(double X, double Y)> executed, List<(double X, double Y)> passed)
    {
        for (var i = 0; i < days.Count; i++)
        {
            // A day without executions gets no dots, but both lines still pass through it at zero.
            if (days[i].Executed == 0)
            {
                continue;
            }

            sb.Append(Invariant, $"""<g><title>{days[i].Date:yyyy-MM-dd}: {days[i].Passed} of {days[i].Executed} passed</title>""");
            sb.Append(Invariant, $"""<circle class="dot-fail" cx="{executed[i].X:0.##}" cy="{executed[i].Y:0.##}" r="{DotRadius}"/>""");
            sb.Append(Invariant, $"""<circle class="dot-pass" cx="{passed[i].X:0.##}" cy="{passed[i].Y:0.##}" r="{DotRadius}"/></g>""");
        }
    }

    /// <summary>At most eight day labels, spaced evenly over a period of any length.</summary>
    private static void AppendDayLabels(StringBuilder sb, IReadOnlyList<ManagementDay> days, Plot plot)
    {
        // For example, 30 days give a step of ceil(30/8) = 4, so labels fall on days 0, 4, …, 28,
        // which is eight labels.
        var step = Math.Max(1, (int)Math.Ceiling(days.Count / (double)MaxDayLabels));
        for (var i = 0; i < days.Count; i += step)
        {
            sb.Append(Invariant, $"""<text class="c-tick" x="{plot.X(i):0.#}" y="224" text-anchor="middle">{days[i].Date:MMM d}</text>""");
        }
    }

    private static string Line(List<(double X, double Y)> points)
        => string.Join(" ", points.Select((p, i) => string.Create(Invariant, $"{(i == 0 ? "M" : "L")}{p.X:0.##},{p.Y:0.##}")));

    /// <summary>
    /// Needs at least one point. It is called only when there are days.
    /// </summary>
    private static string Area(List<(double X, double Y)> points, double bottom)
        => string.Create(Invariant, $"{Line(points)} L{points[^1].X:0.##},{bottom:0.##} L{points[0].X:0.##},{bottom:0.##} Z");

    /// <summary>The space between two point series, as one closed path for fill.</summary>
    private static string Band(List<(double X, double Y)> upper, List<(double X, double Y)> lower)
        => $"{Line(upper)} {string.Join(" ", lower.Reverse<(double X, double Y)>().Select(p => string.Create(Invariant, $"L{p.X:0.##},{p.Y:0.##}")))} Z";

    private static StringBuilder Open(int height, string label)
    {
        var sb = new StringBuilder();
        // Coordinates live in the fixed 720-wide viewBox, and `width="100%"` scales that to the
        // container.
        sb.Append(Invariant, $"""<svg xmlns="http://www.w3.org/2000/svg" viewBox="0 0 {Width} {height}" width="100%" role="img" aria-label="{label}">""");
        sb.Append(Style);
        return sb;
    }

    private static string Close(StringBuilder sb) => sb.Append("</svg>").ToString();

    /// <summary>
    /// A legend entry is swatch, gap, text; the next entry begins one gap after
    /// that text ends, and the run starts at the left edge.
    /// </summary>
    private static void AppendLegend(StringBuilder sb, (string CssClass, string Label)[] entries)
    {
        const int GapWidth = 18;
        const int TextAdvance = 6;

        var x = 0.0;
        foreach (var (cssClass, label) in entries)
        {
            sb.Append(Invariant, $"""<rect class="{cssClass}" x="{x:0.#}" y="3" width="{LegendMarkSize}" height="{LegendMarkSize}" rx="2"/>""");
            sb.Append(Invariant, $"""<text class="c-legend" x="{x + LegendMarkSize + LegendTextGap:0.#}" y="{LegendBaseline}">{label}</text>""");
            // Text width is estimated at six units per character. For example, "Passed" advances x
            // by 10 + 6 + 36 + 18 = 70.
            x += LegendMarkSize + LegendTextGap + (label.Length * TextAdvance) + GapWidth;
        }
    }

    /// <summary>
    /// A round ceiling over <paramref name="value"/> that splits into four equal
    /// intervals of 1, 2, 3, 4, 5, 6 or 8 ×10ⁿ each.
    /// </summary>
    internal static int NiceMax(int value)
    {
        // Divided by four because the axis has four intervals. For example, 37 needs 10 per
        // interval, magnitude 10 and step 1, so the ceiling is 40. 100 needs 25, giving step 3 and
        // a ceiling of 120.
        var needed = Math.Max(1, (int)Math.Ceiling(value / 4.0));
        var magnitude = 1;
        // Grows until the largest step covers `needed`, so the `First` below always finds a match.
        while (NiceSteps[^1] * magnitude < needed)
        {
            magnitude *= MagnitudeStep;
        }

        return NiceSteps.First(step => step * magnitude >= needed) * magnitude * GridLines;
    }

    /// <summary>A test name cut to fit the label column.</summary>
    private static string Clip(string name)
        => name.Length > MaxTestLabel ? name[..(MaxTestLabel - 1)] + "…" : name;

    private readonly record struct Plot(double Left, double Top, double Span, double Height, int Max, int Days)
    {
        private const double Middle = 0.5;

        public double Bottom => Top + Height;

        /// <summary>
        /// With several days the first sits at `Left` and the last at `Left + Span`. A single day
        /// is centred: 34 + 662×0.5 = 365.
        /// </summary>
        public double X(int day) => Days > 1 ? Left + (Span * day / (Days - 1)) : Left + (Span * Middle);

        /// <summary>
        /// `Max` is at least four, so this division is defined.
        /// </summary>
        public (double X, double Y) Point(int day, int value) => (X(day), Bottom - (Height * value / Max));
    }
}
