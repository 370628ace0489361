using System.Globalization;

using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.TestCenter.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.Operations.Run.Components.Runs;

/// <summary>
/// The run filter controls: a From/To time window, three quick
/// <c>From</c> shortcuts (Today, Last 7 days, This month), a To "Now" button,
/// Kind, Trigger and Outcome toggle groups, and reset. Renders only the
/// controls — the caller owns the surrounding layout. Each change reports
/// the whole new <see cref="RunFilter"/> to the parent through
/// <see cref="OnFilterChanged"/>; <see cref="Filter"/> is the value the
/// parent last handed back.
/// </summary>
public class RunFilterFields : ComponentBase
{
    private const string FieldClass =
        "h-7 w-full px-2 text-xs border border-input rounded-md bg-background outline-none focus:border-ring";

    private const string ShortcutClass =
        "h-6 shrink-0 px-1.5 text-[11px] rounded-md border border-input text-muted-foreground hover:bg-muted hover:text-foreground";

    private const string CheckboxClass = "h-3.5 w-3.5 rounded border-input";

    private const string GroupClass = "flex flex-col gap-1";

    private const string OptionClass = "flex items-center gap-1.5 cursor-pointer";

    /// <summary>
    /// Label, the window computed when clicked, and hover text. The order here is the order the
    /// buttons appear in.
    /// </summary>
    private static readonly (string Label, FromWindow Window, string Title)[] FromShortcuts =
    [
        ("Today", FromWindow.Today, "From midnight today"),
        ("Last 7 days", FromWindow.LastSevenDays, "From midnight seven days ago, today included"),
        ("This month", FromWindow.ThisMonth, "From midnight on the 1st of this month"),
    ];

    /// <summary>
    /// This is kept across renders so the per-item loop handlers are not rebuilt from scratch on
    /// each render.
    /// </summary>
    private readonly LoopHandlers _loop = new();

    /// <summary>
    /// Required, since every checkbox and picker value is read from it. None is the empty filter.
    /// </summary>
    [Parameter, EditorRequired]
    public RunFilter Filter { get; set; } = RunFilter.None;

    /// <summary>
    /// Receives the complete new filter for every change, not just the field that changed.
    /// </summary>
    [Parameter]
    public EventCallback<RunFilter> OnFilterChanged { get; set; }

    /// <summary>
    /// The sources runs can come from. While empty, the Trigger group
    /// stays out.
    /// </summary>
    [Parameter]
    public IReadOnlyList<RunSource> Sources { get; set; } = [];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals, never computed, so the renderer can match frames
        // between renders. Inside each loop every item reuses the same numbers, so items are
        // matched by position.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex flex-col gap-3 text-xs");

