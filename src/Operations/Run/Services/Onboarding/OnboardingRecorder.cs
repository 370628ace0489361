using BridaVan.Operations.Run.Components.Onboarding;
using BridaVan.Operations.Run.Engine.Analytics;
using BridaVan.Operations.Run.Engine.Analytics.Events;
using BridaVan.Shared.Onboarding;

namespace BridaVan.Operations.Run.Services.Onboarding;

/// <summary>
/// Watches the process for the onboarding's milestones — a getting-started step done, a device set up — and tells
/// the analytics, whatever page the person is on.
/// </summary>
public sealed class OnboardingRecorder : IDisposable
{
    private readonly GettingStartedService _gettingStarted;
    private readonly OnboardingJourney _journey;
    private readonly IDesktopAnalytics _analytics;
    private readonly IDeviceSetup? _deviceSetup;
    private readonly Lock _gate = new();
    private HashSet<GettingStartedStep> _reported;

    public OnboardingRecorder(GettingStartedService gettingStarted, OnboardingJourney journey, IDesktopAnalytics analytics,
        IDeviceSetup? deviceSetup = null)
    {
        _gettingStarted = gettingStarted;
        _journey = journey;
        _analytics = analytics;
        _deviceSetup = deviceSetup;
        // Steps already done at construction count as reported, so they never produce an analytics
        // event.
        _reported = [.. gettingStarted.Progress.Done];
        gettingStarted.Changed += OnProgress;
        if (deviceSetup is not null) deviceSetup.Finished += OnSetupFinished;
    }

    /// <summary>The analytics' name of a getting-started step; <c>null</c> for none.</summary>
    public static GettingStartedStepKind? KindOf(GettingStartedStep? step) =>
        step is { } s ? Enum.Parse<GettingStartedStepKind>(s.ToString()) : null;

    /// <summary>Reads where the person stands, so the steps done before this process count as told.</summary>
    public async Task StartAsync()
    {
        await _gettingStarted.RefreshAsync().ConfigureAwait(false);
        // Reseeded after the refresh, so steps finished before this process are not reported as
        // new.
        using (_gate.EnterScope()) _reported = [.. _gettingStarted.Progress.Done];
    }

    public void Dispose()
    {
        _gettingStarted.Changed -= OnProgress;
        if (_deviceSetup is not null) _deviceSetup.Finished -= OnSetupFinished;
    }

    /// <summary>
    /// The event handler does not wait; reporting runs on its own task.
    /// </summary>
    private void OnProgress() => _ = ReportStepsAsync();

    private async Task ReportStepsAsync()
    {
        List<GettingStartedStep> done;
        // Picking and marking under one lock means overlapping Changed events report each step
        // once.
        using (_gate.EnterScope())
        {
            done = [.. _gettingStarted.Progress.Done.Where(s => !_reported.Contains(s))];
            _reported.UnionWith(done);
        }

        // With nothing new, the journey's start is not read at all.
        if (done.Count == 0) return;
        var started = await _journey.GetStartedAtAsync().ConfigureAwait(false);
        // Null when the journey has no start time. A start later than now gives 0, not a negative
        // number.
        int? seconds = started is { } at ? (int)Math.Max(0, (DateTimeOffset.UtcNow - at).TotalSeconds) : null;
        // KindOf parses by name, so every GettingStartedStep needs a GettingStartedStepKind of the
        // same name, or Enum.Parse throws.
        foreach (var step in done) _analytics.Capture(new GettingStartedStepCompleted(KindOf(step)!.Value, seconds));
    }

    private void OnSetupFinished(DeviceSetupOutcome outcome) =>
        _analytics.Capture(new DeviceSetupFinished(
            OnboardingAnalytics.Of(outcome.Target),
            OnboardingAnalytics.Of(outcome.Result),
            OnboardingAnalytics.Of(outcome.ErrorClass),
            (int)outcome.Duration.TotalSeconds,
            OnboardingAnalytics.Of(outcome.StartedFrom)));
}
