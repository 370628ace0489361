using System.Runtime.InteropServices;
using System.Text.Json;

namespace BridaVan.Devices.Setup.AgentOs;

/// <summary>
/// Finds the BridaVan Remote Device Controller executable: the copy bundled with the app first, then the
/// component registry file, then the installation directory.
/// </summary>
public static class ControllerPathResolver
{
    /// <summary>Explicit executable path.</summary>
    public const string ControllerPathVariable = "BRIDAVAN_CONTROLLER_PATH";

    /// <summary>
    /// Explicit path to the component registry file.
    /// </summary>
    public const string ComponentRegistryVariable = "BRIDAVAN_COMPONENT_REGISTRY_FILE";

    /// <summary>
    /// Installation root holding the controller binaries.
    /// </summary>
    public const string InstallationDirectoryVariable = "BRIDAVAN_INSTALLATION_DIRECTORY";

    /// <summary>
    /// Source reported for a controller found next to the app itself.
    /// </summary>
    public const string BundledSource = "bundled with the app";

    /// <summary>
    /// Package id of the controller in the component registry.
    /// </summary>
    private const string RemoteDeviceControllerPackageId = "{aed1b543-e856-43ad-b1bc-19365d35c33e}";

    /// <summary>
    /// Finds the binary, or <c>null</c> when none of the candidates holds it.
    /// </summary>
    public static Discovery Resolve() => Discover().Found;

    /// <param name="baseDirectory">
    /// Where to look for the bundled binary; <see cref="AppContext.BaseDirectory"/> when not given.
    /// </param>
    public static Lookup Discover(string? baseDirectory = null)
    {
        // A binary the app ships wins over any registry entry.
        if (FindPackagedBinary(baseDirectory) is { } packaged)
        {
            // The bundled hit never reads any environment variable, so its hint list is always
            // empty even when variables point elsewhere.
            return new Lookup(new Discovery(packaged, BundledSource), Array.Empty<string>());
        }

        // Collects one entry per configured source that failed, in lookup order, so the caller can
        // say what was tried.
        var staleHints = new List<string>();

        var registryVariable = Environment.GetEnvironmentVariable(ComponentRegistryVariable);
        // A registry entry naming a file that no longer exists counts as a miss, and lookup falls
        // through to the installation directory.
        if (!string.IsNullOrEmpty(registryVariable) && ReadPathFromComponentRegistry(registryVariable) is { } registered && File.Exists(registered))
        {
            return new Lookup(new Discovery(registered, ComponentRegistryVariable), staleHints);
        }
        // An unset or empty variable adds no hint; only a value that was given and failed is
        // reported.
        if (!string.IsNullOrEmpty(registryVariable))
        {
            // Surfaced so the value that did not resolve shows up in the diagnostic.
            staleHints.Add($"{ComponentRegistryVariable}={registryVariable}");
        }

        var rootVariable = Environment.GetEnvironmentVariable(InstallationDirectoryVariable);
        if (!string.IsNullOrEmpty(rootVariable))
        {
            // Combined with a relative platform path, so the variable must name the installation
            // root, not the binary itself.
            var resolvedFromRoot = Path.Combine(rootVariable, GetPlatformBinaryPath());
            if (File.Exists(resolvedFromRoot))
            {
                return new Lookup(new Discovery(resolvedFromRoot, InstallationDirectoryVariable), staleHints);
            }
            // Reached only when the variable is set but the file is absent under it.
            staleHints.Add($"{InstallationDirectoryVariable}={rootVariable}");
        }

        // Found is null here; StaleHints may still be empty when no variable was set at all.
        return new Lookup(null, staleHints);
    }

    /// <summary>
    /// Why <paramref name="path"/> cannot be accepted as an executable, or <c>null</c> if it can.
    /// </summary>
    public static string? ValidateOverride(string? path)
    {
        // Surrounding whitespace is dropped before both the emptiness test and the existence
        // check, and the message shows the trimmed value.
        var trimmed = path?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return null; // An empty value clears the override, not a mistake.
        }
        return File.Exists(trimmed)
            ? null
            : $"No file exists at '{trimmed}'. Point this at the BridavanRemoteDeviceController executable.";
    }

    /// <summary>
    /// Where the binary ships inside the app, or <c>null</c> when it is not there.
    /// </summary>
    public static string? FindPackagedBinary(string? baseDirectory = null)
    {
        var root = baseDirectory ?? AppContext.BaseDirectory;
        // Only Windows gets the .exe suffix; every other platform uses the bare name.
        var fileName = OperatingSystem.IsWindows()
            ? "BridavanRemoteDeviceController.exe"
            : "BridavanRemoteDeviceController";
        var resourcesRelative = Path.Combine("bridavan-agent-os", "bin", fileName);

        // Order matters: the flat app layout is checked before the runtime-specific native folder,
        // and the first existing file wins.
        var candidates = new[]
        {
            Path.Combine(root, resourcesRelative),
            // Native assets may also sit under the runtime identifier's native folder.
            Path.Combine(root, "runtimes", RuntimeInformation.RuntimeIdentifier, "native", resourcesRelative),
        };
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Reads the controller's executable path from the component registry file.
    /// Any failure to read or parse yields <c>null</c>.
    /// </summary>
    private static string? ReadPathFromComponentRegistry(string registryFile)
    {
        try
        {
            // A missing key at any level, or JSON null text, yields null through the
            // null-conditional chain rather than throwing.
            return System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(registryFile))
                ?["InstalledPackages"]?[RemoteDeviceControllerPackageId]?["Executables"]?["BridaVanRemoteDeviceController"]?.GetValue<string>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Path of the controller executable relative to the installation directory, for this platform.
    /// </summary>
    private static string GetPlatformBinaryPath()
    {
        if (OperatingSystem.IsWindows())
        {
            return Path.Combine("Binaries", "resources", "assets", "binaries", "BridavanRemoteDeviceController.exe");
        }
        // On macOS the binary sits inside the app bundle's Contents/Resources, unlike the flat
        // layout used elsewhere.
        if (OperatingSystem.IsMacOS())
        {
            return Path.Combine("Binaries", "bridavan-ui-controller.app", "Contents", "Resources", "assets", "binaries", "BridavanRemoteDeviceController");
        }
        return Path.Combine("Binaries", "resources", "assets", "binaries", "BridavanRemoteDeviceController");
    }

    /// <summary>
    /// One successful lookup: where the binary was found, and by which source.
    /// </summary>
    public sealed record Discovery(string Path, string Source);

    /// <summary>
    /// The outcome of a lookup: the binary if found, plus one hint per configured source that did not resolve.
    /// </summary>
    public sealed record Lookup(Discovery? Found, IReadOnlyList<string> StaleHints);
}
