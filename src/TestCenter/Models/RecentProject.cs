using System;
using System.Collections.Generic;
using System.IO;

namespace BridaVan.TestCenter.Models;

/// <summary>
/// One entry in the "open recent" list.
/// </summary>
public sealed record RecentProject(DirectoryInfo Root, DateTimeOffset LastOpenedAt)
{
    /// <summary>
    /// The folder's own name, unlike the full path.
    /// </summary>
    public string Name => Root.Name;

    public string FullPath => Root.FullName;
}

/// <summary>The on-disk shape of the global app-data recent list.</summary>
public sealed class RecentProjectsDocument
{
    public List<RecentProjectEntry> Entries { get; set; } = [];
}

public sealed class RecentProjectEntry
{
    /// <summary>
    /// Defaults to empty rather than null, so an entry without a path still reads as a string.
    /// </summary>
    public string FullPath { get; set; } = string.Empty;

    public DateTimeOffset LastOpenedAtUtc { get; set; }
}
