namespace BridaVan.Devices.Declarations.Setup;

/// <summary>Well-known prerequisite operation ids.</summary>
public static class SetupOperations
{
    /// <summary>
    /// These ids are matched against the operations a prerequisite supports.
    /// </summary>
    public const string Install = "install";
    public const string Uninstall = "uninstall";

    /// <summary>Stop a transient install-time tool process.</summary>
    public const string Stop = "stop";
}
