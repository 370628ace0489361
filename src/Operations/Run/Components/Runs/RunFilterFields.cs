using System.Globalization;
using System.Linq;

using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.TestCenter.Components;

using BlazorBlueprint.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.Operations.Run.Components.Runs;

/// <summary>
/// <see cref="RunFilter"/>のFrom・To・Kind・Source(Trigger)・Outcome・Resetを編集する絞り込みUI。
/// 変更は<see cref="OnFilterChanged"/>へ流し、親が絞り込みを反映する。
/// </summary>
public class RunFilterFields : ComponentBase {

    /// <summary>
    /// 現在の絞り込み。
    /// </summary>
    [Parameter, EditorRequired]
    public RunFilter Filter { get; set; } = RunFilter.None;

    /// <summary>
    /// 絞り込みが変わったときに新しい<see cref="RunFilter"/>を受け取る。
    /// </summary>
    [Parameter]
    public EventCallback<RunFilter> OnFilterChanged { get; set; }

    /// <summary>
    /// Trigger（Source）チェックボックス群の候補。0件ならこのブロックは描かない。
    /// </summary>
    [Parameter]
    public IReadOnlyList<RunSource> Sources { get; set; } = [];

    /// <summary>
    /// This is a single instance per component, and the render tree takes per-item callbacks from
    /// it for the shortcut buttons and checkboxes.
    /// </summary>
    private readonly LoopHandlers _loop = new();

    private const string FieldClass = "h-7 w-full px-2 text-xs border border-input rounded-md bg-background outline-none focus:border-ring";

    // <input type=datetime-local>の値フォーマット
    private const string LocalInputFormat = "yyyy-MM-ddTHH:mm";

    // よく使う開始窓の定義（本日・直近7日・今月）
    private static readonly (string Label, FromWindow Window, string Title)[] FromShortcuts =
    [
        ("Today", FromWindow.Today, "From midnight today"),
        ("Last 7 days", FromWindow.LastSevenDays, "From midnight seven days ago, today included"),
        ("This month", FromWindow.ThisMonth, "From midnight on the 1st of this month")
    ];

    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex flex-col gap-3 text-xs");

