using BridaVan.Messages;

namespace BridaVan.Operations.Run.Engine.InFlightGuidance;

/// <summary>
/// The engine's backstop check: a recorded trace handed to the vlm judge, which reports whether the run
/// is still on track. Same vlm, same credentials as the agent — no second provider to configure. When
/// the judge says the run is off track it contributes one short, directive message to the run's trailing
/// user turn; when it says otherwise, or the call fails, contribution is <c>null</c>. See
/// <see cref="Record.Operation.InFlightGuidance"/>.
/// </summary>
/// <remarks>
/// The judge is server-owned — its prompt reaches no client, and nothing about it is recorded beyond the
/// batch's feature flag — so its prompt lives in <see cref="InFlightGuide"/> and is free to change.
/// </remarks>
public sealed record GuidanceVerdict(
    bool OnTrack,
    string? Message,
    string Rationale,
    /// <summary>
    /// The judge's decisive signal that the run cannot succeed — it is stuck in a loop with no
    /// remaining approach, the same screen keeps recurring, or the objective is plainly impossible
    /// on this screen. When set, <see cref="InFlightGuideContribution"/> carries the canonical stop
    /// directive and the run loop ends the run (the judge's verdict becomes the run's stop reason).
    /// The judge may set this even when <see cref="OnTrack"/> is <c>true</c>; the signal takes
    /// precedence — a run that can't succeed is no longer on track. (A parsed judge reply carrying
    /// both <c>onTrack: true</c> and <c>cannotSucceed: true</c> therefore reads as off track: the
    /// parser forces <see cref="OnTrack"/> <c>false</c> when <see cref="CannotSucceed"/> is set.)
    /// </summary>
    bool CannotSucceed = false);
