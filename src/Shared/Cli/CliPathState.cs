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
    NoTarget = NotBundled,
    ManagedByInstaller = 1,
    InstallerPathMissing = 2,
    TemporaryLocation = 3,
    Temporary = TemporaryLocation,
    RunsFromDmg = TemporaryLocation,
    NotOnPath = 4,
    OffPath = NotOnPath,
    OnPath = 5,
    Shadowed = OnPath,
    Stale = 6,
    Conflict = 7,
    Foreign = Conflict,

    /// <summary>The command's link points at this copy.</summary>
    Installed = 8,
    Backed = Installed,

    /// <summary>No command is in place yet.</summary>
    Absent = 9,
    ProfileMissing = Absent,
}
