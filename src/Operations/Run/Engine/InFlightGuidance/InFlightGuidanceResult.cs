using BridaVan.Messages;

namespace BridaVan.Operations.Run.Engine.InFlightGuidance;

/// <summary>
/// The verdict plus what the judge call cost — the two things one judgment yields, returned together so
/// the caller reports the grade and keeps the incremental cost.
/// </summary>
public sealed record InFlightGuidanceResult(
    /// <summary>The judge's verdict.</summary>
    GuidanceVerdict Verdict,

    /// <summary>
    /// The judge's reply text as it came back — the directive and its rationale together, exactly as
    /// <em>this</em> guide's verdict rendered them — for the phase's <c>result.json</c> and for
    /// persisting a directive that fired mid-turn.
    /// </summary>
    string RawReply,

    /// <summary>The judge provider's reported usage for the call, or <c>null</c> when the provider reported none.</summary>
    Usage? Usage = null
);
