using BridaVan.Internal;

namespace BridaVan.Tools.BridaVanController;

/// <summary>
/// Optional per-computer controller parameters.
/// Non-null members take precedence; the resolvers otherwise fall back to the
/// <c>BRIDAVAN_CONTROLLER_*</c> environment variables and built-in defaults.
/// </summary>
public sealed class BridaVanControllerOptions
{
    public string? ServerAddress { get; set; }

    public bool? ServerAutostart { get; set; }

    public bool? CleanVirtualDisplays { get; set; }

    public string? ControllerPath { get; set; }

    public string? ControllerArgs { get; set; }

    public string? ConfigFile { get; set; }

    internal string ResolveServerAddress()
    {
        // The address is host:port with no scheme.
        return EnvReader.Resolve(ServerAddress, "BRIDAVAN_CONTROLLER_CLIENT_SERVER_ADDRESS", "localhost:23000");
    }

    internal bool ResolveServerAutostart()
    {
        // Autostart defaults to on when neither the property nor the environment variable is set.
        return EnvReader.Resolve(ServerAutostart, "BRIDAVAN_CONTROLLER_CLIENT_SERVER_AUTOSTART", defaultValue: true);
    }

    internal bool ResolveCleanVirtualDisplays()
    {
        // Virtual display cleanup defaults to off.
        return EnvReader.Resolve(
            CleanVirtualDisplays,
            "BRIDAVAN_CONTROLLER_CLIENT_CLEAN_VIRTUAL_DISPLAYS",
            defaultValue: false
        );
    }

    internal string? ResolveControllerPath()
    {
        // There is no built-in default, so this can return null when neither source is set.
        return EnvReader.ResolveOptional(ControllerPath, "BRIDAVAN_CONTROLLER_PATH");
    }

    internal string ResolveControllerArgs()
    {
        return EnvReader.Resolve(ControllerArgs, "BRIDAVAN_CONTROLLER_ARGS", "--showOverlay false");
    }
}
