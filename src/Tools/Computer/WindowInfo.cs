namespace BridaVan.Tools.Computer;

/// <summary>
/// One top-level window of a target computer and the process owning it. Names the controller
/// reports empty are null.
/// </summary>
public sealed record WindowInfo(long ProcessId, string? ProcessName, long WindowId, string? Title);
