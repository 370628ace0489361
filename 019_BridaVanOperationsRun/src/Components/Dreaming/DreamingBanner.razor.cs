using BridaVan.Operations.Run.Engine.Dreaming;
using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.Operations.Run.Services.Dreaming;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.Operations.Run.Components.Dreaming;

/// <summary>
/// The "Dreaming" banner shown above the test runs table: it surfaces the
/// post-run background analysis. It is driven by <see cref="DreamingState"/>:
/// <list type="bullet">
///   <item><b>Idle</b> — shows a count of runs to analyze with "Remind me later"
///   and "Analyze now" buttons.</item>
///   <item><b>Analyzing</b> — a compact progress bar with an ETA.</item>
///   <item><b>ResultsReady</b> — a subtitle with the number of new proposed changes
///   and possible problems, and a "Review now" button.</item>
///   <item><b>Failed</b> — the error message and a "Dismiss" button.</item>
/// </list>
/// A transient notice, when present, is shown above the banner.
/// </summary>
public class DreamingBanner : ComponentBase
{
    /// <summary>
    /// This is the outer frame shared by all four state sections, so they keep the same size and
    /// look when the state changes.
    /// </summary>
    private const string SectionClass = "rounded-lg border border-border bg-card px-5 py-4";

    /// <summary>The current Dreaming lifecycle state.</summary>
    [Parameter, EditorRequired]
    public DreamingState State { get; set; }

    /// <summary>Number of contributing runs since the last Dreaming (shown in <see cref="DreamingState.Idle"/>).</summary>
    [Parameter]
    public int RunsToAnalyze { get; set; }

    /// <summary>Whether there are enough runs to dream.</summary>
    [Parameter]
    public bool CanStart { get; set; }

    /// <summary>Reactive progress snapshot (shown in <see cref="DreamingState.Analyzing"/>).</summary>
    [Parameter]
    public DreamProgress? Progress { get; set; }

    /// <summary>Pending proposals (used for the actionable <see cref="DreamingState.ResultsReady"/> subtitle).</summary>
    [Parameter]
    public IReadOnlyList<DreamProposal> Pending { get; set; } = [];

    /// <summary>Number of pending proposals that are read-only advisories (problems to review).</summary>
    [Parameter]
    public int AdvisoryCount { get; set; }

    /// <summary>Cost summary for the analysis (used for the actionable <see cref="DreamingState.ResultsReady"/> subtitle).</summary>
    [Parameter]
    public DreamSessionSummary? LastSession { get; set; }

    /// <summary>Friendly message shown in <see cref="DreamingState.Failed"/>.</summary>
    [Parameter]
    public string? LastError { get; set; }

    /// <summary>Transient non-error notice shown above the banner.</summary>
    [Parameter]
    public string? LastNotice { get; set; }

    /// <summary>Invoked when the user clicks "Analyze now".</summary>
    [Parameter]
    public EventCallback OnAnalyze { get; set; }

    /// <summary>Invoked when the user clicks "Review now".</summary>
    [Parameter]
    public EventCallback OnReview { get; set; }

    /// <summary>Invoked when the user clicks "Remind me later" or "Dismiss".</summary>
    [Parameter]
    public EventCallback OnRemind { get; set; }

    /// <summary>
    /// The headline joins whichever counts are non-zero. For example, 2 pending and 1 advisory
    /// gives "2 proposed changes and 1 possible problem to review.", and 0 advisories gives "2
    /// proposed changes to review.". AdvisoryCount is counted separately from Pending.Count, so
    /// both can be non-zero.
    /// </summary>
    private string ReviewHeadline
    {
        get
        {
            var parts = new List<string>();
            if (Pending.Count > 0)
            {
                parts.Add($"{Pending.Count} proposed {(Pending.Count == 1 ? "change" : "changes")}");
            }

            if (AdvisoryCount > 0)
            {
                parts.Add($"{AdvisoryCount} possible {(AdvisoryCount == 1 ? "problem" : "problems")}");
            }

            // When both counts are zero a generic line is still shown, so the ResultsReady banner
            // never has an empty headline.
            if (parts.Count == 0)
            {
                return "New results to review.";
            }

            return string.Join(" and ", parts) + " to review.";
        }
    }

