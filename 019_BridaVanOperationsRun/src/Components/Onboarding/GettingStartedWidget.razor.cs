using BridaVan.Operations.Run.Components.Tests;
using BridaVan.Operations.Run.Engine.Analytics;
using BridaVan.Operations.Run.Engine.Analytics.Events;
using BridaVan.Operations.Run.Services.Onboarding;
using BridaVan.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;
using System.Globalization;

namespace BridaVan.Operations.Run.Components.Onboarding;

/// <summary>
/// The walkthrough. On every page but the dashboard it is a small panel in the
/// corner that says which step comes next and what to do. On the tests and runs
/// pages it also puts a spotlight on the real control, with two sentences beside it.
/// </summary>
public partial class GettingStartedWidget : ComponentBase, IDisposable
{
    /// <summary>
    /// How often the spotlight is put back where it belongs.
    /// </summary>
    private static readonly TimeSpan MeasureInterval = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// How long the confetti falls before it is taken away. Long enough for the eye
    /// to catch it, short enough to vanish on its own.
    /// </summary>
    private static readonly TimeSpan ConfettiDuration = TimeSpan.FromSeconds(4);

    /// <summary>
    /// How many pieces of confetti fall from the card.
    /// </summary>
    private const int ConfettiPieces = 36;

    /// <summary>
    /// Steps that scatter the confetti pieces across the card, their delays, falls and tilts.
    /// </summary>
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

    /// <summary>
    /// The tour on the tests page, in the order a user would read the files.
    /// </summary>
    private static readonly IReadOnlyList<Spotlight> TestsTour =
    [
        new("tree-test", "The test", "The steps the agent carries out, in plain language. The agent reads them and decides how to do each one.", ClickThrough: false),
        new("tree-setup-teardown", "Setup and teardown", "setup.md runs before the tests of its folder, teardown.md after them, even when a test failed.", ClickThrough: false),
        new("tree-rules", "Rules", "rules.md holds instructions the agent always follows, for every test in its folder.", ClickThrough: false),
        new("tree-ui-information", "UI information", "ui.md tells the agent what the application under test looks like and how it behaves. The better it is, the better the agent tests.", ClickThrough: false),
    ];

    /// <summary>
    /// The tour through a run's reports, on the runs page. A stop the page does not
    /// show is left out.
    /// </summary>
    private static readonly IReadOnlyList<Spotlight> ReportTour =
    [
        new("run-conversation", "The conversation log", "Every message between the agent and the model, as it happened. Look here to see how the agent decided.", ClickThrough: false),
        new("run-summary", "The summary report", "The run's result table, one row per test with its verdict. With many tests in a run, start here.", ClickThrough: false),
        new("run-developer-report", "The Developer Report", "The whole run in one HTML file: every execution, its tokens and its cost. For debugging a run; it opens in your browser.", ClickThrough: false),
        new("run-test-report", "The execution report", "Each test of a run has one, listed under its run. It is open on the right: step by step, what the agent saw, did and checked, with a screenshot of each outcome.", ClickThrough: false),
        new("run-export", "Export", "Save the open report as PDF for people, as JSON for your own tools or as JUnit XML for your CI system.", ClickThrough: false),
    ];

    /// <summary>
    /// The spotlight on the Run button, shown on the tests page once the tour of the
    /// files is over.
    /// </summary>
    private static readonly Spotlight RunSpotlight = new("run-test", "Press Run", "The agent reads the steps of this test and carries them out on the first device in your list.", ClickThrough: true);

    /// <summary>
    /// The styles of the confetti pieces, built once.
    /// </summary>
    private static readonly string[] Confetti = BuildConfetti();

    /// <summary>
    /// The stop whose presence shows that the reports are on the page.
    /// </summary>
    private const string ExecutionReportStop = "run-test-report";

    /// <summary>
    /// Ends only the file tour on the tests page, for this visit. It is reset on every page change.
    /// </summary>
    private bool _testsTourDone;

