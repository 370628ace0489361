namespace BridaVan.Operations.Run.Models;

/// <summary>A process a tool listed.</summary>
public sealed record ProcessInfo(long Pid, string Name, string? Cmd);
