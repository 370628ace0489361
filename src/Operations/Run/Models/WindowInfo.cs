namespace BridaVan.Operations.Run.Models;

/// <summary>A window a tool listed.</summary>
public sealed record WindowInfo(string Id, string Name);
