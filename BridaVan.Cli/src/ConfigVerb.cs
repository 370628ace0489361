namespace BridaVan.Cli;

/// <summary>
/// bridavan config — the verbs of the settings command.
/// </summary>
internal enum ConfigVerb
{
    /// <summary>
    /// Reads one setting.
    /// </summary>
    Get,

    Set,

    /// <summary>
    /// Removes a stored setting.
    /// </summary>
    Unset,

    List,

    Configure,
}
