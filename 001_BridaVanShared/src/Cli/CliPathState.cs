namespace BridaVan.Shared.Cli;

/// <summary>
/// Where the CLI's command stands on this machine's PATH.
/// </summary>
public enum CliPathState
{
    /// <summary>
    /// Values are explicit, so any stored or compared number keeps its meaning; renumbering changes
    /// what existing values mean.
    /// </summary>
    NotBundled = 0,
    ManagedByInstaller = 1,
    InstallerPathMissing = 2,
    TemporaryLocation = 3,
    NotOnPath = 4,
    OnPath = 5,
    Stale = 6,
    Conflict = 7,

    /// <summary>The command's link points at this copy.</summary>
    Installed = 8,

    /// <summary>No command is in place yet.</summary>
    Absent = 9,

    // The names the installation and its surfaces give these states.
    Backed = Installed,
    ProfileMissing = Absent,
    NoTarget = NotBundled,
    OffPath = NotOnPath,
    Temporary = TemporaryLocation,
    RunsFromDmg = TemporaryLocation,
    Foreign = Conflict,
    Shadowed = OnPath,
}
