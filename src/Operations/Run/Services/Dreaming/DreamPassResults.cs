using BridaVan.Operations.Run.Engine.Dreaming;

namespace BridaVan.Operations.Run.Services.Dreaming;

/// <summary>
/// Outcome of one Dreaming pass; watermarks are string-keyed maps recording what was analyzed and
/// what was proposed.
/// </summary>
public sealed record DreamPassResults(
    IReadOnlyDictionary<string, string> AnalyzedWatermarks,
    IReadOnlyDictionary<string, string> ProposedWatermarks,
    IReadOnlyDictionary<string, List<Observation>> Observations,
    IReadOnlyList<DreamProposal> Proposals,
    IReadOnlyList<DreamAdvisory> Advisories,
    DreamSessionSummary Session);
