using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Operations.Run.Engine.Analytics;
using BridaVan.Operations.Run.Engine.Analytics.Events;
using BridaVan.Operations.Run.Services.Onboarding;
using BridaVan.Shared;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using System.Globalization;

namespace BridaVan.Operations.Run.Components.Onboarding;

/// <summary>
/// The getting-started widget, shown on every page but the dashboard. Expanded, it
/// is a card with the next step and a button that does it; minimized, a pill with
/// the progress ring; once every step is done, a celebration card with confetti.
///
/// On the tests page and the runs page it also lights up elements of the page, one
/// card per stop (<see cref="Spotlight"/>). Before the first run, the tests page
/// shows the tour of the test tree (<see cref="TestsTour"/>) and then Run
/// (<see cref="RunSpotlight"/>); once the results are due, the runs page shows the
/// report tour (<see cref="ReportTour"/>). The stops on a page are read once, a stop
/// that stays missing is skipped (<see cref="SkipsMissingStop"/>), and finishing or
/// skipping a tour is recorded (<see cref="AcknowledgeTourAsync"/>).
/// </summary>
public class GettingStartedWidget : ComponentBase, IDisposable
{
    /// <summary>How often the wanted box is looked up on the page.</summary>
    private static readonly TimeSpan MeasureInterval = TimeSpan.FromMilliseconds(400);

    /// <summary>How long the confetti falls.</summary>
    private static readonly TimeSpan ConfettiDuration = TimeSpan.FromSeconds(4);

    /// <summary>The report tour's anchor: the execution report on the runs page.</summary>
    private const string ExecutionReportStop = "run-test-report";

    /// <summary>How many pieces of confetti burst, from the left edge across the panel.</summary>
    private const int ConfettiPieces = 36;

    /// <summary>Passes a stop may be missing before it is skipped.</summary>
    private const int MissesBeforeSkip = 3;

    /// <summary>Passes spent waiting for the tour's anchor before the tour ends for this visit.</summary>
    private const int MaxWaitForList = 25;

    /// <summary>
    /// The card for Run after the tests tour. It is not one of the tour's stops, so it has no "n of
    /// m" count. It is click-through, so OK is its only button.
    /// </summary>
    private static readonly Spotlight RunSpotlight = new(
        "run-test",
        "Press Run",
        "The agent reads the steps of this test and carries them out on the first device in your list.",
        true);

    /// <summary>
    /// The order here is the order the stops are shown. The entries in _stops are indexes into this
    /// list.
    /// </summary>
    private static readonly IReadOnlyList<Spotlight> TestsTour =
    [
        new("tree-test", "The test",
            "The steps the agent carries out, in plain language. The agent reads them and decides how to do each one.",
            false),
        new("tree-setup-teardown", "Setup and teardown",
            "setup.md runs before the tests of its folder, teardown.md after them, even when a test failed.",
            false),
        new("tree-rules", "Rules",
            "rules.md holds instructions the agent always follows, for every test in its folder.",
            false),
        new("tree-ui-information", "UI information",
            "ui.md tells the agent what the application under test looks like and how it behaves. The better it is, the better the agent tests.",
            false)
    ];

    /// <summary>
    /// Its last stop anchors the tour (ExecutionReportStop). No stop is read until that element is
    /// on the page.
    /// </summary>
    private static readonly IReadOnlyList<Spotlight> ReportTour =
    [
        new("run-conversation", "The conversation log",
            "Every message between the agent and the model, as it happened. Look here to see how the agent decided.",
            false),
        new("run-summary", "The summary report",
            "The run's result table, one row per test with its verdict. With many tests in a run, start here.",
            false),
        new("run-developer-report", "The Developer Report",
            "The whole run in one HTML file: every execution, its tokens and its cost. For debugging a run; it opens in your browser.",
            false),
        new("run-test-report", "The execution report",
            "Each test of a run has one, listed under its run. It is open on the right: step by step, what the agent saw, did and checked, with a screenshot of each outcome.",
            false),
        new("run-export", "Export",
            "Save the open report as PDF for people, as JSON for your own tools or as JUnit XML for your CI system.",
            false)
    ];

    /// <summary>
    /// Built once for the type. Every celebration shows the same pieces.
    /// </summary>
    private static readonly string[] Confetti = BuildConfetti();

    /// <summary>True while the confetti falls over the celebration card.</summary>
    private bool _confetti;

    /// <summary>True once the tests tour is over for this visit.</summary>
    private bool _testsTourDone;

    /// <summary>
    /// Fires on a pool thread. Its callback goes through InvokeAsync so that MeasureAsync runs on
    /// the renderer's context.
    /// </summary>
    private Timer? _measure;
    private bool _measuring;

