namespace BridaVan.Operations.Run.Models;

/// <summary>The instruction that opens an act: what to do, the test it comes from, what is expected, and the system
/// prompt it ran under.</summary>
public sealed record ActContent(string Description, ActSource? Source, string? Expected, string? SystemPrompt);
