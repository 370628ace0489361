namespace BridaVan.Tools.Computer;

/// <summary>
/// The operating system of a target computer as its controller reports it; a field it leaves out is null.
/// </summary>
public sealed record SystemInfo(string? Platform, string? Label, string? Version, string? Architecture);
