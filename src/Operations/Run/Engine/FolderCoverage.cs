namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// How much of a folder the plan selection covers.
/// </summary>
/// <param name="Selected">The folder's files that are selected.</param>
/// <param name="Total">The folder's files.</param>
public readonly record struct FolderCoverage(int Selected, int Total);
