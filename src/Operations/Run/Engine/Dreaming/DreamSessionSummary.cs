namespace BridaVan.Operations.Run.Engine.Dreaming;

/// <summary>
/// What one dreaming pass spent and decided — returned to the caller; the send-off's
/// dream section is built from THIS, not re-read from disk. <see cref="Cost"/> is the
/// patterns analysis plus every per-test reflection, summed; null when prices are
/// unknown (a profile without them — the section then drops the dollars, keeps the
/// tokens).
/// </summary>
public sealed record DreamSessionSummary(decimal? Cost, int RunsAnalyzed, int ProposalCount);
