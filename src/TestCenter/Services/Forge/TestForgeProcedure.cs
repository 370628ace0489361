namespace BridaVan.TestCenter.Services.Forge;

/// <summary>
/// Name is the file name without extension; Content is trimmed and at most MaxProcedureChars before
/// trimming.
/// </summary>
public sealed record TestForgeProcedure(string Name, string Content);
