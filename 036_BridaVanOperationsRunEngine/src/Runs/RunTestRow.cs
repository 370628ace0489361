namespace BridaVan.Operations.Run.Engine.Runs;

/// <summary>
/// One test's row in a run export — its id, name, outcome and duration as display text.
/// </summary>
public sealed record RunTestRow(string Id, string Name, string Status, string Duration);