        // From: the picker and its shortcuts.
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", GroupClass);
        builder.AddMarkupContent(4, "<span class=\"text-muted-foreground\">From</span>\n        ");
        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "type", "datetime-local");
        builder.AddAttribute(7, "aria-label", "From");
        builder.AddAttribute(8, "class", FieldClass);
        builder.AddAttribute(9, "value", LocalInput(Filter.From));
        builder.AddAttribute(10, "onchange",
            EventCallback.Factory.Create<ChangeEventArgs>(this, FromChangedAsync));
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n        ");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "flex items-center gap-1 pt-0.5");
        foreach (var (label, window, title) in FromShortcuts)
        {
            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "type", "button");
            builder.AddAttribute(16, "title", title);
            builder.AddAttribute(17, "class", ShortcutClass);
            // Each button is bound to its own window value. The start is computed at click time,
            // not at render time.
            builder.AddAttribute(18, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(
                    this, _loop.For<FromWindow>(window, FromWindowAsync)));
            builder.AddContent(19, label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n    ");

        // To: the picker and the Now button.
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", GroupClass);
        builder.AddMarkupContent(23, "<span class=\"text-muted-foreground\">To</span>\n        ");
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "flex items-center gap-1");
        builder.OpenElement(26, "input");
        builder.AddAttribute(27, "type", "datetime-local");
        builder.AddAttribute(28, "aria-label", "To");
        builder.AddAttribute(29, "class", FieldClass);
        builder.AddAttribute(30, "value", LocalInput(Filter.To));
        builder.AddAttribute(31, "onchange",
            EventCallback.Factory.Create<ChangeEventArgs>(this, ToChangedAsync));
        builder.CloseElement();
        builder.AddMarkupContent(32, "\n            ");
        builder.OpenElement(33, "button");
        builder.AddAttribute(34, "type", "button");
        builder.AddAttribute(35, "title", "Set the end of the window to right now");
        builder.AddAttribute(36, "class", "h-7 shrink-0 px-2 text-xs rounded-md border border-input hover:bg-muted");
        builder.AddAttribute(37, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, ToNowAsync));
        builder.AddMarkupContent(38, "\n                Now\n            ");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(39, "\n\n    ");

        // Kind.
        builder.OpenElement(40, "fieldset");
        builder.AddAttribute(41, "class", GroupClass);
        builder.AddMarkupContent(42, "<legend class=\"text-muted-foreground\">Kind</legend>");
        // There is one checkbox per enum member, in declaration order, so adding a member to
        // RunKind or RunOutcome adds a checkbox.
        foreach (var kind in Enum.GetValues<RunKind>())
        {
            builder.OpenElement(43, "label");
            builder.AddAttribute(44, "class", OptionClass);
            builder.OpenElement(45, "input");
            builder.AddAttribute(46, "type", "checkbox");
            builder.AddAttribute(47, "class", CheckboxClass);
            builder.AddAttribute(48, "aria-label", KindLabel(kind));
            // The checked state comes from Filter on every render, so it follows what the parent
            // passes back rather than the browser's own toggle.
            builder.AddAttribute(49, "checked", Filter.Kind.Contains(kind));
            builder.AddAttribute(50, "onchange",
                EventCallback.Factory.Create<ChangeEventArgs>(
                    this, _loop.For<RunKind, ChangeEventArgs>(kind, KindChangedAsync)));
            builder.CloseElement();
            builder.AddMarkupContent(51, "\n                ");
            builder.OpenElement(52, "span");
            builder.AddContent(53, KindLabel(kind));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // Trigger, only when sources are known.
        if (Sources.Count > 0)
        {
            builder.OpenElement(54, "fieldset");
            builder.AddAttribute(55, "class", GroupClass);
            builder.AddMarkupContent(56, "<legend class=\"text-muted-foreground\">Trigger</legend>");
            foreach (var source in Sources)
            {
                builder.OpenElement(57, "label");
                builder.AddAttribute(58, "class", OptionClass);
                builder.OpenElement(59, "input");
                builder.AddAttribute(60, "type", "checkbox");
                builder.AddAttribute(61, "class", CheckboxClass);
                builder.AddAttribute(62, "aria-label", source.ToString());
                builder.AddAttribute(63, "checked", Filter.Source.Contains(source));
                builder.AddAttribute(64, "onchange",
                    EventCallback.Factory.Create<ChangeEventArgs>(
                        this, _loop.For<RunSource, ChangeEventArgs>(source, SourceChangedAsync)));
                builder.CloseElement();
                builder.AddMarkupContent(65, "\n                    ");
                builder.OpenElement(66, "span");
                // The source's own ToString supplies both the visible text and the aria-label.
                builder.AddContent(67, source);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Outcome.
        builder.OpenElement(68, "fieldset");
        builder.AddAttribute(69, "class", GroupClass);
        builder.AddMarkupContent(70, "<legend class=\"text-muted-foreground\">Outcome</legend>");
        foreach (var outcome in Enum.GetValues<RunOutcome>())
        {
            builder.OpenElement(71, "label");
            builder.AddAttribute(72, "class", OptionClass);
            builder.OpenElement(73, "input");
            builder.AddAttribute(74, "type", "checkbox");
            builder.AddAttribute(75, "class", CheckboxClass);
            builder.AddAttribute(76, "aria-label", outcome.ToString());
            builder.AddAttribute(77, "checked", Filter.Outcome.Contains(outcome));
            builder.AddAttribute(78, "onchange",
                EventCallback.Factory.Create<ChangeEventArgs>(
                    this, _loop.For<RunOutcome, ChangeEventArgs>(outcome, OutcomeChangedAsync)));
            builder.CloseElement();
            builder.AddMarkupContent(79, "\n                ");
            builder.OpenElement(80, "span");
            builder.AddContent(81, outcome);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(82, "\n\n    ");

        // Reset.
        builder.OpenElement(83, "button");
        builder.AddAttribute(84, "type", "button");
        builder.AddAttribute(85, "class", "self-end text-muted-foreground hover:text-foreground disabled:opacity-50");
        // The button is disabled when the filter is already empty, so it has nothing to clear.
        builder.AddAttribute(86, "disabled", Filter.IsEmpty);
        builder.AddAttribute(87, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, ResetAsync));
        builder.AddMarkupContent(88, "\n        Reset filters\n    ");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Every kind other than Plan is labelled "Test run". A new RunKind member would get that label
    /// until it has its own case.
    /// </summary>
    private static string KindLabel(RunKind kind) => kind switch
    {
        RunKind.Plan => "Plan run",
        _ => "Test run",
    };

    /// <summary>
    /// Keeps the start of the picked minute as entered. Cleared or unparsable text gives null,
    /// which clears the lower bound.
    /// </summary>
    private Task FromChangedAsync(ChangeEventArgs e) =>
        ChangeAsync(Filter with { From = ParseLocalInput(Text(e)) });

    /// <summary>
    /// Unlike From, which keeps the start of the picked minute, To is moved to the end of that
    /// minute. Cleared or unparsable text gives null, which clears the bound.
    /// </summary>
    private Task ToChangedAsync(ChangeEventArgs e) =>
        // The To value is the end of the minute it names — the picker is
        // minute-grained.
        ChangeAsync(Filter with
        {
            To = EndOfMinute(ParseLocalInput(Text(e))),
        });

    /// <summary>
    /// This is the exact current instant, not rounded to a minute. The picker then shows the
    /// current minute, truncated.
    /// </summary>
    private Task ToNowAsync() => ChangeAsync(Filter with { To = DateTimeOffset.Now });

    private Task FromWindowAsync(FromWindow window) =>
        ChangeAsync(Filter with { From = StartOf(window) });

    // Midnight today, midnight six days before today, or midnight on the 1st
    // of this month, in local time.
    private static DateTimeOffset StartOf(FromWindow window) => window switch
    {
        FromWindow.Today => StartOfToday(),
        FromWindow.LastSevenDays => StartOfToday().AddDays(-6),
        _ => StartOfThisMonth(),
    };

    private static DateTimeOffset StartOfToday()
    {
        var now = DateTimeOffset.Now;
        // Midnight is built with the current offset, in local time, not UTC.
        return new DateTimeOffset(now.Year, now.Month, now.Day, 0, 0, 0, now.Offset);
    }

    private static DateTimeOffset StartOfThisMonth()
    {
        var now = DateTimeOffset.Now;
        return new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, now.Offset);
    }

    /// <summary>
    /// A checkbox onchange carries a bool. Any other value is treated as unchecked, which removes
    /// the kind.
    /// </summary>
    private Task KindChangedAsync(RunKind kind, ChangeEventArgs e) =>
        ChangeAsync(Filter.With(kind, e.Value is true));

    private Task SourceChangedAsync(RunSource source, ChangeEventArgs e) =>
        ChangeAsync(Filter.With(source, e.Value is true));

    private Task OutcomeChangedAsync(RunOutcome outcome, ChangeEventArgs e) =>
        ChangeAsync(Filter.With(outcome, e.Value is true));

    /// <summary>
    /// The filter goes back to RunFilter.None as a whole, so the time window is cleared along with
    /// all three checkbox groups.
    /// </summary>
    private Task ResetAsync() => ChangeAsync(RunFilter.None);

    /// <summary>
    /// The component never changes Filter itself. The change shows only after the parent stores the
    /// new value and passes it back in as Filter.
    /// </summary>
    private Task ChangeAsync(RunFilter filter) => OnFilterChanged.InvokeAsync(filter);

    /// <summary>
    /// A value that isn't a string becomes empty text. Empty text fails to parse, so the bound
    /// becomes null.
    /// </summary>
    private static string Text(ChangeEventArgs e) => e.Value as string ?? "";

    // The datetime-local picker value — minute precision, no zone (the
    // invariant culture keeps the attribute stable). Always formatted in
    // local time so the value matches how the picker renders the filter.
    private const string LocalInputFormat = "yyyy-MM-ddTHH:mm";

    /// <summary>
    /// A null bound renders as no value, which leaves the picker empty.
    /// </summary>
    private static string? LocalInput(DateTimeOffset? at) =>
        at?.LocalDateTime.ToString(LocalInputFormat, CultureInfo.InvariantCulture);

    // The picked local time, as a local moment; null when the text does not
    // parse.
    private static DateTimeOffset? ParseLocalInput(string text) =>
        DateTimeOffset.TryParseExact(
            text,
            [LocalInputFormat, "yyyy-MM-ddTHH:mm:ss"],
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeLocal,
            out var value)
            ? value
            : null;

    // A To bound names the end of the picked minute (see ToChangedAsync):
    // one tick before the next minute starts.
    private static DateTimeOffset? EndOfMinute(DateTimeOffset? at) =>
        at?.AddMinutes(1).AddTicks(-1);

    /// <summary>
    /// This enum is used only for the From shortcuts. StartOf maps each member to a local midnight.
    /// </summary>
    private enum FromWindow
    {
        Today,
        LastSevenDays,
        ThisMonth,
    }
}