    private Spotlight? _spotlight;
    private CoachMarkTarget? _spotlightTarget;
    private bool _spotlightHidden;

    /// <summary>
    /// Null until the first change event. At that point an already running celebration starts no
    /// confetti, because only a change from false to true does.
    /// </summary>
    private bool? _wasCelebrating;
    private GettingStartedStep? _lastStep;
    /// <summary>
    /// False until the first change event. This keeps the very first reading of the step from
    /// counting as a step change.
    /// </summary>
    private bool _stepSeen;

    /// <summary>The card, the pill or the celebration, and the spotlight over the page.</summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The dashboard shows none of the three cards. The spotlight below is still built on any
        // page.
        if (OnOtherPage && GettingStarted.IsCelebrating)
        {
            RenderCelebrationCard(builder);
        }
        else if (OnOtherPage && GettingStarted.IsActive && GettingStarted.IsMinimized)
        {
            RenderMinimizedButton(builder);
        }
        else if (OnOtherPage && GettingStarted.IsActive)
        {
            RenderCard(builder);
        }

        // Read once so the null check and the render use the same spotlight.
        var spotlight = _spotlight;
        if (spotlight is not null && _spotlightTarget is not null)
        {
            RenderOverlay(builder, spotlight);
        }
    }

    private void RenderCelebrationCard(RenderTreeBuilder builder)
    {
        // Sequence numbers start at 0, 100, 200 and 300 for the four parts. The differ can then
        // tell the branches apart and keep a part's state when another part appears or vanishes.
        builder.OpenElement(0, "aside");
        builder.AddAttribute(1, "class", "relative w-80 overflow-hidden rounded-lg border bg-card p-4 shadow-xl");
        builder.AddAttribute(2, "aria-labelledby", "getting-started-done-title");
        // The pieces are added only while _confetti is set. CelebrateAsync clears it after
        // ConfettiDuration, which removes them again.
        if (_confetti)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "confetti");
            builder.AddAttribute(5, "aria-hidden", "true");
            foreach (var style in Confetti)
            {
                builder.OpenElement(6, "span");
                builder.AddAttribute(7, "class", "confetti-piece");
                builder.AddAttribute(8, "style", style);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "relative flex items-start gap-3");
        builder.OpenComponent<LucideIcon>(11);
        builder.AddComponentParameter(12, "Name", "party-popper");
        builder.AddComponentParameter(13, "Size", 22);
        builder.AddComponentParameter(14, "Class", "text-primary shrink-0 mt-0.5");
        builder.CloseComponent();
        builder.OpenComponent<CardTitle>(15);
        builder.AddComponentParameter(16, "Class", "flex-1");
        builder.AddComponentParameter(17, "Size", CardTitleSize.Small);
        builder.AddComponentParameter(18, "Id", "getting-started-done-title");
        builder.AddComponentParameter(19, "Text", "Amazing! You're ready to test with BridaVan.");
        builder.AddComponentParameter(20, "Sentence",
            "You ran a test, read its reports and know where everything is. Next, bundle tests into a test plan or add another device.");
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "relative flex items-center justify-between mt-3");
        builder.OpenComponent<BbButton>(23);
        builder.AddComponentParameter(24, "Variant", ButtonVariant.Ghost);
        builder.AddComponentParameter(25, "Size", ButtonSize.Default);
        builder.AddComponentParameter(26, "Class", "text-muted-foreground");
        builder.AddComponentParameter(27, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, GettingStarted.DismissCelebrationAsync));
        builder.AddComponentParameter(28, "ChildContent", TextContent("Dismiss"));
        builder.CloseComponent();
        builder.OpenComponent<BbButton>(29);
        builder.AddComponentParameter(30, "Variant", ButtonVariant.Default);
        builder.AddComponentParameter(31, "Size", ButtonSize.Default);
        builder.AddComponentParameter(32, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateTestPlan));
        builder.AddComponentParameter(33, "ChildContent", (RenderFragment)(content =>
        {
            content.AddContent(0, "Create a test plan");
            RenderArrow(content, 1);
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderMinimizedButton(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbButton>(100);
        builder.AddComponentParameter(101, "Variant", ButtonVariant.Outline);
        builder.AddComponentParameter(102, "Class", "h-auto gap-2 rounded-full py-1.5 pl-1.5 pr-3 shadow-xl");
        builder.AddComponentParameter(103, "AriaLabel", "Show getting started");
        builder.AddComponentParameter(104, "aria-expanded", "false");
        builder.AddComponentParameter(105, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExpandAsync));
        builder.AddComponentParameter(106, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<GettingStartedRing>(0);
            content.AddComponentParameter(1, "Done", SegmentsDone);
            content.AddComponentParameter(2, "Size", 32);
            content.CloseComponent();
            content.OpenElement(3, "span");
            content.AddAttribute(4, "class", "text-sm font-medium");
            content.AddContent(5, "Getting started");
            content.CloseElement();
            content.OpenComponent<LucideIcon>(6);
            content.AddComponentParameter(7, "Name", "chevron-up");
            content.AddComponentParameter(8, "Size", 14);
            content.AddComponentParameter(9, "Class", "text-muted-foreground");
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(200, "aside");
        builder.AddAttribute(201, "class", "w-80 rounded-lg border bg-card p-4 shadow-xl");
        builder.AddAttribute(202, "aria-labelledby", "getting-started-widget-title");

        builder.OpenElement(203, "div");
        builder.AddAttribute(204, "class", "flex items-start gap-3");
        builder.OpenComponent<GettingStartedRing>(205);
        builder.AddComponentParameter(206, "Done", SegmentsDone);
        builder.AddComponentParameter(207, "Size", 40);
        builder.CloseComponent();
        builder.OpenComponent<CardTitle>(208);
        builder.AddComponentParameter(209, "Class", "flex-1");
        builder.AddComponentParameter(210, "Size", CardTitleSize.Small);
        builder.AddComponentParameter(211, "Id", "getting-started-widget-title");
        builder.AddComponentParameter(212, "Eyebrow",
            $"Getting started · step {StepNumber} of {GettingStartedProgress.Steps.Count}");
        builder.AddComponentParameter(213, "Text", GettingStartedCopy.Title(Progress.Next, GettingStarted.IsRunning));
        builder.AddComponentParameter(214, "Sentence", GettingStartedCopy.Hint(Progress.Next, GettingStarted.IsRunning));
        builder.CloseComponent();
        builder.OpenComponent<BbButton>(215);
        builder.AddComponentParameter(216, "Variant", ButtonVariant.Ghost);
        builder.AddComponentParameter(217, "Size", ButtonSize.IconSmall);
        builder.AddComponentParameter(218, "Class", "shrink-0");
        builder.AddComponentParameter(219, "AriaLabel", "Minimize getting started");
        builder.AddComponentParameter(220, "aria-expanded", "true");
        builder.AddComponentParameter(221, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, MinimizeAsync));
        builder.AddComponentParameter(222, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<LucideIcon>(0);
            content.AddComponentParameter(1, "Name", "chevron-down");
            content.AddComponentParameter(2, "Size", 16);
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(223, "div");
        builder.AddAttribute(224, "class", "flex items-center justify-between mt-3");
        builder.OpenComponent<BbButton>(225);
        builder.AddComponentParameter(226, "Variant", ButtonVariant.Ghost);
        builder.AddComponentParameter(227, "Size", ButtonSize.Default);
        builder.AddComponentParameter(228, "Class", "text-muted-foreground");
        builder.AddComponentParameter(229, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, GettingStarted.DismissAsync));
        builder.AddComponentParameter(230, "ChildContent", TextContent("Dismiss"));
        builder.CloseComponent();

        var action = Action;
        if (action is not null)
        {
            builder.OpenComponent<BbButton>(231);
            builder.AddComponentParameter(232, "Variant", ButtonVariant.Default);
            builder.AddComponentParameter(233, "Size", ButtonSize.Default);
            builder.AddComponentParameter(234, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, action.Run));
            builder.AddComponentParameter(235, "ChildContent", (RenderFragment)(content =>
            {
                content.AddContent(0, action.Label);
                RenderArrow(content, 1);
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderOverlay(RenderTreeBuilder builder, Spotlight spot)
    {
        builder.OpenComponent<CoachMarkOverlay>(300);
        builder.AddComponentParameter(301, "Target", _spotlightTarget);
        builder.AddComponentParameter(302, "ClickThrough", spot.ClickThrough);
        builder.AddComponentParameter(303, "LabelId", "getting-started-spotlight-title");
        builder.AddComponentParameter(304, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<CardTitle>(0);
            content.AddComponentParameter(1, "Id", "getting-started-spotlight-title");
            content.AddComponentParameter(2, "Text", spot.Title);
            // A count of 2 of 3 means _pos is 1 among three stops found on the page. It counts
            // only the stops present, not the whole tour.
            content.AddComponentParameter(3, "Eyebrow", spot.ClickThrough ? null : $"{_pos + 1} of {_stops.Count}");
            content.CloseComponent();

            content.OpenElement(4, "p");
            content.AddAttribute(5, "class", "text-sm text-muted-foreground mt-1 leading-relaxed");
            content.AddContent(6, spot.Body);
            content.CloseElement();

            content.OpenElement(7, "div");
            content.AddAttribute(8, "class",
                "flex items-center gap-2 mt-3 " + (spot.ClickThrough ? "justify-end" : "justify-between"));
            if (spot.ClickThrough)
            {
                content.OpenComponent<BbButton>(9);
                content.AddComponentParameter(10, "Variant", ButtonVariant.Default);
                content.AddComponentParameter(11, "Size", ButtonSize.Default);
                content.AddComponentParameter(12, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => CloseClickThroughCoachMarkAsync(spot)));
                content.AddComponentParameter(13, "ChildContent", TextContent("OK"));
                content.CloseComponent();
            }
            else
            {
                content.OpenComponent<BbButton>(14);
                content.AddComponentParameter(15, "Variant", ButtonVariant.Ghost);
                content.AddComponentParameter(16, "Size", ButtonSize.Default);
                content.AddComponentParameter(17, "Class", "text-muted-foreground");
                content.AddComponentParameter(18, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => AcknowledgeTourAsync(TourOutcome.Skipped)));
                content.AddComponentParameter(19, "ChildContent", TextContent("Skip tour"));
                content.CloseComponent();

                // Every stop but the last gets Next. The tour is only acknowledged from the last
                // stop.
                if (_pos < _stops.Count - 1)
                {
                    content.OpenComponent<BbButton>(20);
                    content.AddComponentParameter(21, "Variant", ButtonVariant.Default);
                    content.AddComponentParameter(22, "Size", ButtonSize.Default);
                    content.AddComponentParameter(23, "OnClick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, NextTourStopAsync));
                    content.AddComponentParameter(24, "ChildContent", NextContent());
                    content.CloseComponent();
                }
                else if (OnTestsTour)
                {
                    content.OpenComponent<BbButton>(25);
                    content.AddComponentParameter(26, "Variant", ButtonVariant.Default);
                    content.AddComponentParameter(27, "Size", ButtonSize.Default);
                    content.AddComponentParameter(28, "OnClick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => AcknowledgeTourAsync(TourOutcome.Done)));
                    content.AddComponentParameter(29, "ChildContent", NextContent());
                    content.CloseComponent();
                }
                else
                {
                    content.OpenComponent<BbButton>(30);
                    content.AddComponentParameter(31, "Variant", ButtonVariant.Default);
                    content.AddComponentParameter(32, "Size", ButtonSize.Default);
                    content.AddComponentParameter(33, "OnClick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => AcknowledgeTourAsync(TourOutcome.Done)));
                    content.AddComponentParameter(34, "ChildContent", TextContent("Got it"));
                    content.CloseComponent();
                }
            }

            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>A button label of plain text.</summary>
    private static RenderFragment TextContent(string text) => content => content.AddContent(0, text);

    /// <summary>The label of a Next button, with its arrow.</summary>
    private static RenderFragment NextContent() => content =>
    {
        content.AddContent(0, "Next");
        RenderArrow(content, 1);
    };

    /// <summary>The arrow after a button's label.</summary>
    private static void RenderArrow(RenderTreeBuilder builder, int sequence)
    {
        // The region gives the arrow its own sequence numbers. Its 0 to 3 cannot clash with the
        // caller's numbers, whatever sequence the caller passes.
        builder.OpenRegion(sequence);
        builder.OpenComponent<LucideIcon>(0);
        builder.AddComponentParameter(1, "Name", "arrow-right");
        builder.AddComponentParameter(2, "Size", 13);
        builder.AddComponentParameter(3, "Class", "ml-1.5");
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>The tour on this page: the test tree, or the reports of a run.</summary>
    private IReadOnlyList<Spotlight> Tour => OnTestsTour ? TestsTour : ReportTour;

    /// <summary>True on the tests page, where the test tree tour runs.</summary>
    private bool OnTestsTour => Path == "tests";

    /// <summary>The element the tour waits for before its stops are read.</summary>
    private string TourAnchor => OnTestsTour ? "run-test" : ExecutionReportStop;

    /// <summary>All the stops of a tour, in order.</summary>
    private static List<int> AllStops(IReadOnlyList<Spotlight> tour) => [.. Enumerable.Range(0, tour.Count)];

    /// <summary>
    /// Starts as every stop of the report tour. Each location change refills it for the tour of the
    /// new page, and LearnStopsAsync narrows it to the stops present.
    /// </summary>
    private List<int> _stops = AllStops(ReportTour);
    /// <summary>
    /// Position within _stops, not within the tour. The stop shown is Tour[_stops[_pos]].
    /// </summary>
    private int _pos;

    /// <summary>True once the stops on the page have been read.</summary>
    private bool _stopsKnown;

    /// <summary>Passes spent waiting for a tour stop before it is counted as absent.</summary>
    private int _misses;

    /// <summary>Passes spent waiting for the tour's anchor.</summary>
    private int _waitingForList;

    /// <summary>The user's getting-started progress.</summary>
    private GettingStartedProgress Progress => GettingStarted.Progress;

    /// <summary>The currently present route path.</summary>
    private string Path => Nav.ToBaseRelativePath(Nav.Uri).Split('?')[0];

    /// <summary>True on any page but the dashboard.</summary>
    private bool OnOtherPage => Path is not ("dashboard" or "");

    /// <summary>One segment per step, in order: true once the step is done.</summary>
    private IReadOnlyList<bool> SegmentsDone =>
        [.. GettingStartedProgress.Steps.Select(s => Progress.Done.Contains(s))];

    /// <summary>Which step is next, counted from one; the last once all are done.</summary>
    private int StepNumber =>
        Progress.Next is { } next
            ? GettingStartedProgress.Steps.ToList().IndexOf(next) + 1
            : GettingStartedProgress.Steps.Count;

    /// <summary>The action on the widget's button: open a test, watch a run, open a report.</summary>
    private WidgetAction? Action => Progress.Next switch
    {
        GettingStartedStep.RunTest when GettingStarted.IsRunning => new("Watch the run", WatchRunAsync),
        GettingStartedStep.RunTest when Path is not "tests" && GettingStarted.FirstTestPath is not null
            => new("Go to the test", OpenTestAsync),
        GettingStartedStep.OpenTest when GettingStarted.FirstTestPath is not null
            => new("Open the test", OpenTestAsync),
        GettingStartedStep.PassTest => new("Open the report", OpenLatestReportAsync),
        GettingStartedStep.ViewResults => new("View results", OpenPassedReportAsync),
        _ => null
    };

    /// <summary>
    /// The box the user is shown right now, or none. Only the card being looked at is
    /// measured, so OK or Next belongs to a box the user has on screen.
    /// </summary>
    private Spotlight? WantedSpotlight()
    {
        // A hidden spotlight makes this null, so UpdateMeasuring stops the timer. Only a location
        // change clears _spotlightHidden.
        if (!GettingStarted.IsActive || _spotlightHidden)
        {
            return null;
        }

        // Once the run has started the Run card is no longer wanted. The widget's own button then
        // offers to watch the run.
        if (Path == "tests" && Progress.Next == GettingStartedStep.RunTest && !GettingStarted.IsRunning)
        {
            return OnTestsPage();
        }

        // On the runs page the tour is always ReportTour, so _stops holds indexes into that list.
        if (Path == "runs" && Progress.Next == GettingStartedStep.ViewResults && !ReportTour.All(Seen))
        {
            return ReportTour[_stops[_pos]];
        }

        return null;
    }

    /// <summary>On the tests page: the tree tour first, then Run.</summary>
    private Spotlight? OnTestsPage()
    {
        // _testsTourDone can end the tour for this visit even when some cards are unseen. Run is
        // then lit next.
        if (!_testsTourDone && !TestsTour.All(Seen))
        {
            return TestsTour[_stops[_pos]];
        }

        if (!Seen(RunSpotlight))
        {
            return RunSpotlight;
        }

        return null;
    }

    protected override void OnInitialized()
    {
        GettingStarted.Changed += OnChanged;
        Nav.LocationChanged += OnLocationChanged;
        // The timer starts here only if a card is already wanted for the page the component opens
        // on.
        UpdateMeasuring();
    }

    /// <summary>The measure tick runs only while some card is being waited for.</summary>
    private void UpdateMeasuring()
    {
        var wanted = WantedSpotlight();
        if (wanted is not null && _measure is null)
        {
            // A due time of zero takes the first reading at once, then one every 400 ms.
            _measure = new Timer(_ => InvokeAsync(MeasureAsync), null, TimeSpan.Zero, MeasureInterval);
        }
        else if (wanted is null && _measure is not null)
        {
            _measure.Dispose();
            _measure = null;
            // Clearing these removes any overlay still drawn for a card that is no longer wanted.
            _spotlight = null;
            _spotlightTarget = null;
        }
    }

    public void Dispose()
    {
        // Unsubscribing keeps the service's events from reaching a component that is gone.
        GettingStarted.Changed -= OnChanged;
        Nav.LocationChanged -= OnLocationChanged;
        _measure?.Dispose();
    }

    /// <summary>Starts the celebration when it begins and unfolds the pill when the step changes.</summary>
    private void OnChanged() => InvokeAsync(() =>
    {
        if (GettingStarted.IsCelebrating && _wasCelebrating is false)
        {
            // Not awaited, so the handler goes on and renders while the confetti falls. The delay
            // ends on its own.
            CelebrateAsync();
        }

        _wasCelebrating = GettingStarted.IsCelebrating;

        // Any step the user reaches unfolds the pill: the widget points at whatever
        // the user can do next, and while it is folded they would have to open it
        // by hand to see that.
        if (_stepSeen && Progress.Next != _lastStep && GettingStarted.IsMinimized)
        {
            // Not awaited. A failure the boundary tolerates only leaves the pill folded.
            UnfoldAsync();
        }

        _lastStep = Progress.Next;
        _stepSeen = true;

        // A step change can start or stop the need for a card, so the timer is re-checked before
        // the render.
        UpdateMeasuring();
        StateHasChanged();
    });

    /// <summary>Lets the confetti fall for a few seconds.</summary>
    private async Task CelebrateAsync()
    {
        _confetti = true;
        StateHasChanged();
        await Task.Delay(ConfettiDuration);
        _confetti = false;
        StateHasChanged();
    }

    /// <summary>
    /// The box belongs to the page it was found on: another page has another layout,
    /// so a new page starts its tour over.
    /// </summary>
    private void OnLocationChanged(object? sender, LocationChangedEventArgs e) => InvokeAsync(() =>
    {
        // The hide applies to one page only, so leaving that page lifts it.
        _spotlightHidden = false;
        _spotlightTarget = null;

        // The new page's tour starts from its first stop.
        _testsTourDone = false;
        // Tour is read from the new path here, so the stop list matches the page just opened.
        _stops = AllStops(Tour);
        _stopsKnown = false;
        _pos = 0;
        _misses = 0;
        _waitingForList = 0;
        UpdateMeasuring();
        StateHasChanged();
    });

    /// <summary>Skips a pass while the last is still reading its box.</summary>
    private async Task MeasureAsync()
    {
        // Each tick arrives every 400 ms, but a pass awaits several JS calls. This check drops a
        // tick that would overlap the pass still running.
        if (_measuring)
        {
            return;
        }

        _measuring = true;
        try
        {
            await MeasureOnceAsync();
        }
        finally
        {
            _measuring = false;
        }
    }

    private async Task MeasureOnceAsync()
    {
        // A pass reads what is wanted now. State may have changed since the timer was started.
        var wanted = WantedSpotlight();

        // The stops on the page are read once the tour's anchor is there; reading
        // earlier would miss stops that appear later.
        if (wanted is not null && Tour.Contains(wanted) && !_stopsKnown)
        {
            // The anchor is the Run button on the tests page and the execution report on the runs
            // page.
            if (await CoachMark.FindAsync(Js, TourAnchor) is not null)
            {
                await LearnStopsAsync();
            }
            else if (++_waitingForList >= MaxWaitForList)
            {
                // Past ten seconds the anchor is not coming, and reading on would
                // poll the page forever.
                EndTourForVisit();
            }

            return;
        }

        // With no card wanted, found is null and no JS call is made.
        var found = wanted is null ? null : await CoachMark.FindAsync(Js, wanted.Target);
        if (SkipsMissingStop(wanted, found))
        {
            return;
        }

        // An unchanged reading needs no render.
        if (wanted == _spotlight && found == _spotlightTarget)
        {
            return;
        }

        _spotlight = wanted;
        _spotlightTarget = found;
        StateHasChanged();
    }

    /// <summary>Reads which unseen tour stops are on the page once; the rest are not shown.</summary>
    private async Task LearnStopsAsync()
    {
        // Set before the awaits, so the next pass does not read the stops again while this one is
        // running.
        _stopsKnown = true;
        var tour = Tour;
        var present = new List<int>();
        var boxes = new Dictionary<int, CoachMarkTarget>();
        // Stops already seen are left out. A revisit shows only the new ones, and a fully seen
        // tour ends at once.
        for (var i = 0; i < tour.Count; i++)
        {
            if (Seen(tour[i]))
            {
                continue;
            }

            var box = await CoachMark.FindAsync(Js, tour[i].Target);
            if (box is not null)
            {
                present.Add(i);
                // The box found here is kept, so the first card shows without waiting for another
                // pass.
                boxes[i] = box;
            }
        }

        if (present.Count == 0)
        {
            // None of the stops stands now: the tour is over for this visit.
            EndTourForVisit();
            return;
        }

        // Indexes stay in tour order. If stops 0, 2 and 3 are present, _stops is [0, 2, 3] and the
        // count reads "of 3".
        _stops = present;
        _pos = 0;
        _spotlight = tour[_stops[0]];
        _spotlightTarget = boxes[_stops[0]];
        StateHasChanged();
    }

    /// <summary>The tour has nothing left to show on this page; on the tests page Run may still be lit.</summary>
    private void EndTourForVisit()
    {
        // Off the tests page there is nothing after the tour, so every card is hidden for the
        // visit.
        if (!OnTestsTour)
        {
            HideSpotlight();
            return;
        }

        // Measuring goes on so that WantedSpotlight can move on to the Run card.
        _testsTourDone = true;
        _spotlight = null;
        _spotlightTarget = null;
        UpdateMeasuring();
        StateHasChanged();
    }

    /// <summary>
    /// A stop after the first that stays missing for a few passes is dropped; when it
    /// was the last stop, the tour ends.
    /// </summary>
    private bool SkipsMissingStop(Spotlight? wanted, CoachMarkTarget? found)
    {
        // The first stop was found when the stops were read, so it is never dropped. A found box,
        // or a card outside the tour, also resets the count.
        if (found is not null || wanted is null || !Tour.Contains(wanted) || _pos == 0)
        {
            _misses = 0;
            return false;
        }

        // With 3 misses at 400 ms a pass, a stop is dropped after about 1.2 s of absence.
        if (++_misses < MissesBeforeSkip)
        {
            return false;
        }

        _misses = 0;
        // After the removal, _pos points at the stop that followed, so no step forward is needed.
        _stops.RemoveAt(_pos);
        if (_pos >= _stops.Count)
        {
            // The stop that stood last is gone: the tour is over.
            _pos = _stops.Count - 1;
            // A null outcome records no analytics and marks no card seen. It only ends the tour
            // and, on the runs page, marks the results viewed. The call is not awaited.
            AcknowledgeTourAsync(null);
        }

        StateHasChanged();
        return true;
    }

    /// <summary>Marks the current stop seen and moves on to the next.</summary>
    private async Task NextTourStopAsync()
    {
        var tour = Tour;
        // Not awaited. The next card shows without waiting for the seen mark to be saved.
        RememberSeenAsync(tour[_stops[_pos]]);
        // Next is only offered when _pos is below the last index, so the index stays in range.
        _pos++;
        _misses = 0;

        var next = tour[_stops[_pos]];
        // This card is looked up at once, without waiting for the next timer tick.
        var box = await CoachMark.FindAsync(Js, next.Target);
        if (box is not null)
        {
            _spotlight = next;
            _spotlightTarget = box;
        }
        // Not on the page yet: the next measure pass finds it or skips it.
    }

    /// <summary>True once the user has seen this card.</summary>
    private bool Seen(Spotlight spot) => GettingStarted.HasSeenCoachMark(spot.Target);

    /// <summary>Hides the seen card immediately; the acknowledgement follows.</summary>
    private async Task CloseClickThroughCoachMarkAsync(Spotlight spot)
    {
        // Hiding comes first, so a slow or failing save never leaves the card on screen.
        HideSpotlight();
        await RememberSeenAsync(spot);
    }

    private async Task RememberSeenAsync(Spotlight spot)
    {
        try
        {
            // Only exceptions that Boundary.Tolerates accepts are caught. Any other exception
            // still propagates.
            await GettingStarted.MarkCoachMarkSeenAsync(spot.Target);
        }
        catch (Exception exception) when (Boundary.Tolerates(exception))
        {
            // Marking a card seen is best effort.
        }
    }

    /// <summary>Hides the boxes until the user leaves the page.</summary>
    private void HideSpotlight()
    {
        _spotlightHidden = true;
        _spotlight = null;
        _spotlightTarget = null;
        // _spotlightHidden makes WantedSpotlight null, so this stops the timer.
        UpdateMeasuring();
    }

    /// <summary>
    /// Ends the tour. With an outcome, records how it ended and marks all its cards
    /// seen; the report tour also marks the results viewed.
    /// </summary>
    private async Task AcknowledgeTourAsync(TourOutcome? outcome)
    {
        // Read before EndTourForVisit or HideSpotlight changes any state.
        var tour = Tour;
        if (outcome is { } result)
        {
            // GetService returns null when no analytics is registered, and nothing is then
            // captured. Skipping at the second of four stops records position 2 of 4.
            Sp.GetService<IDesktopAnalytics>()?.Capture(new TourFinished(
                OnTestsTour ? TourKind.Project : TourKind.Report, result, _pos + 1, _stops.Count));
            // Every card of the tour is marked, including stops that were dropped or never on the
            // page. A later visit therefore does not show the tour again.
            foreach (var spot in tour)
            {
                RememberSeenAsync(spot);
            }
        }

        // The tests tour leads on to the Run card, and the results are not marked viewed.
        if (OnTestsTour)
        {
            EndTourForVisit();
            return;
        }

        HideSpotlight();
        try
        {
            await GettingStarted.MarkResultsViewedAsync();
        }
        catch (Exception exception) when (Boundary.Tolerates(exception))
        {
            // Marking the results viewed is best effort.
        }
    }

    /// <summary>Folds the card into the pill.</summary>
    private Task MinimizeAsync() => GettingStarted.SetMinimizedAsync(true);

    /// <summary>Unfolds the pill when the step changes.</summary>
    private async Task UnfoldAsync()
    {
        try
        {
            await GettingStarted.SetMinimizedAsync(false);
        }
        catch (Exception exception) when (Boundary.Tolerates(exception))
        {
            // Toggling the fold is best-effort display state.
        }
    }

    /// <summary>Unfolds the pill when the user clicks it.</summary>
    private Task ExpandAsync() => GettingStarted.SetMinimizedAsync(false);

    /// <summary>Opens the first test in the tests page.</summary>
    private async Task OpenTestAsync()
    {
        var path = GettingStarted.FirstTestPath;
        // The button is only offered when FirstTestPath is set. The path is checked again because
        // it may have changed since the render.
        if (path is null)
        {
            return;
        }

        // The step is recorded before navigating, so the tests page opens with OpenTest already
        // done.
        await GettingStarted.MarkTestOpenedAsync();
        // The path is escaped so that slashes and other reserved characters stay inside the query
        // value.
        Nav.NavigateTo("/tests?open=" + Uri.EscapeDataString(path));
    }

    private Task WatchRunAsync()
    {
        Nav.NavigateTo("/runs");
        return Task.CompletedTask;
    }

    private Task OpenLatestReportAsync()
    {
        Nav.NavigateTo(GettingStartedService.ReportUrl(GettingStarted.LatestRunFolder));
        return Task.CompletedTask;
    }

    private Task OpenPassedReportAsync()
    {
        Nav.NavigateTo(GettingStartedService.ReportUrl(GettingStarted.LatestPassedRunFolder));
        return Task.CompletedTask;
    }

    private void CreateTestPlan() => Nav.NavigateTo("/plans?new=true");

    private const int ColumnStep = 37;
    private const int PercentRange = 100;
    private const int DelayStepMs = 173;
    private const int DelayRangeMs = 900;
    private const int MinFallMs = 1600;
    private const int FallStepMs = 97;
    private const int FallRangeMs = 1000;
    private const int TiltStepDeg = 211;
    private const int TiltRangeDeg = 720;
    private const int TiltOffsetDeg = 360;

    private static string[] BuildConfetti()
    {
        string[] colours =
        [
            "var(--primary)",
            "color-mix(in oklch, var(--primary) 70%, white)",
            "color-mix(in oklch, var(--primary) 45%, white)",
            "color-mix(in oklch, var(--primary) 80%, black)",
            "var(--muted-foreground)"
        ];
        // For piece 5: left 185 % 100 = 85%, delay 865 % 900 = 865 ms, duration 1600 + 485 % 1000
        // = 2085 ms, the first colour, and tilt 1055 % 720 - 360 = -25 deg. % binds before +, so
        // durations run from 1600 to 2599 ms. Tilts run from -360 to 359 deg. The invariant
        // culture keeps the CSS numbers free of locale formatting.
        return [.. Enumerable.Range(0, ConfettiPieces).Select(i => string.Create(CultureInfo.InvariantCulture,
            $"left: {i * ColumnStep % PercentRange}%; animation-delay: {i * DelayStepMs % DelayRangeMs}ms; " +
            $"animation-duration: {MinFallMs + i * FallStepMs % FallRangeMs}ms; background: {colours[i % colours.Length]}; " +
            $"--tilt: {(i * TiltStepDeg) % TiltRangeDeg - TiltOffsetDeg}deg;"))];
    }

    [Inject]
    private IServiceProvider Sp { get; set; } = null!;

    [Inject]
    private IJSRuntime Js { get; set; } = null!;

    [Inject]
    private NavigationManager Nav { get; set; } = null!;

    [Inject]
    private GettingStartedService GettingStarted { get; set; } = null!;

    /// <summary>The action on the widget's button and its label.</summary>
    private sealed record WidgetAction(string Label, Func<Task> Run);

    /// <summary>A card pointing at an element of the page; a click-through card has only OK.</summary>
    private sealed record Spotlight(string Target, string Title, string Body, bool ClickThrough);
}
