using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BridaVan.Devices.Drivers.AgentOS;
using BridaVan.Imaging;
using BridaVan.Models;
using BridaVan.Surface;
using BridaVan.Tools;
using ImageSharp = SixLabors.ImageSharp.Image;

namespace BridaVan.Operations.Run.Engine.CustomTools;

/// <summary>
/// One catalogue drives both the availability check and the rules text, so the two cannot disagree.
/// </summary>
public static class CustomToolDependencies
{
    /// <summary>The bundled libraries with their catalogue blurbs — the same set <see cref="IsAlwaysAvailable"/> sees.</summary>
    public static IReadOnlyList<BundledLibrary> Bundled { get; } =
    [
        new("BridaVan", "BridaVan",
            typeof(Tool), typeof(ImageData), typeof(IVlmProvider),
            typeof(ActOptions), typeof(ISurface), typeof(ComputerTarget)),
        new("ZXing.Net", "ZXing", typeof(ZXing.BarcodeFormat)),
        new("SixLabors.ImageSharp", "SixLabors.ImageSharp", typeof(ImageSharp)),
    ];

    /// <summary>Already on the host, so a <c>#:package</c> for one of these changes nothing.</summary>
    /// <remarks>
    /// Two sets. The app's own — <see cref="Bundled"/>, which ships to every tool process. The
    /// .NET framework's — the ids the cloud was told are part of the shared framework
    /// (<c>FrameworkPackageOverrides.txt</c>, which names the one SDK it targets; the host
    /// framework is whatever runs the app, so it may be newer yet carries the same ids). That
    /// list is broader than the SDK's default trim list — System.Data.SqlClient isn't there,
    /// our host has it.
    /// </remarks>
    internal static IReadOnlySet<string> FrameworkPackageIds { get; } = LoadFrameworkPackageIds();

    /// <summary>
    /// Reads the embedded list once. A missing resource gives an empty set, so only the bundled
    /// libraries count as available.
    /// </summary>
    static HashSet<string> LoadFrameworkPackageIds()
    {
        using Stream? resource = typeof(CustomToolDependencies).Assembly
            .GetManifestResourceStream("BridaVan.FrameworkPackageOverrides.txt");
        if (resource is null)
        {
            // Same case-insensitive comparer as the loaded set, so lookups behave alike either
            // way.
            return new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        }

        using StreamReader reader = new(resource);
        // TrimEntries also drops a trailing '\r', so CRLF files read the same. Only the text
        // before the first '|' is the id: "System.Data.SqlClient|x" yields
        // "System.Data.SqlClient", and "|x" yields nothing.
        return reader.ReadToEnd()
            .Split('\n', System.StringSplitOptions.TrimEntries | System.StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Split('|')[0])
            .Where(id => id.Length > 0)
            .ToHashSet(System.StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Case-insensitive on both sets, so "zxing.net" matches the bundled "ZXing.Net".
    /// </summary>
    public static bool IsAlwaysAvailable(string packageId)
        => Bundled.Any(b => string.Equals(b.PackageId, packageId, System.StringComparison.OrdinalIgnoreCase))
        || FrameworkPackageIds.Contains(packageId);

    /// <summary>The rules the cloud's TOOL_AUTHORING section depends on. From the catalogue — the same one <see cref="IsAlwaysAvailable"/> reads.</summary>
    public static string AuthoringRules { get; } = BuildRules();

    /// <summary>
    /// Built once, on first use of the type. Versions come from the loaded marker assemblies, so
    /// the text names the copies actually running. A library without a readable version shows
    /// "(bundled)".
    /// </summary>
    static string BuildRules()
    {
        // Each item gets its own two-space indent, so it nests under the "libraries the app ships"
        // bullet. For example: "  - `ZXing` (bundled) (namespace `ZXing`)" shape, with the package
        // id in the first backticks.
        string bundled = string.Join('\n',
            Bundled.Select(b => $"  - `{b.PackageId}` {b.Version ?? "(bundled)"} (namespace `{b.Namespace}`)"));
        // The closing quotes set the indent that is stripped. The multi-line {bundled} value is
        // inserted verbatim, so its later lines rely on the indent the join gave them.
        return $""""
            DEPENDENCIES — what a tool may use, and how it gets it.

            Already available, so NEVER declare a `#:package` for it:
            - the .NET 10 base library, e.g. System.Text.Json, System.Net.Http,
              System.Xml.Linq, System.IO.Compression, System.Security.Cryptography and
              System.Data.Common. Some `System.*` names are separate packages and DO
              need a directive: System.IO.Ports, System.Management,
              System.Drawing.Common, System.ServiceProcess.ServiceController;
            - the libraries the app ships for tools:
            {bundled}
            A directive for one of these is ignored at run time (the tool always runs
            on the app's copy) and only claims a version that is not the one in use.
            ToolForge refuses to write one, and names it when it checks the file.

            Everything else is a `#:package Id@Version` line at the very top of the
            file, one package per line, with an exact stable version (no ranges, no
            wildcards, no prerelease unless that is the only release). Declare it even
            when the app happens to contain the library (Newtonsoft.Json, YamlDotNet,
            Microsoft.Extensions.*): it rides along with the app's own dependencies and
            may leave with them. While the app ships one, the directive is pinned to the
            app's copy, so declaring it costs nothing. Never reference
            the app's own assemblies (BridaVan.Shared, BridaVan.TestCenter, ...) — they are not
            a contract. Packages with a platform-specific build (System.IO.Ports,
            Microsoft.Data.Sqlite) get the build for the machine that runs the tool.

            Nothing is injected except through these two doors:
            - the constructor: `()`, the run's surface (`ISurface`), or exactly ONE
              kind of target (`ComputerTarget`, `WebTarget`, `AndroidTarget`,
              `IosTarget`). No other parameter —
              no ILogger, HttpClient, IConfiguration, IServiceProvider or options. A
              constructor with any other parameter is never called (and a tool with
              only such constructors is never loaded). Create what you need yourself:
              a `static readonly HttpClient`; report through the tool's result, not a
              logger. A target acts in its own screen pixels, while the model's x/y
              are for its scaled-down screenshot: map them with
              `target.Projection?.ToScreen(x, y)` before acting on the target;
            - `ISecretsConsumer.UseSecrets`: every project secret as NAME → value,
              right after construction.
            The other host contracts are for built-in tools: a custom tool's
            `IConfigurableTool.Configure` receives an empty dictionary, and
            `IEmailIntegrationsConsumer` receives no integrations.

            Every file compiles into its own assembly: a helper type another file
            declares is not visible — keep helpers in the same file.
            """";
    }

    /// <summary>
    /// Only Marker decides Version. FurtherMarkers are exposed through Markers alone.
    /// </summary>
    public sealed record BundledLibrary(string PackageId, string Namespace, System.Type Marker,
        params System.Type[] FurtherMarkers)
    {
        /// <summary>
        /// Marker always comes first.
        /// </summary>
        public IEnumerable<System.Type> Markers => [Marker, .. FurtherMarkers];

        /// <summary>Marker and app can differ only when the publish moved them apart.</summary>
        public string? Version => (Marker.Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            is { Length: > 0 } informational
                ? informational.Split('+')[0]
                : Marker.Assembly.GetName().Version?.ToString());
    }
}
