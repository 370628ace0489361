namespace BridaVan.Operations.Run.Models;

/// <summary>A display a tool listed, with its size when known.</summary>
public sealed record DisplayInfo(string Id, string Name, System.Drawing.Size? Size);