    /// <summary>
    /// How many times a stop may be missing before it counts: a stop that is missing
    /// only for a moment is what a page that is still loading looks like.
    /// </summary>
    private const int MissesBeforeSkip = 3;

    /// <summary>
    /// Whether the stops of the tour have been learned from the page. They are not
    /// fixed in advance, because a user may have no reports yet, in which case there
    /// is nothing to walk through and the widget is just a panel.
    /// </summary>
    private bool _stopsKnown;

    /// <summary>
    /// The tour's stops still to be walked, as positions in the tour.
    /// </summary>
    private List<int> _stops = AllStops(ReportTour);

    /// <summary>
    /// Where in <see cref="_stops"/> the tour is.
    /// </summary>
    private int _pos;

    /// <summary>
    /// How many polls in a row the current stop has been missing.
    /// </summary>
    private int _misses;

    /// <summary>
    /// Set while a measurement is running, so that the next timer tick skips rather than overlaps
    /// it.
    /// </summary>
    private bool _measuring;

    /// <summary>
    /// How many polls a tour has waited for its page to show its anchor. Reaching
    /// the cap ends the tour for this visit rather than looking for ever: a user may
    /// have nothing to look at after all.
    /// </summary>
    private int _waitingForList;
    /// <summary>
    /// At 400 ms a poll this is about ten seconds of waiting.
    /// </summary>
    private const int MaxWaitForList = 25;
    private Spotlight? _spotlight;
    private CoachMarkTarget? _spotlightTarget;

    /// <summary>
    /// Set when the user dismisses the spotlight, so it does not come straight back.
    /// </summary>
    private bool _spotlightHidden;

    /// <summary>
    /// Whether the last render was of the celebration, so going into it is seen once.
    /// </summary>
    private bool? _wasCelebrating;

    /// <summary>
    /// The step last seen, so moving onto a new one unfolds the card once.
    /// </summary>
    private GettingStartedStep? _lastStep;
    /// <summary>
    /// False until the first change is seen, so that the first step is remembered without unfolding
    /// the card.
    /// </summary>
    private bool _stepSeen;

    /// <summary>
    /// Whether the confetti is still falling.
    /// </summary>
    private bool _confetti;

    /// <summary>
    /// Runs only while WantedSpotlight returns one. It is disposed when no spotlight is wanted and
    /// when the component goes away.
    /// </summary>
    private Timer? _measure;

    protected override void OnInitialized()
    {
        GettingStarted.Changed += OnChanged;
        Nav.LocationChanged += OnLocationChanged;
        UpdateMeasuring();
    }

    /// <summary>
    /// The spotlight the current page and step call for, or none.
    /// </summary>
    private Spotlight? WantedSpotlight()
    {
        if (!GettingStarted.IsActive || _spotlightHidden)
        {
            return null;
        }

        // The file tour and the Run spotlight are offered only while no run is going. Once a run
        // starts, the spotlight goes away and the timer stops.
        if (Path == "tests" && Progress.Next == GettingStartedStep.RunTest && !GettingStarted.IsRunning)
        {
            return OnTestsPage();
        }

        // The report tour is wanted as long as any of its stops is unseen, including stops this
        // page may never show. Only the tour ending or being hidden stops it.
        if (Path == "runs" && Progress.Next == GettingStartedStep.ViewResults && !ReportTour.All(Seen))
        {
            return ReportTour[_stops[_pos]];
        }

        return null;
    }

