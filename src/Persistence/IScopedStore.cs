namespace BridaVan.Persistence;

/// <summary>
/// A store bound to one <see cref="PersistenceScope"/>.
/// </summary>
public interface IScopedStore
{
    /// <summary>
    /// Fixed per store: a store serves only this one scope.
    /// </summary>
    PersistenceScope Scope { get; }
}

/// <summary>
/// Both modes lock through the sharing flags of an open lock file, not through byte-range locks.
/// </summary>
public enum FileLockMode
{
    /// <summary>No other handle may open the lock file.</summary>
    Exclusive,

    /// <summary>Other shared holders may open the lock file too.</summary>
    Shared,
}

/// <summary>
/// Where a persisted document lives.
/// </summary>
public enum PersistenceScope
{
    /// <summary>
    /// Account, Workspace and Org map to no folder in PersistenceLocations.Of, which returns null
    /// for them.
    /// </summary>
    Run,
    Project,

    // Another name of the project's shared scope.
    SharedConfiguration = Project,
    ProjectLocal,

    // Another name of the project's personal scope.
    ProjectPersonal = ProjectLocal,
    App,
    Machine,
    User,

    // Other names of the per-user scope, as the sections name it; declared right after it so that it still prints as User.
    Local = User,
    Global = User,
    ComputerUser = User,
    UserHome = User,
    Account,
    Workspace,
    Org,

    // Further scopes the sections and stores name.
    Process, Memory, Host, UserInsecure, Organization, File, BackOffice, Config, Agent, Android, Profile,
}
