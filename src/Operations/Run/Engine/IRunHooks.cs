using BridaVan.Operations.Run.Engine.InFlightGuidance;
using BridaVan.Operations.Run.Engine.Results;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// Observer of a run's course, raised by <see cref="RunHooks"/>. Every event has an empty default, so an
/// observer implements only the events it cares about.
/// </summary>
public interface IRunHooks
{
    void OnRunStart(RunHeader run) { }

    void OnStageStart(RunStage stage, string subject) { }

    void OnSurfaceEquipped(IReadOnlyList<SurfaceToolList> tools) { }

    void OnStageEnd(RunStage stage, string subject, TimeSpan took, bool succeeded) { }

    void OnTestsPlanned(IReadOnlyList<string> tests) { }

    void OnTestStart(string test) { }

    void OnPhaseStart(PhaseKind kind, string file) { }

    void OnGuidance(GuidanceCheck check) { }

    void OnNotice(string text) { }

    void OnError(string text) { }

    void OnPhaseEnd(PhaseKind kind, string file, PhaseStatus status, string? reason = null) { }

    void OnPhaseVerdict(PhaseVerdict verdict) { }

    void OnTestEnd(string test, TestOutcome outcome) { }

    void OnRunEnd(RunResult result) { }
}
