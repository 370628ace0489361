namespace BridaVan.Operations.Run.Models;

/// <summary>The test row an act comes from, with the status the run recorded for it.</summary>
public sealed record ActSource(string? Status);
