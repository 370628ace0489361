using BridaVan.Operations.Run.Engine;

namespace BridaVan.Operations.Run.Engine.Runs;

/// <summary>
/// Plain DTO carrying everything the per-runcase report needs, so the report can be
/// rendered from the persisted run data alone, without re-querying the run or its
/// device.
/// </summary>
public sealed record RunReportInputs(
    string RunId,
    string Target,
    string DeviceLabel,
    DateTimeOffset StartedAt,
    DateTimeOffset? EndedAt,
    bool? Success,
    RunProvenance Provenance,
    RunStats Stats,
    IReadOnlyList<ChatMessage> Messages,
    string? Plan = null,
    RunGuidanceProvenance? Guidance = null);
