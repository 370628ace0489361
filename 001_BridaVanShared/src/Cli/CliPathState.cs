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
}
