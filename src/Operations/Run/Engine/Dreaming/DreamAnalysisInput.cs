using System.IO.Enumeration;


namespace BridaVan.Operations.Run.Engine.Dreaming;

/// <summary>
/// What one dreaming analysis is handed: the reflections in play after the plain
/// mechanics have each taken their share — the determinism detector's decided facts
/// (each tagged <c>[context]</c>, the model is told to treat it as given), the
/// statistical failure localizer's divergence evidence (each tagged
/// <c>[localization]</c>), plus the reviewer's reflections, one append-only record of
/// provisional edits and their audit-confirmed verdicts,
/// and the whole-suite measurements the proposals must be decisive for.
/// </summary>
public sealed record DreamAnalysisInput(
    string TestName,
    string TestFile,
    IReadOnlyList<DreamEditableTarget> Targets,
    IReadOnlyList<Observation> Observations,
    int TotalRuns,
    IReadOnlyList<DreamPriorEdit> PriorEdits);
