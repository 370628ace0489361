using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BridaVan.Drivers.AgentOS;

/// <summary>
/// Locates the <c>BridavanRemoteDeviceController</c> binary, in priority order.
/// </summary>
public static class ControllerPathResolver
{
    /// <summary>
    /// Key of the controller's package entry under InstalledPackages in the component registry
    /// JSON.
    /// </summary>
    private const string RemoteDeviceControllerPackageId = "{aed1b543-e856-43ad-b1bc-19365d35c33e}";

    /// <summary>
    /// Resolves the controller path, or returns null when none of the sources yields an existing
    /// binary (a standalone WebDriver Agent OS install has no local controller — supply one
    /// explicitly, e.g. as proxy <c>metadata["controller_path"]</c>).
    /// </summary>
    public static Discovery? Resolve()
    {
        // Highest priority. A set but non-existent path is skipped silently, and the next source
        // is tried.
        var env = Environment.GetEnvironmentVariable("BRIDAVAN_CONTROLLER_PATH");
        if (!string.IsNullOrEmpty(env) && File.Exists(env))
            return new Discovery(env, "BRIDAVAN_CONTROLLER_PATH");

        // The binary a running containing app ships for itself. `runtimes/<rid>/native/` beside
        // the .NET host is defined precisely for platform binaries a native library carries along
        // (see https://learn.microsoft.com/en-us/dotnet/core/deploying/runtime-scenarios); the
        // install layout below is MSBuild output and does not survive publishing to a flat folder.
        var packaged = FindPackagedBinary();
        // A binary shipped with the app beats both the registry and the install directory.
        if (packaged != null)
            return new Discovery(packaged, "bundled with the app");

        // this expects that the controller was installed with the bridavan agent OS runtime
        var registryFile = Environment.GetEnvironmentVariable("BRIDAVAN_COMPONENT_REGISTRY_FILE");
        if (!string.IsNullOrEmpty(registryFile))
        {
            // A registry entry that names a file which no longer exists falls through to the
            // install directory.
            var fromRegistry = ReadPathFromComponentRegistry(registryFile);
            if (fromRegistry != null && File.Exists(fromRegistry))
                return new Discovery(fromRegistry, "BRIDAVAN_COMPONENT_REGISTRY_FILE");
        }

        var installDir = Environment.GetEnvironmentVariable("BRIDAVAN_INSTALLATION_DIRECTORY");
        if (!string.IsNullOrEmpty(installDir))
        {
            // installDir is joined with the platform-relative layout. On Windows this gives
            // <installDir>/Binaries/resources/assets/binaries/BridavanRemoteDeviceController.exe.
            var candidate = Path.Combine(installDir, GetPlatformBinaryPath());
            if (File.Exists(candidate))
                return new Discovery(candidate, "BRIDAVAN_INSTALLATION_DIRECTORY");
        }

        // Callers must handle null here; this method never throws for a missing controller.
        return null;
    }

    /// <summary>
    /// Validates a user-supplied override path (package <c>--path</c>). Override trust: the
    /// resulting backend may generate device input — point this only at a trusted controller.
    /// </summary>
    public static string? ValidateOverride(string? path)
    {
        // Returns null when the path is absent or valid, and error text otherwise. Whitespace-only
        // input counts as "no override", not as an error.
        var trimmed = path?.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return null;
        return File.Exists(trimmed)
            ? null
            : $"No file exists at '{trimmed}'. Point this at the BridavanRemoteDeviceController executable.";
    }

    /// <summary>
    /// The controller shipped beside the app or under the <c>runtimes/&lt;rid&gt;/native/</c> folder
    /// of whatever runtime hosts BridaVan.Drivers.AgentOS itself.
    /// </summary>
    private static string? FindPackagedBinary()
    {
        // The .exe suffix is added only on Windows. Every other OS uses the bare name.
        var name = OperatingSystem.IsWindows() ? "BridavanRemoteDeviceController.exe" : "BridavanRemoteDeviceController";

        var install = Path.Combine("bridavan-agent-os", "bin", name);
        string[] candidates =
        [
            Path.Combine(AppContext.BaseDirectory, install),
            Path.Combine(AppContext.BaseDirectory, "runtimes", RuntimeInformation.RuntimeIdentifier, "native", install),
        ];
        // The first existing candidate wins, so a copy beside the app shadows the
        // runtimes/<rid>/native one.
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Reads <c>InstalledPackages → {aed1b543-…} → Executables → BridavanRemoteDeviceController</c>.
    /// </summary>
    private static string? ReadPathFromComponentRegistry(string registryFile)
    {
        try
        {
            // A JSON literal "null" parses to a null root and yields null through the ?. chain.
            // GetValue<string> on a non-string node throws InvalidOperationException, which the
            // filter below catches.
            var root = JsonNode.Parse(File.ReadAllText(registryFile));
            return root?["InstalledPackages"]?[RemoteDeviceControllerPackageId]?["Executables"]
                        ?["BridaVanRemoteDeviceController"]?.GetValue<string>();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            // A missing/unreadable/malformed registry just means "not found" — fall through to the
            // next source rather than failing outright.
            return null;
        }
    }

    /// <summary>
    /// <c>Binaries/resources/assets/binaries/BridavanRemoteDeviceController[.exe]</c>.
    /// </summary>
    private static string GetPlatformBinaryPath()
    {
        if (OperatingSystem.IsWindows())
            return Path.Combine("Binaries", "resources", "assets", "binaries", "BridavanRemoteDeviceController.exe");
        // On macOS the controller sits inside the .app bundle's Resources. Linux and any other OS
        // share the Windows layout without the suffix.
        if (OperatingSystem.IsMacOS())
            return Path.Combine(
                "Binaries",
                "bridavan-ui-controller.app",
                "Contents",
                "Resources",
                "assets",
                "binaries",
                "BridavanRemoteDeviceController");
        return Path.Combine("Binaries", "resources", "assets", "binaries", "BridavanRemoteDeviceController");
    }

    /// <param name="Path">The resolved controller executable path.</param>
    /// <param name="Source">Which env var / location supplied it — for diagnostics.</param>
    public sealed record Discovery(string Path, string Source);
}
