namespace BridaVan.TestCenter.Services.Git;

/// <summary>The state git shows for one changed file of the project folder.</summary>
public enum GitFileState
{
    Modified,
    Added,
    Untracked,
    Deleted,
    Renamed,
    Conflicted,
}
