namespace BridaVan.Operations.Run.Components.Dreaming;

using BridaVan.Operations.Run.Services.Dreaming;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Engine.Dreaming;
using Engine.Runs;
using Engine.Reporting;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

public class DreamingBanner : ComponentBase
{
    /// <summary>
    /// Current lifecycle state.
    /// </summary>
    [Parameter, EditorRequired]
    public DreamingState State { get; set; }

    /// <summary>
    /// Number of completed runs that are not yet part of a closed analysis session.
    /// </summary>
    [Parameter]
    public int RunsToAnalyze { get; set; }

    /// <summary>
    /// Whether the user may currently start an analysis pass.
    /// </summary>
    [Parameter]
    public bool CanStart { get; set; }

    /// <summary>
    /// Progress details while the analysis is running.
    /// </summary>
    [Parameter]
    public DreamProgress? Progress { get; set; }

    /// <summary>
    /// Pending proposals to review.
    /// </summary>
    [Parameter]
    public IReadOnlyList<DreamProposal> Pending { get; set; } = [];

    /// <summary>
    /// Number of failure advisories included in the current review.
    /// </summary>
    [Parameter]
    public int AdvisoryCount { get; set; }

    /// <summary>
    /// The most recently closed analysis session, when one exists.
    /// Used only to summarise the review in the banner (runs analyzed,
    /// cost). Null before the first session has closed.
    /// </summary>
    [Parameter]
    public DreamSessionSummary? LastSession { get; set; }

    /// <summary>
    /// Error from the last run when <see cref="State"/> is <see cref="DreamingState.Failed"/>.
    /// </summary>
    [Parameter]
    public string? LastError { get; set; }

    /// <summary>
    /// One-shot notice. When set, the banner shows it as an informational alert
    /// above the state-specific content.
    /// </summary>
    [Parameter]
    public string? LastNotice { get; set; }

    /// <summary>
    /// Called when the user starts manual analysis from the NewData state.
    /// </summary>
    [Parameter]
    public EventCallback OnAnalyze { get; set; }

    /// <summary>
    /// Called when the user opens the review from the ReviewReady state.
    /// </summary>
    [Parameter]
    public EventCallback OnReview { get; set; }

    /// <summary>
    /// Called when the user dismisses the current alert (remind later / dismiss).
    /// </summary>
    [Parameter]
    public EventCallback OnRemind { get; set; }

    /// <summary>
    /// Builds the review sentence from the pending proposal count and the advisory count,
    /// pluralising each and joining them with "and". Example: 3 proposals and 1 advisory give "3
    /// proposed changes and 1 possible problem to review." When both are zero it falls back to a
    /// generic sentence, so the banner never reads "0 ... to review".
    /// </summary>
    private string ReviewHeadline
    {
        get
        {
            List<string> parts = [];
            // Zero counts are left out entirely rather than shown as "0 proposed changes".
            if (Pending.Count > 0)
            {
                parts.Add($"{Pending.Count} proposed {(Pending.Count == 1 ? "change" : "changes")}");
            }

            if (AdvisoryCount > 0)
            {
                parts.Add($"{AdvisoryCount} possible {(AdvisoryCount == 1 ? "problem" : "problems")}");
            }

            return parts.Count > 0 ? string.Join(" and ", parts) + " to review." : "New results to review.";
        }
    }

    /// <summary>
    /// Muted one-line summary of the session that produced the current
    /// review — runs analyzed plus, when the engine reported one, the
    /// estimated cost. Empty when no session has closed yet.
    /// </summary>
    private string ReviewSubtitle
    {
        get
        {
            // LastSession is read once into a local so the null check and the later reads see the
            // same instance.
            DreamSessionSummary? session = LastSession;
            if (session is null)
            {
                return "";
            }

            // The leading space is intentional: this text is appended directly after
            // ReviewHeadline's closing period. Example: " Analyzed 4 runs · <cost>."
            string runsPart = $" Analyzed {session.RunsAnalyzed} {(session.RunsAnalyzed == 1 ? "run" : "runs")}";
            // Approx may return null when no cost is available; the cost segment and its separator
            // are then dropped, giving " Analyzed 1 run."
            string? costText = CostFormat.Approx(session.Cost);
            return costText is not null
                ? $"{runsPart} · {costText}."
                : $"{runsPart}.";
        }
    }

