using BridaVan.Operations.Run.Engine.InFlightGuidance;
using BridaVan.Operations.Run.Engine.Results;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// Fans every run event out to the run's own log, then the observer sinks, then one optional last
/// sink.
/// </summary>
public sealed class RunHooks : IRunHooks
{
    private readonly RunLogger _log;
    private readonly RunToRunLogMapper _toLog;
    private readonly IReadOnlyList<IRunHooks> _sinks;
    private readonly IRunHooks? _last;

    public RunHooks(RunLogger log, IReadOnlyList<IRunHooks>? sinks = null, IRunHooks? last = null)
    {
        _log = log;
        // The run's own log mapper always sees an event first, so the log holds the row before any
        // observer reacts.
        _toLog = new RunToRunLogMapper(log);
        _sinks = sinks ?? [];
        _last = last;
    }

    public RunLogger Log => _log;

    public void OnRunStart(RunHeader run) => Raise(sink => sink.OnRunStart(run));

    public void OnStageStart(RunStage stage, string subject) => Raise(sink => sink.OnStageStart(stage, subject));

    public void OnSurfaceEquipped(IReadOnlyList<SurfaceToolList> tools) => Raise(sink => sink.OnSurfaceEquipped(tools));

    public void OnStageEnd(RunStage stage, string subject, TimeSpan took, bool succeeded) =>
        Raise(sink => sink.OnStageEnd(stage, subject, took, succeeded));

    public void OnTestsPlanned(IReadOnlyList<string> tests) => Raise(sink => sink.OnTestsPlanned(tests));

    public void OnTestStart(string test) => Raise(sink => sink.OnTestStart(test));

    public void OnPhaseStart(PhaseKind kind, string file) => Raise(sink => sink.OnPhaseStart(kind, file));

    public void OnGuidance(GuidanceCheck check) => Raise(sink => sink.OnGuidance(check));

    public void OnNotice(string text) => Raise(sink => sink.OnNotice(text));

    public void OnError(string text) => Raise(sink => sink.OnError(text));

    public void OnPhaseEnd(PhaseKind kind, string file, PhaseStatus status, string? reason = null) =>
        Raise(sink => sink.OnPhaseEnd(kind, file, status, reason));

    public void OnPhaseVerdict(PhaseVerdict verdict) => Raise(sink => sink.OnPhaseVerdict(verdict));

    public void OnTestEnd(string test, TestOutcome outcome) => Raise(sink => sink.OnTestEnd(test, outcome));

    public void OnRunEnd(RunResult result) => Raise(sink => sink.OnRunEnd(result));

    // Own log first, then the observers tolerantly, then the last sink.
    private void Raise(Action<IRunHooks> raise)
    {
        // Not guarded: an exception from the own log mapper stops the event before any sink sees
        // it.
        raise(_toLog);
        foreach (var sink in _sinks)
        {
            // One observer throwing a tolerated exception or a cancellation is swallowed so the
            // remaining sinks still get the event.
            try
            {
                raise(sink);
            }
            catch (Exception ex) when (Boundary.Tolerates(ex) || ex is OperationCanceledException)
            {
            }
        }

        // The last sink runs outside the try, so its exceptions reach the caller of the hook.
        if (_last is not null)
            raise(_last);
    }
}
