using System;
using System.IO;

namespace BridaVan.TestCenter.Domain;

/// <summary>
/// What to copy into a project: a file or a whole folder, identified by its path.
/// </summary>
public readonly record struct CopySource(string Path, bool IsFolder);

/// <summary>
/// One concrete copy. <see cref="DestinationName"/> is the final segment of
/// <see cref="DestinationPath"/>.
/// </summary>
public sealed record CopyStep(string SourcePath, string DestinationPath)
{
    /// <summary>
    /// With no '/', LastIndexOf returns -1 and the whole path is the name: "a.md" gives "a.md".
    /// </summary>
    public string DestinationName
        => DestinationPath.Substring(DestinationPath.LastIndexOf('/') + 1);
}

/// <summary>
/// A copy source that was skipped, with the reason.
/// </summary>
public sealed record CopySkip(string SourcePath, string Reason);
