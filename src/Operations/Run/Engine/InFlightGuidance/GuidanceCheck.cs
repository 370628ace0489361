using BridaVan.Messages;

namespace BridaVan.Operations.Run.Engine.InFlightGuidance;

/// <summary>
/// One consultation of the judge at a given step: the verdict it returned or the error it failed with,
/// plus the provider's reported usage for the call.
/// </summary>
public sealed record GuidanceCheck(
    int Step,
    GuidanceVerdict? Verdict,
    string? Error,
    Usage? Usage = null);
