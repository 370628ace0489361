namespace BridaVan.Operations.Run.Engine;

/// <summary>
///     The ordered list of existing test files selected by a plan, in plan order,
///     plus any entries that named missing files.
/// </summary>
/// <param name="TestFiles">Existing test files, resolved, in plan order.</param>
/// <param name="MissingEntries">Entries that did not resolve to an existing file.</param>
public sealed record TestPlanSelection(
    IReadOnlyList<string> TestFiles,
    IReadOnlyList<string> MissingEntries
);
