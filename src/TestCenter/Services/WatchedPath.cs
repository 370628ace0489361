namespace BridaVan.TestCenter.Services;

/// <summary>One file watch: a path, and whether it is a folder watched whole or a single file.</summary>
public sealed record WatchedPath(string Path, bool IsFolder, bool Enabled = true);