        // From
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "flex flex-col gap-1");
        builder.AddMarkupContent(4, "<span class=\"text-muted-foreground\">From</span>");
        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "type", "datetime-local");
        builder.AddAttribute(7, "aria-label", "From");
        builder.AddAttribute(8, "class", FieldClass);
        builder.AddAttribute(9, "autocapitalize", "off");
        builder.AddAttribute(10, "autocorrect", "off");
        builder.AddAttribute(11, "spellcheck", "false");
        // Value is rewritten from Filter on every render, so an entry the parent does not accept
        // reverts to the current bound.
        builder.AddAttribute(12, "value", LocalInput(Filter.From));
        builder.AddAttribute(13, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, FromChangedAsync));
        builder.CloseElement();
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "flex items-center gap-1 pt-0.5");
        foreach (var (label, window, title) in FromShortcuts) {
            builder.OpenComponent<BbButton>(17);
            builder.AddComponentParameter(18, "Variant", ButtonVariant.Outline);
            builder.AddComponentParameter(19, "Size", ButtonSize.Small);
            builder.AddComponentParameter(20, "Class", "h-6 px-1.5 text-xs");
            builder.AddComponentParameter(21, "title", title);
            builder.AddComponentParameter(22, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<FromWindow>(window, FromWindowAsync)));
            builder.AddComponentParameter(23, "ChildContent", (RenderFragment)(content => content.AddContent(24, label)));
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.CloseElement();

        // To
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "flex flex-col gap-1");
        builder.AddMarkupContent(28, "<span class=\"text-muted-foreground\">To</span>");
        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "flex items-center gap-1");
        builder.OpenElement(31, "input");
        builder.AddAttribute(32, "type", "datetime-local");
        builder.AddAttribute(33, "aria-label", "To");
        builder.AddAttribute(34, "class", FieldClass);
        builder.AddAttribute(35, "autocapitalize", "off");
        builder.AddAttribute(36, "autocorrect", "off");
        builder.AddAttribute(37, "spellcheck", "false");
        builder.AddAttribute(38, "value", LocalInput(Filter.To));
        builder.AddAttribute(39, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToChangedAsync));
        builder.CloseElement();
        builder.OpenComponent<BbButton>(41);
        builder.AddComponentParameter(42, "Variant", ButtonVariant.Outline);
        builder.AddComponentParameter(43, "Size", ButtonSize.Small);
        builder.AddComponentParameter(44, "Class", "h-7 shrink-0 px-2 text-xs");
        builder.AddComponentParameter(45, "title", "Set the end of the window to right now");
        builder.AddComponentParameter(46, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToNowAsync));
        builder.AddComponentParameter(47, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(48, "Now")));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        // Kind
        builder.OpenElement(50, "fieldset");
        builder.AddAttribute(51, "class", "flex flex-col gap-1");
        builder.AddMarkupContent(52, "<legend class=\"text-muted-foreground\">Kind</legend>");
        // One checkbox is drawn for every RunKind value, so a new enum member appears here without
        // further edits. Its label falls back to "Test run" unless KindLabel gives it a case.
        foreach (var kind in Enum.GetValues<RunKind>()) {
            // The id ties the checkbox to its label through For, so it must be unique on the page.
            // Two instances of this component would produce the same ids.
            var id = $"run-filter-kind-{kind}";
            builder.OpenComponent<BbField>(53);
            builder.AddComponentParameter(54, "Orientation", FieldOrientation.Horizontal);
            builder.AddComponentParameter(55, "ChildContent", (RenderFragment)(field => {
                field.OpenComponent<BbCheckbox>(56);
                field.AddComponentParameter(57, "Id", id);
                field.AddComponentParameter(58, "AriaLabel", KindLabel(kind));
                // Checked is recomputed from Filter on every render. The box shows what the parent
                // passed back, not what was clicked.
                field.AddComponentParameter(59, "Checked", Filter.Kind.Contains(kind));
                field.AddComponentParameter(60, "CheckedChanged",
                    EventCallback.Factory.Create<bool>(this, _loop.For<RunKind, bool>(kind, KindChangedAsync)));
                field.CloseComponent();
                field.OpenComponent<BbFieldLabel>(62);
                field.AddComponentParameter(63, "For", id);
                field.AddComponentParameter(64, "Class", "text-xs font-normal");
                field.AddComponentParameter(65, "ChildContent", (RenderFragment)(label => label.AddContent(66, KindLabel(kind))));
                field.CloseComponent();
            }));
            builder.CloseComponent();
        }
        builder.CloseElement();

        // Trigger（候補0件なら描かない）
        if (Sources.Count > 0) {
            builder.OpenElement(67, "fieldset");
            builder.AddAttribute(68, "class", "flex flex-col gap-1");
            builder.AddMarkupContent(69, "<legend class=\"text-muted-foreground\">Trigger</legend>");
            foreach (var source in Sources) {
                // Source ids come from ToString, so two sources that format the same way would
                // clash.
                var id = $"run-filter-source-{source}";
                builder.OpenComponent<BbField>(70);
                builder.AddComponentParameter(71, "Orientation", FieldOrientation.Horizontal);
                builder.AddComponentParameter(72, "ChildContent", (RenderFragment)(field => {
                    field.OpenComponent<BbCheckbox>(73);
                    field.AddComponentParameter(74, "Id", id);
                    field.AddComponentParameter(75, "AriaLabel", source.ToString());
                    field.AddComponentParameter(76, "Checked", Filter.Source.Contains(source));
                    field.AddComponentParameter(77, "CheckedChanged",
                        EventCallback.Factory.Create<bool>(this, _loop.For<RunSource, bool>(source, SourceChangedAsync)));
                    field.CloseComponent();
                    field.OpenComponent<BbFieldLabel>(79);
                    field.AddComponentParameter(80, "For", id);
                    field.AddComponentParameter(81, "Class", "text-xs font-normal");
                    field.AddComponentParameter(82, "ChildContent", (RenderFragment)(label => label.AddContent(83, source)));
                    field.CloseComponent();
                }));
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        // Outcome
        builder.OpenElement(84, "fieldset");
        builder.AddAttribute(85, "class", "flex flex-col gap-1");
        builder.AddMarkupContent(86, "<legend class=\"text-muted-foreground\">Outcome</legend>");
        foreach (var outcome in Enum.GetValues<RunOutcome>()) {
            var id = $"run-filter-outcome-{outcome}";
            builder.OpenComponent<BbField>(87);
            builder.AddComponentParameter(88, "Orientation", FieldOrientation.Horizontal);
            builder.AddComponentParameter(89, "ChildContent", (RenderFragment)(field => {
                field.OpenComponent<BbCheckbox>(90);
                field.AddComponentParameter(91, "Id", id);
                field.AddComponentParameter(92, "AriaLabel", outcome.ToString());
                field.AddComponentParameter(93, "Checked", Filter.Outcome.Contains(outcome));
                field.AddComponentParameter(94, "CheckedChanged",
                    EventCallback.Factory.Create<bool>(this, _loop.For<RunOutcome, bool>(outcome, OutcomeChangedAsync)));
                field.CloseComponent();
                field.OpenComponent<BbFieldLabel>(96);
                field.AddComponentParameter(97, "For", id);
                field.AddComponentParameter(98, "Class", "text-xs font-normal");
                field.AddComponentParameter(99, "ChildContent", (RenderFragment)(label => label.AddContent(100, outcome)));
                field.CloseComponent();
            }));
            builder.CloseComponent();
        }
        builder.CloseElement();

        // Reset
        builder.OpenComponent<TextLink>(102);
        builder.AddComponentParameter(103, "Tone", TextLinkTone.Muted);
        builder.AddComponentParameter(104, "Class", "self-end");
        // Reset is disabled when the filter is already empty, so clicking it never sends an
        // unchanged filter.
        builder.AddComponentParameter(105, "Disabled", Filter.IsEmpty);
        builder.AddComponentParameter(106, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetAsync));
        builder.AddComponentParameter(107, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(108, "Reset filters")));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Any kind other than Plan is labelled as a test run.
    /// </summary>
    private static string KindLabel(RunKind kind) => kind switch {
        RunKind.Plan => "Plan run",
        _ => "Test run"
    };

    /// <summary>
    /// A cleared or unreadable From entry sets From to null and removes the lower bound.
    /// </summary>
    private Task FromChangedAsync(ChangeEventArgs e)
        => ChangeAsync(Filter with { From = ParseLocalInput(Text(e)) });


    /// <summary>
    /// Only the typed To value is widened to the end of its minute. ToNowAsync keeps the exact
    /// current instant.
    /// </summary>
    private Task ToChangedAsync(ChangeEventArgs e)
        => ChangeAsync(Filter with { To = EndOfMinute(ParseLocalInput(Text(e))) });

    /// <summary>
    /// DateTimeOffset.Now is taken at click time, so later runs fall outside the window until To is
    /// changed again.
    /// </summary>
    private Task ToNowAsync()
        => ChangeAsync(Filter with { To = DateTimeOffset.Now });

    /// <summary>
    /// From欄のショートカットで選べる開始窓。
    /// </summary>
    private enum FromWindow { Today, LastSevenDays, ThisMonth }

    private Task FromWindowAsync(FromWindow window)
        => ChangeAsync(Filter with { From = StartOf(window) });

    /// <summary>
    /// Last 7 days starts six days before today's midnight, so today counts as the seventh day: on
    /// the 10th it starts at the 4th, 00:00.
    /// </summary>
    private static DateTimeOffset StartOf(FromWindow window) => window switch {
        FromWindow.Today => StartOfToday(),
        FromWindow.LastSevenDays => StartOfToday().AddDays(-6),
        _ => StartOfThisMonth()
    };

    // 端末ローカル時計の本日0:00
    private static DateTimeOffset StartOfToday() {
        // The date parts and the offset come from a single read of the clock, so they cannot
        // straddle midnight.
        var now = DateTimeOffset.Now;
        // The current offset is reused for midnight. On a day when the local offset changes,
        // midnight may carry a different real offset.
        return new DateTimeOffset(now.Year, now.Month, now.Day, 0, 0, 0, now.Offset);
    }

    // 今月の1日0:00（ローカル時間）
    private static DateTimeOffset StartOfThisMonth() {
        // Like StartOfToday, this reads the clock once and keeps the current offset.
        var now = DateTimeOffset.Now;
        return new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, now.Offset);
    }

    private Task KindChangedAsync(RunKind kind, bool ticked)
        => ChangeAsync(Filter.With(kind, ticked));

    private Task SourceChangedAsync(RunSource source, bool ticked)
        => ChangeAsync(Filter.With(source, ticked));

    private Task OutcomeChangedAsync(RunOutcome outcome, bool ticked)
        => ChangeAsync(Filter.With(outcome, ticked));

    private Task ResetAsync()
        => ChangeAsync(RunFilter.None);

    /// <summary>
    /// Every edit goes through the parent. This component never changes Filter itself, so nothing
    /// shows the change until the parent passes a new Filter.
    /// </summary>
    private Task ChangeAsync(RunFilter filter)
        => OnFilterChanged.InvokeAsync(filter);

    /// <summary>
    /// A value that is missing or is not a string is treated as empty text, which parses to null.
    /// </summary>
    private static string Text(ChangeEventArgs e)
        => e.Value as string ?? "";

    // datetime-local入力へ載せる端末ローカル値。値が無ければ空欄
    private static string? LocalInput(DateTimeOffset? at)
        => at is { } value
            ? value.LocalDateTime.ToString(LocalInputFormat, CultureInfo.InvariantCulture)
            : null;

    /// <summary>
    /// Browsers may send seconds when the field holds them, so both the minute format and the
    /// seconds format are accepted. AssumeLocal reads the value in the device's offset, the same
    /// clock LocalInput writes with, so a value survives the round trip. An empty string or any
    /// other shape yields null, which clears that bound.
    /// </summary>
    private static DateTimeOffset? ParseLocalInput(string text)
        => DateTimeOffset.TryParseExact(
            text,
            [LocalInputFormat, "yyyy-MM-ddTHH:mm:ss"],
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeLocal,
            out var parsed)
            ? parsed
            : null;

    // Toは入力した分を丸ごと含める（その分の末尾まで）
    private static DateTimeOffset? EndOfMinute(DateTimeOffset? at)
        => at is { } value ? value.AddMinutes(1).AddTicks(-1) : null;
}