    /// <summary>
    /// On the tests page: the tour of the files first, then the Run button.
    /// </summary>
    private Spotlight? OnTestsPage()
    {
        // Once the file tour is over for this visit, or all its stops have been seen, the Run
        // button is what is left to show.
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

    /// <summary>
    /// A spotlight is chased with a timer while one is wanted, and the timer is
    /// dropped when it is not.
    /// </summary>
    private void UpdateMeasuring()
    {
        var wanted = WantedSpotlight() != null;

        // The first measurement runs at once, not after a full interval. The timer callback runs
        // on a pool thread, so the work is sent back through InvokeAsync.
        if (wanted && _measure == null)
        {
            _measure = new Timer(_ => InvokeAsync(MeasureAsync), null, TimeSpan.Zero, MeasureInterval);
            return;
        }

        // Clearing the spotlight here is what removes the overlay when a step or page no longer
        // wants one.
        if (!wanted && _measure != null)
        {
            _measure.Dispose();
            _measure = null;
            _spotlight = null;
            _spotlightTarget = null;
        }
    }

    public void Dispose()
    {
        // Unsubscribing keeps the long-lived service and navigation manager from holding on to
        // this component and calling into it after it is gone.
        GettingStarted.Changed -= OnChanged;
        Nav.LocationChanged -= OnLocationChanged;
        _measure?.Dispose();
    }

    private void OnChanged()
    {
        // The event may be raised from a worker thread, so the re-render has to
        // come back to the renderer's own thread.
        InvokeAsync(() =>
        {
            // Going into the celebration shows the confetti, once.
            if (GettingStarted.IsCelebrating && _wasCelebrating == false)
            {
                // Not awaited, so the rest of the update runs while the confetti falls. If the
                // celebration ends within the four seconds, the card hides before the confetti is
                // cleared.
                _ = CelebrateAsync();
            }

            _wasCelebrating = GettingStarted.IsCelebrating;

            // Arriving at a new step unfolds the card, so the new "what's next"
            // card is actually seen. The first step shown is only remembered:
            // unfolding at start-up would pop the card over the first page.
            if (_stepSeen
                && Progress.Next != _lastStep
                && GettingStarted.IsMinimized)
            {
                _ = UnfoldAsync();
            }

            _lastStep = Progress.Next;
            _stepSeen = true;

            UpdateMeasuring();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Shows the confetti over the card, lets it fall and takes it away.
    /// </summary>
    private async Task CelebrateAsync()
    {
        _confetti = true;
        StateHasChanged();
        await Task.Delay(ConfettiDuration);
        _confetti = false;
        StateHasChanged();
    }

    /// <summary>
    /// Every page change starts the spotlight afresh: one drawn for the old page would
    /// ring nothing, or worse, ring whatever happens to sit at those coordinates.
    /// </summary>
    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        InvokeAsync(() =>
        {
            // A half-walked tour is not carried from one page to the next.
            _spotlightHidden = false;
            _spotlightTarget = null;
            _testsTourDone = false;
            // Tour is read here after the navigation, so the stops are reset for the new page's
            // tour.
            _stops = AllStops(Tour);
            _stopsKnown = false;
            _pos = 0;
            _misses = 0;
            _waitingForList = 0;
            UpdateMeasuring();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Guards against two measurements interleaving while they are both running JS.
    /// </summary>
    private async Task MeasureAsync()
    {
        // The timer keeps firing every 400 ms whether or not the last measurement has finished. A
        // poll that arrives while one is awaiting JS is dropped rather than queued.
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
        var wanted = WantedSpotlight();

        // A tour waits for its page to show its anchor before it learns its stops:
        // some of them only exist once the data they point at does.
        if (wanted != null && Tour.Contains(wanted) && !_stopsKnown)
        {
            // The anchor is looked for on every poll until it shows or the wait runs out. At 400
            // ms a poll, 25 polls give the page about ten seconds.
            if (await CoachMark.FindAsync(Js, TourAnchor) != null)
            {
                await LearnStopsAsync();
            }
            else if (++_waitingForList >= MaxWaitForList)
            {
                // The anchor never came, so there is nothing to walk through and
                // the panel is all there is.
                EndTourForVisit();
            }

            return;
        }

        var target = wanted == null ? null : await CoachMark.FindAsync(Js, wanted.Target);

        // A tour stop that is missing consistently, rather than for the moment while
        // a page is still putting itself together, is skipped.
        if (SkipsMissingStop(wanted, target))
        {
            return;
        }

        // A re-render happens only when the spotlight or its box has changed. This relies on
        // record equality of CoachMarkTarget, so a control that has not moved costs nothing.
        if (wanted == _spotlight && target == _spotlightTarget)
        {
            return;
        }

        _spotlight = wanted;
        _spotlightTarget = target;
        StateHasChanged();
    }

    /// <summary>
    /// Writes down which stops this tour has, now that the page it points at has
    /// them: each stop the user has not already seen and that is on the page. If
    /// none is, the tour is over for this visit.
    /// </summary>
    private async Task LearnStopsAsync()
    {
        // This is set before the awaits below, so a poll arriving during them does not start
        // learning a second time. Stops already seen are never offered again, and neither are
        // stops the page lacks.
        _stopsKnown = true;
        var tour = Tour;

        var present = new List<int>();
        var boxes = new Dictionary<int, CoachMarkTarget>();

        for (var i = 0; i < tour.Count; i++)
        {
            if (Seen(tour[i]))
            {
                continue;
            }

            var box = await CoachMark.FindAsync(Js, tour[i].Target);
            if (box != null)
            {
                present.Add(i);
                boxes[i] = box;
            }
        }

        // Nothing is left to show, either because every stop was seen before or because none is on
        // this page.
        if (present.Count == 0)
        {
            EndTourForVisit();
            return;
        }

        _stops = present;
        _pos = 0;
        _spotlight = tour[_stops[0]];
        _spotlightTarget = boxes[_stops[0]];
        StateHasChanged();
    }

    /// <summary>
    /// Ends the current tour for this visit. On the reports the spotlight is hidden;
    /// on the tests page only the tour of the files ends, and the Run button may
    /// still get its spotlight.
    /// </summary>
    private void EndTourForVisit()
    {
        if (!OnTestsTour)
        {
            HideSpotlight();
            return;
        }

        _testsTourDone = true;
        _spotlight = null;
        _spotlightTarget = null;
        UpdateMeasuring();
        StateHasChanged();
    }

    /// <summary>
    /// Forgets a stop that has been missing long enough, and carries on. Returns
    /// whether it did.
    /// </summary>
    private bool SkipsMissingStop(Spotlight? wanted, CoachMarkTarget? found)
    {
        // The first stop of a tour is not counted: it is what the tour waits for.
        if (found is not null || wanted is null || !Tour.Contains(wanted) || _pos == 0)
        {
            _misses = 0;
            return false;
        }

        if (++_misses < MissesBeforeSkip)
        {
            return false;
        }

        _misses = 0;
        // Removing the stop makes the entry at _pos the next one in the list, so _pos stays where
        // it is. A stop dropped this way is not marked seen and is looked for again on the next
        // visit.
        _stops.RemoveAt(_pos);

        // The missing stop was the last one, so the tour has run out of stops. _pos goes back onto
        // the last stop left, and the tour ends without a reported outcome.
        if (_pos >= _stops.Count)
        {
            _pos = _stops.Count - 1;
            _ = AcknowledgeTourAsync();
        }

        StateHasChanged();
        return true;
    }

    private async Task NextTourStopAsync()
    {
        var tour = Tour;

        // The write is started but not awaited, so the tour moves on at once. A failed write only
        // brings the stop back on a later start.
        _ = RememberSeenAsync(tour[_stops[_pos]]);
        _pos++;
        _misses = 0;

        // The Next button is shown only while _pos is below the last index, so the position after
        // the increment stays inside _stops. If the next control is not found right now, the old
        // spotlight is kept and the poll takes over, counting misses.
        var next = tour[_stops[_pos]];
        var box = await CoachMark.FindAsync(Js, next.Target);
        if (box != null)
        {
            _spotlight = next;
            _spotlightTarget = box;
        }
    }

    /// <summary>
    /// Whether the user has already seen this stop.
    /// </summary>
    private bool Seen(Spotlight spot) => GettingStarted.HasSeenCoachMark(spot.Target);

    private async Task CloseAsync(Spotlight spot)
    {
        HideSpotlight();
        await RememberSeenAsync(spot);
    }

    /// <summary>
    /// Writing the flag is what keeps the tour from walking the user back through
    /// stops they have already seen. Leaving it unwritten does not lose the stop: it
    /// is back the next time this app starts.
    /// </summary>
    private async Task RememberSeenAsync(Spotlight spot)
    {
        try
        {
            await GettingStarted.MarkCoachMarkSeenAsync(spot.Target);
        }
        catch (Exception ex) when (ex.Tolerates())
        {
            // The tour already moved on, and the flag only decides whether this
            // stop is walked again on the next start.
        }
    }

    /// <summary>
    /// Gone for this visit only: the next page starts its own spotlight.
    /// </summary>
    private void HideSpotlight()
    {
        _spotlightHidden = true;
        _spotlight = null;
        _spotlightTarget = null;
        UpdateMeasuring();
    }

    private async Task AcknowledgeTourAsync(TourOutcome? outcome = null)
    {
        var tour = Tour;

        // A button ends the tour with a reason, which is reported, and marks all of
        // its stops seen; the tour running out of stops is not a decision and is
        // not reported.
        if (outcome is { } decided)
        {
            (Sp.GetService(typeof(IDesktopAnalytics)) as IDesktopAnalytics)?.Capture(new TourFinished(
                OnTestsTour ? TourKind.Tests : TourKind.Reports,
                decided,
                StopsSeen: _pos + 1,
                StopsOffered: _stops.Count));

            foreach (var spot in tour)
            {
                _ = RememberSeenAsync(spot);
            }
        }

        // The tests tour only gives way to the Run spotlight. The step itself stays until the user
        // runs a test.
        if (OnTestsTour)
        {
            EndTourForVisit();
            return;
        }

        _spotlightHidden = true;
        _spotlight = null;
        _spotlightTarget = null;
        UpdateMeasuring();

        try
        {
            // Only the report tour finishing marks the results as viewed, which is what moves the
            // step on.
            await GettingStarted.MarkResultsViewedAsync();
        }
        catch (Exception ex) when (ex.Tolerates())
        {
            // The tour is already over on screen; a failed write only brings the
            // step back later.
        }
    }

    private Task MinimizeAsync() => GettingStarted.SetMinimizedAsync(true);

    private async Task UnfoldAsync()
    {
        try
        {
            await GettingStarted.SetMinimizedAsync(false);
        }
        catch (Exception ex) when (ex.Tolerates())
        {
            // Unfolding is a courtesy; the card stays as it is.
        }
    }

    private Task ExpandAsync() => GettingStarted.SetMinimizedAsync(false);

    private async Task OpenTestAsync()
    {
        // The step is recorded before the test is opened.
        var path = GettingStarted.FirstTestPath;
        // With no test to open, nothing is recorded and nothing changes page.
        if (path == null)
        {
            return;
        }

        // A failure to record the step throws from here, and then the test is not opened.
        await GettingStarted.MarkTestOpenedAsync();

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

    private void CreateTestPlan() =>
        Nav.NavigateTo("/plans?new=true");

    /// <summary>
    /// Builds the styles of the confetti pieces, in shades of the theme's primary
    /// colour, each with its own place, delay, fall and tilt.
    /// </summary>
    private static string[] BuildConfetti()
    {
        string[] colours =
        [
            "var(--primary)",
            "color-mix(in oklch, var(--primary) 70%, white)",
            "color-mix(in oklch, var(--primary) 45%, white)",
            "color-mix(in oklch, var(--primary) 80%, black)",
            "var(--muted-foreground)",
        ];

        // Each piece's numbers come from its index alone, so the set is the same on every start
        // with no random source. The column step of 37 shares no factor with 100, so the 36 pieces
        // land in 36 different columns. Piece 3 sits at 11%, starts after 519 ms, falls for 1891
        // ms and tilts 633 - 360 = 273 degrees.
        return [.. Enumerable.Range(0, ConfettiPieces)
            .Select(i => string.Create(CultureInfo.InvariantCulture,
                $"left: {i * ColumnStep % PercentRange}%; animation-delay: {i * DelayStepMs % DelayRangeMs}ms; "
                + $"animation-duration: {MinFallMs + i * FallStepMs % FallRangeMs}ms; background: {colours[i % colours.Length]}; "
                + $"--tilt: {i * TiltStepDeg % TiltRangeDeg - TiltOffsetDeg}deg;"))];
    }

    [Inject]
    private IServiceProvider Sp { get; set; } = default!;

    [Inject]
    private IJSRuntime Js { get; set; } = default!;

    [Inject]
    private NavigationManager Nav { get; set; } = default!;

    [Inject]
    private GettingStartedService GettingStarted { get; set; } = default!;

    /// <summary>
    /// The tour of the page being looked at: the tour of the files on the tests page,
    /// the report tour elsewhere.
    /// </summary>
    private IReadOnlyList<Spotlight> Tour =>
        OnTestsTour
            ? TestsTour
            : ReportTour;

    /// <summary>
    /// Whether the tests page tour is the one being walked.
    /// </summary>
    private bool OnTestsTour => Path == "tests";

    /// <summary>
    /// The control whose presence shows that a tour's page is ready: the Run button
    /// on the tests page, the execution report on the reports.
    /// </summary>
    private string TourAnchor =>
        OnTestsTour
            ? "run-test"
            : ExecutionReportStop;

    /// <summary>
    /// All of a tour's stops, in order: the list is winnowed only once its page has
    /// shown them.
    /// </summary>
    private static List<int> AllStops(IReadOnlyList<Spotlight> tour) =>
        [.. Enumerable.Range(0, tour.Count)];

    private GettingStartedProgress Progress => GettingStarted.Progress;

    /// <summary>
    /// The query is cut off, so /tests?open=... still counts as the tests page. An empty path is
    /// the root, which OnOtherPage treats as the dashboard.
    /// </summary>
    private string Path => Nav.ToBaseRelativePath(Nav.Uri).Split('?')[0];

    private bool OnOtherPage => Path is not ("dashboard" or "");

    /// <summary>
    /// Which checkpoints the ring shows as done, one per step.
    /// </summary>
    private IReadOnlyList<bool> SegmentsDone
    {
        get
        {
            var done = new List<bool>();
            done.AddRange(GettingStartedProgress.Steps.Select(s => Progress.Done.Contains(s)));
            return done;
        }
    }

    /// <summary>
    /// "Step 2 of 4": the position of the next step, or the last one when all are done.
    /// </summary>
    private int StepNumber =>
        Progress.Next is { } next
            ? GettingStartedProgress.Steps.ToList().IndexOf(next) + 1
            : GettingStartedProgress.Steps.Count;

    /// <summary>
    /// The button the widget puts under its sentence, or none.
    /// </summary>
    private WidgetAction? Action
    {
        get
        {
            return Progress.Next switch
            {
                GettingStartedStep.RunTest when !GettingStarted.IsRunning && Path != "tests"
                    && GettingStarted.FirstTestPath != null
                    => new WidgetAction("Go to the test", OpenTestAsync),

                GettingStartedStep.RunTest
                    when GettingStarted.IsRunning
                    => new WidgetAction("Watch the run", WatchRunAsync),

                GettingStartedStep.OpenTest when GettingStarted.FirstTestPath != null
                    => new WidgetAction("Open the test", OpenTestAsync),

                // The report the widget offers is the latest run's one: a failed run
                // leaves no passed report for this to open, and a failure is exactly
                // what a report explains.
                GettingStartedStep.PassTest
                    => new WidgetAction("Open the report", OpenLatestReportAsync),

                // Once a run passed, its report is the one to read.
                GettingStartedStep.ViewResults
                    => new WidgetAction("View results", OpenPassedReportAsync),

                _ => null,
            };
        }
    }

    /// <summary>
    /// A button under the widget's sentence: its label and what it does.
    /// </summary>
    private sealed record WidgetAction(string Label, Func<Task> Run);

    /// <summary>
    /// A spotlight: the control it rings, its two sentences, and whether the control
    /// stays clickable through it.
    /// </summary>
    private sealed record Spotlight(string Target, string Title, string Body, bool ClickThrough);
}
