namespace BridaVan.Operations.Run.Engine.Runs;

/// <summary>
/// One test row of a run, with optional notes.
/// </summary>
public sealed record RunTestRow(string Id, string Name, string Status, string Duration, string? Notes = null);
