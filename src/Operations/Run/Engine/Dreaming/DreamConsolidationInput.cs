namespace BridaVan.Operations.Run.Engine.Dreaming;

/// <summary>
/// What the consolidate stage needs and must not have to re-read: the findings of
/// every test, the current content of the files they would edit, and the runs
/// each of those tests has.
/// </summary>
/// <remarks>
/// Passing them in keeps the consolidator a plain function of its arguments.
/// </remarks>
public sealed record DreamConsolidationInput(
    IReadOnlyList<DreamProposal> Proposals,
    IReadOnlyList<DreamAdvisory> Advisories,
    IReadOnlyDictionary<string, string> CurrentFiles,
    IReadOnlyDictionary<string, IReadOnlyList<string>> RunsByTest
);