    /// <summary>
    /// The subtitle is rendered right after the headline, so it begins with a space. For example, 3
    /// runs with a cost gives " Analyzed 3 runs · &lt;cost&gt;.". Without a session it returns an
    /// empty string so only the headline shows.
    /// </summary>
    private string ReviewSubtitle
    {
        get
        {
            var summary = LastSession;
            if (summary is null)
            {
                return "";
            }

            var analyzed = $" Analyzed {summary.RunsAnalyzed} {(summary.RunsAnalyzed == 1 ? "run" : "runs")}";
            var cost = DreamCostFormat.Approx(summary.Cost);
            // When no approximate cost is available, the separator and cost are left out and the
            // sentence just ends after the run count.
            return cost is null ? analyzed + "." : $"{analyzed} · {cost}.";
        }
    }

    /// <summary>
    /// Only one state block is rendered, but the notice is independent of state and can appear
    /// above any of them, or alone. Each branch keeps its own fixed sequence number so the diff
    /// treats a state change as swapping one fragment for another.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (LastNotice is not null)
        {
            builder.AddContent(0, RenderNotice);
        }

        // In Idle the banner only renders when a start is allowed and at least one run is waiting.
        // Otherwise Idle renders nothing except a possible notice.
        if (State == DreamingState.Idle && CanStart && RunsToAnalyze > 0)
        {
            builder.AddContent(1, RenderIdle);
        }
        else if (State == DreamingState.Analyzing)
        {
            builder.AddContent(2, RenderAnalyzing);
        }
        else if (State == DreamingState.ResultsReady)
        {
            builder.AddContent(3, RenderResultsReady);
        }
        else if (State == DreamingState.Failed)
        {
            builder.AddContent(4, RenderFailed);
        }
    }

    private void RenderNotice(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "rounded-md border border-border bg-muted/40 px-3 py-2 text-xs text-muted-foreground flex items-start gap-2 mb-2");
        // The notice is informational only, so it uses a muted style and an info icon rather than
        // the alert styling of the Failed state.
        RenderIcon(builder, 2, "info", 13, "shrink-0 mt-0.5");
        builder.OpenElement(3, "span");
        builder.AddContent(4, LastNotice);
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderIdle(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", SectionClass);
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "flex items-start gap-3");
        RenderIcon(builder, 4, "sparkles", 20, "text-primary shrink-0 mt-0.5");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "flex-1 min-w-0");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "text-base font-semibold");
        // The count and its noun are separate text nodes. A value of 1 gives "1 test run to
        // analyze", and any other value gives the plural.
        builder.AddContent(9, RunsToAnalyze);
        builder.AddContent(10, " ");
        builder.AddContent(11, RunsToAnalyze == 1 ? "test run" : "test runs");
        builder.AddContent(12, " to analyze");
        builder.CloseElement();
        builder.AddMarkupContent(13, "<div class=\"text-xs text-muted-foreground mt-1\">Dreaming reviews your recent runs and proposes improvements to their rules.</div>");
        builder.CloseElement();

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "flex items-center gap-2 shrink-0");
        RenderButton(builder, 16, ButtonVariant.Ghost, OnRemind, content => content.AddContent(0, "Remind me later"));
        RenderButton(builder, 17, ButtonVariant.Default, OnAnalyze, content =>
        {
            RenderIcon(content, 0, "sparkles", 13, "mr-1.5");
            content.AddContent(1, "Analyze now");
        });
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderAnalyzing(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", SectionClass);
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "flex items-center gap-3");
        RenderIcon(builder, 4, "sparkles", 20, "text-primary shrink-0 animate-pulse");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "flex-1 min-w-0");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "flex items-baseline gap-2");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "text-sm font-medium");
        // Progress may be null early in the Analyzing state. The phase then falls back to a
        // generic label and the detail falls back to empty text.
        builder.AddContent(11, Progress?.Phase ?? "Analyzing");
        builder.CloseElement();
        // The ETA span is only emitted when an estimate exists. Sequences 12–15 are then absent,
        // which is fine because they stay fixed per element.
        if (Progress?.Eta is { } eta)
        {
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "text-xs text-muted-foreground ml-auto shrink-0 tabular-nums");
            builder.AddContent(14, EtaLabel.Format(eta));
            builder.AddContent(15, " left");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "text-xs text-muted-foreground mt-0.5 truncate");
        builder.AddContent(18, Progress?.Detail ?? "");
        builder.CloseElement();

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "h-1.5 w-full rounded-full bg-muted overflow-hidden mt-2");
        // A known percent sets the bar width directly. Without one, a pulsing third-width bar
        // shows indeterminate progress instead.
        if (Progress?.Percent is { } percent)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "h-full rounded-full bg-primary transition-all");
            builder.AddAttribute(23, "style", "width: " + percent.ToString() + "%");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(24, "<div class=\"h-full w-1/3 rounded-full bg-primary animate-pulse\"></div>");
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderResultsReady(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", SectionClass);
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "flex items-start gap-3");
        RenderIcon(builder, 4, "sparkles", 20, "text-primary shrink-0 mt-0.5");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "flex-1 min-w-0");
        builder.AddMarkupContent(7, "<div class=\"text-base font-semibold\">Dreaming results ready for review</div>");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "text-xs text-muted-foreground mt-1");
        builder.AddContent(10, ReviewHeadline);
        builder.AddContent(11, ReviewSubtitle);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "flex items-center gap-2 shrink-0");
        // Here "Remind me later" raises the same OnRemind callback as in Idle and the Failed
        // "Dismiss" button, so the parent decides what each means per state.
        RenderButton(builder, 14, ButtonVariant.Ghost, OnRemind, content => content.AddContent(0, "Remind me later"));
        RenderButton(builder, 15, ButtonVariant.Default, OnReview, content => content.AddContent(0, "Review now"));
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderFailed(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", SectionClass);
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "flex items-start gap-3");
        RenderIcon(builder, 4, "circle-alert", 20, "text-rose-600 shrink-0 mt-0.5");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "flex-1 min-w-0");
        builder.AddMarkupContent(7, "<div class=\"text-sm font-medium\">Dreaming couldn't finish</div>");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "text-xs text-muted-foreground mt-1 truncate");
        // A null error still shows a generic message. The truncate class keeps long errors to one
        // line.
        builder.AddContent(10, LastError ?? "The analysis failed.");
        builder.CloseElement();
        builder.CloseElement();

        // "Dismiss" uses OnRemind because there is no separate dismiss callback.
        RenderButton(builder, 11, ButtonVariant.Ghost, OnRemind, content => content.AddContent(0, "Dismiss"));

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The region gives the button its own sequence space, so the inner numbers 0–4 can repeat
    /// across calls. Each call site must still pass a distinct outer sequence.
    /// </summary>
    private void RenderButton(RenderTreeBuilder builder, int sequence, ButtonVariant variant, EventCallback onClick, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<BbButton>(0);
        builder.AddComponentParameter(1, "Variant", variant);
        builder.AddComponentParameter(2, "Size", ButtonSize.Small);
        // This wraps the parameterless callback into the MouseEventArgs form the button's OnClick
        // takes. Passing this as receiver lets this component re-render after the handler runs.
        builder.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddComponentParameter(4, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// This uses a region for the same reason as RenderButton: the inner sequence numbers restart
    /// per call, and only the outer sequence must be unique within the caller.
    /// </summary>
    private static void RenderIcon(RenderTreeBuilder builder, int sequence, string name, int size, string cssClass)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<LucideIcon>(0);
        builder.AddComponentParameter(1, "Name", name);
        builder.AddComponentParameter(2, "Size", size);
        builder.AddComponentParameter(3, "Class", cssClass);
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
