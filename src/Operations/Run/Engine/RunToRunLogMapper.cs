using BridaVan.Operations.Run.Engine.InFlightGuidance;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// Turns run events into stage, phase, guidance and tool rows with origin "run".
/// </summary>
public sealed class RunToRunLogMapper : IRunHooks
{
    private RunLogger _log;
    /// <summary>
    /// Stands in for the subject when a non-device stage has none.
    /// </summary>
    private const string AllTools = "the tools";
    private const int SecondsPerMinute = 60;

    public RunToRunLogMapper(RunLogger log) => _log = log;

    public void OnPhaseStart(PhaseKind kind, string file) => _log.Buffer.AddPhase(PhaseWire.Of(kind), file);

    public void OnPhaseEnd(PhaseKind kind, string file, PhaseStatus status, string? reason) =>
        _log.Buffer.AddPhaseEnd(PhaseWire.Of(kind), file, PhaseWire.Of(status), reason);

    public void OnGuidance(GuidanceCheck check) => _log.Buffer.AddGuidanceCheck(check);

    public void OnStageStart(RunStage stage, string subject)
    {
        _log.Buffer.AddStage("stage", StageStartText(stage, subject));
    }

    // Device stages name the device; any other stage names what is being loaded.
    public static string StageStartText(RunStage stage, string? subject) => stage switch
    {
        RunStage.Device => $"Starting '{subject}'…",
        RunStage.DeviceRelease => $"Releasing '{subject}'…",
        _ => $"Loading {subject ?? AllTools}…",
    };

    public void OnStageEnd(RunStage stage, string? subject, TimeSpan took, bool succeeded)
    {
        _log.Buffer.AddStage("stage_end", StageEndText(stage, subject, took, succeeded));
    }

    // Same reading: the subject followed by what came of it.
    public static string StageEndText(RunStage stage, string? subject, TimeSpan took, bool succeeded) => stage switch
    {
        RunStage.Device => succeeded
            ? $"'{subject}' is ready, after {Took(took)}."
            : $"'{subject}' did not get ready, after {Took(took)}.",
        RunStage.DeviceRelease => succeeded
            ? $"'{subject}' is released, after {Took(took)}."
            : $"'{subject}' could not be released, after {Took(took)}.",
        _ => succeeded
            ? $"Loaded {subject ?? AllTools}, after {Took(took)}."
            : $"Loading {subject ?? AllTools} did not finish, after {Took(took)}.",
    };

    /// <summary>
    /// Example: 0.4 s reads "under 1 s", 59.6 s rounds to 60 and reads "1 min 0 s", 125 s reads "2
    /// min 5 s".
    /// </summary>
    internal static string Took(TimeSpan took)
    {
        // Whole seconds; less than one reads as "under 1 s", a minute or more
        // as minutes and seconds.
        var seconds = (long)Math.Round(took.TotalSeconds);
        if (seconds < 1)
            return "under 1 s";
        return seconds < SecondsPerMinute ? $"{seconds} s" : $"{seconds / SecondsPerMinute} min {seconds % SecondsPerMinute} s";
    }

    public void OnSurfaceEquipped(IReadOnlyList<SurfaceToolList> tools)
    {
        foreach (var equipped in tools)
            _log.Buffer.AddSurfaceTools(equipped.Target, equipped.Tools);
    }

    public void OnNotice(string text) => _log.Notice(text);

    public void OnError(string text) => _log.Error(text);
}