    /// <summary>
    /// Sequence numbers are literal and unique across every branch so the renderer's diff can match
    /// frames between renders. Keep each one fixed to its call and give new calls unused numbers
    /// rather than renumbering.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The notice is read into a local once so the alert and its child fragment show the same
        // text in this render.
        string? notice = LastNotice;
        // The notice is rendered before the state content and does not return, so it stacks above
        // whichever state banner follows. An empty string still shows an alert; only null hides
        // it.
        if (notice is not null)
        {
            builder.OpenComponent<BbAlert>(0);
            builder.AddComponentParameter(1, "Variant", AlertVariant.Default);
            builder.AddComponentParameter(2, "Class", "mb-2");
            builder.AddComponentParameter(3, "Icon", (RenderFragment)(icon =>
            {
                icon.OpenComponent<LucideIcon>(4);
                icon.AddComponentParameter(5, "Name", "info");
                icon.AddComponentParameter(6, "Size", 14);
                icon.CloseComponent();
            }));
            builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<BbAlertDescription>(8);
                content.AddComponentParameter(9, "ChildContent", (RenderFragment)(text => text.AddContent(10, notice)));
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }

        // The invitation shows only when all three conditions hold. NewData with CanStart false or
        // zero runs falls through the remaining checks and, unless a notice is set, renders
        // nothing.
        if (State == DreamingState.Idle && CanStart && RunsToAnalyze > 0)
        {
            builder.OpenComponent<BbAlert>(11);
            builder.AddComponentParameter(12, "Variant", AlertVariant.Info);
            builder.AddComponentParameter(13, "Icon", (RenderFragment)(icon =>
            {
                icon.OpenComponent<LucideIcon>(14);
                icon.AddComponentParameter(15, "Name", "sparkles");
                icon.AddComponentParameter(16, "Size", 16);
                icon.CloseComponent();
            }));
            builder.AddComponentParameter(17, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<BbAlertTitle>(18);
                content.AddComponentParameter(19, "ChildContent", (RenderFragment)(title =>
                    title.AddContent(20, $"{RunsToAnalyze} {(RunsToAnalyze == 1 ? "test run" : "test runs")} to analyze")));
                content.CloseComponent();

                content.OpenComponent<BbAlertDescription>(21);
                content.AddComponentParameter(22, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(23, "Dreaming reviews your recent runs and proposes improvements to their rules.")));
                content.CloseComponent();
            }));
            builder.AddComponentParameter(24, "Actions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<BbButton>(25);
                actions.AddComponentParameter(26, "Variant", ButtonVariant.Ghost);
                actions.AddComponentParameter(27, "Size", ButtonSize.Small);
                // Remind and Analyze are wrapped as MouseEventArgs callbacks bound to this
                // component, so the component re-renders after the parent's handler completes.
                actions.AddComponentParameter(28, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRemind));
                actions.AddComponentParameter(29, "ChildContent", (RenderFragment)(label => label.AddContent(30, "Remind me later")));
                actions.CloseComponent();

                actions.OpenComponent<BbButton>(31);
                actions.AddComponentParameter(32, "Variant", ButtonVariant.Default);
                actions.AddComponentParameter(33, "Size", ButtonSize.Small);
                actions.AddComponentParameter(34, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAnalyze));
                actions.AddComponentParameter(35, "ChildContent", (RenderFragment)(label =>
                {
                    label.OpenComponent<LucideIcon>(36);
                    label.AddComponentParameter(37, "Name", "sparkles");
                    label.AddComponentParameter(38, "Size", 13);
                    label.AddComponentParameter(39, "Class", "mr-1.5");
                    label.CloseComponent();
                    label.AddContent(40, "Analyze now");
                }));
                actions.CloseComponent();
            }));
            builder.CloseComponent();
            // Each state branch returns after its alert, so at most one state banner renders below
            // the optional notice.
            return;
        }

        if (State == DreamingState.Analyzing)
        {
            builder.OpenComponent<BbAlert>(41);
            builder.AddComponentParameter(42, "Variant", AlertVariant.Info);
            builder.AddComponentParameter(43, "Icon", (RenderFragment)(icon =>
            {
                // A null Percent means progress is indeterminate, so a spinner stands in for the
                // static icon. Once a percentage exists, the bar below shows motion instead.
                if (Progress?.Percent is null)
                {
                    icon.OpenComponent<BbSpinner>(44);
                    icon.AddComponentParameter(45, "Size", SpinnerSize.Small);
                    icon.CloseComponent();
                }
                else
                {
                    icon.OpenComponent<LucideIcon>(46);
                    icon.AddComponentParameter(47, "Name", "sparkles");
                    icon.AddComponentParameter(48, "Size", 16);
                    icon.CloseComponent();
                }
            }));
            builder.AddComponentParameter(49, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<BbAlertTitle>(50);
                content.AddComponentParameter(51, "ChildContent", (RenderFragment)(title =>
                {
                    title.OpenElement(52, "span");
                    title.AddAttribute(53, "class", "flex items-baseline gap-2");
                    // Without progress details the title falls back to "Analyzing", and the ETA is
                    // simply omitted.
                    title.AddContent(54, Progress?.Phase ?? "Analyzing");
                    if (Progress?.Eta is TimeSpan eta)
                    {
                        title.OpenElement(55, "span");
                        title.AddAttribute(56, "class", "text-xs text-muted-foreground ml-auto shrink-0 tabular-nums");
                        // The ETA is pushed to the right edge with tabular digits so the title
                        // does not jitter as the value ticks down, for example "2m left".
                        title.AddContent(57, EtaLabel.Format(eta));
                        title.AddContent(58, " left");
                        title.CloseElement();
                    }

                    title.CloseElement();
                }));
                content.CloseComponent();

                content.OpenComponent<BbAlertDescription>(59);
                content.AddComponentParameter(60, "ChildContent", (RenderFragment)(text =>
                {
                    text.OpenElement(61, "span");
                    text.AddAttribute(62, "class", "block truncate");
                    // The detail line renders even when empty so the description keeps a stable
                    // height while it is running.
                    text.AddContent(63, Progress?.Detail ?? "");
                    text.CloseElement();
                    // The progress bar appears only when a percent is known. It is scaled against
                    // a fixed Max of 100, so Percent is expected in 0..100.
                    if (Progress?.Percent is int percent)
                    {
                        text.OpenComponent<BbProgress>(64);
                        text.AddComponentParameter(65, "Value", (double)percent);
                        text.AddComponentParameter(66, "Max", 100d);
                        text.AddComponentParameter(67, "Class", "mt-2");
                        text.CloseComponent();
                    }
                }));
                content.CloseComponent();
            }));
            builder.CloseComponent();
            return;
        }

        if (State == DreamingState.ResultsReady)
        {
            builder.OpenComponent<BbAlert>(68);
            builder.AddComponentParameter(69, "Variant", AlertVariant.Info);
            builder.AddComponentParameter(70, "Icon", (RenderFragment)(icon =>
            {
                icon.OpenComponent<LucideIcon>(71);
                icon.AddComponentParameter(72, "Name", "sparkles");
                icon.AddComponentParameter(73, "Size", 16);
                icon.CloseComponent();
            }));
            builder.AddComponentParameter(74, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<BbAlertTitle>(75);
                content.AddComponentParameter(76, "ChildContent", (RenderFragment)(title =>
                    title.AddContent(77, "Dreaming results ready for review")));
                content.CloseComponent();

                content.OpenComponent<BbAlertDescription>(78);
                content.AddComponentParameter(79, "ChildContent", (RenderFragment)(text =>
                {
                    // The headline ends with a period and the subtitle begins with a space, so the
                    // two concatenate into one sentence pair without extra markup.
                    text.AddContent(80, ReviewHeadline);
                    text.AddContent(81, ReviewSubtitle);
                }));
                content.CloseComponent();
            }));
            builder.AddComponentParameter(82, "Actions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<BbButton>(83);
                actions.AddComponentParameter(84, "Variant", ButtonVariant.Ghost);
                actions.AddComponentParameter(85, "Size", ButtonSize.Small);
                actions.AddComponentParameter(86, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRemind));
                actions.AddComponentParameter(87, "ChildContent", (RenderFragment)(label => label.AddContent(88, "Remind me later")));
                actions.CloseComponent();

                actions.OpenComponent<BbButton>(89);
                actions.AddComponentParameter(90, "Variant", ButtonVariant.Default);
                actions.AddComponentParameter(91, "Size", ButtonSize.Small);
                actions.AddComponentParameter(92, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnReview));
                actions.AddComponentParameter(93, "ChildContent", (RenderFragment)(label => label.AddContent(94, "Review now")));
                actions.CloseComponent();
            }));
            builder.CloseComponent();
            return;
        }

        // The failed state offers only Dismiss, which reuses OnRemind. There is no retry action in
        // this banner.
        if (State == DreamingState.Failed)
        {
            builder.OpenComponent<BbAlert>(95);
            builder.AddComponentParameter(96, "Variant", AlertVariant.Destructive);
            builder.AddComponentParameter(97, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<BbAlertTitle>(98);
                content.AddComponentParameter(99, "ChildContent", (RenderFragment)(title =>
                    title.AddContent(100, "Dreaming couldn't finish")));
                content.CloseComponent();

                content.OpenComponent<BbAlertDescription>(101);
                content.AddComponentParameter(102, "ChildContent", (RenderFragment)(text =>
                {
                    text.OpenElement(103, "span");
                    text.AddAttribute(104, "class", "block truncate");
                    // The raw error is shown in a single truncated line so a long message cannot
                    // grow the banner. A generic message covers a null error.
                    text.AddContent(105, LastError ?? "The analysis failed.");
                    text.CloseElement();
                }));
                content.CloseComponent();
            }));
            builder.AddComponentParameter(106, "Actions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<BbButton>(107);
                actions.AddComponentParameter(108, "Variant", ButtonVariant.Ghost);
                actions.AddComponentParameter(109, "Size", ButtonSize.Small);
                actions.AddComponentParameter(110, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRemind));
                actions.AddComponentParameter(111, "ChildContent", (RenderFragment)(label => label.AddContent(112, "Dismiss")));
                actions.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
