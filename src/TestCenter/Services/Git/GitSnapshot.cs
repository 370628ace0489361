namespace BridaVan.TestCenter.Services.Git;

/// <summary>A point-in-time, immutable view of the project folder's git state.</summary>
public sealed record GitSnapshot
{
    /// <summary>
    /// Shared starting value before any read. Loaded and IsRepo are false and every collection is
    /// empty.
    /// </summary>
    public static GitSnapshot Unloaded { get; } = new();

    public bool Loaded { get; init; }
    public bool IsRepo { get; init; }
    public string? Branch { get; init; }
    public bool IsDetached { get; init; }
    public bool HasRemote { get; init; }
    public bool HasUpstream { get; init; }
    public int Ahead { get; init; }
    public int Behind { get; init; }
    public bool MergeInProgress { get; init; }
    /// <summary>
    /// Keys are paths relative to the project folder. IsDirty is just whether this map is
    /// non-empty.
    /// </summary>
    public IReadOnlyDictionary<string, GitFileState> Files { get; init; } = new Dictionary<string, GitFileState>();
    public IReadOnlySet<string> DirtyFolders { get; init; } = new HashSet<string>();
    public IReadOnlyList<string> Conflicts { get; init; } = Array.Empty<string>();

    public bool IsDirty => Files.Count > 0;

    /// <summary>
    ///     True when <c>git commit</c> would record something: the <b>staging area (index)</b>
    ///     already holds a change.
    /// </summary>
    public bool HasIndexChanges { get; init; }

    /// <summary>True when <c>git commit -a</c> would record something: the working tree differs from the staging area.</summary>
    public bool HasWorkingTreeChanges { get; init; }

    /// <summary>Compact two-part commit-state marker: <c>*</c> working tree · <c>+</c> staged index.</summary>
    public string ChangeMarker => (HasWorkingTreeChanges ? "*" : "") + (HasIndexChanges ? "+" : "");
}
