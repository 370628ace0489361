namespace BridaVan.Shared.Cli;

/// <summary>
/// The CLI's <c>bridavan</c> command, as this machine manages it.
/// </summary>
public interface ICliInstallation
{
    /// <summary>
    /// Where the command stands: already present, or why a PATH change would not stick.
    /// </summary>
    CliPathState State { get; }

    /// <summary>
    /// The command's path on this machine, or null where there is none.
    /// </summary>
    string? CommandPath { get; }

    /// <summary>
    /// Makes the command reachable as <c>bridavan</c>. Returns what changed, for the log.
    /// </summary>
    string AddToPath();

    /// <summary>
    /// Reverses AddToPath; unlike it, it returns nothing to log.
    /// </summary>
    void RemoveFromPath();
}
