using System.Globalization;
using Microsoft.CodeAnalysis;

namespace BridaVan.Operations.Run.Engine.CustomTools.Migration;

/// <summary>
/// Removing the device layer, the type names it was removed under.
///
/// <b>CS0246 means unresolvable, not unknown, and not only <c>using</c>s.</b> The
/// compiler names whatever it cannot resolve: a <c>using</c> of a namespace it does not contain, an
/// inheritance list, a parameter type, a <c>catch</c> clause.
///
/// <b>Type names only:</b> every removed interface is mapped to the target type that replaces it,
/// and the same map is part of <see cref="CustomToolMigration.Names"/>.
/// </summary>
public static class RemovedDeviceLayer
{
    /// <summary>The code the message starts with.</summary>
    public const string Id = "BRIDAVAN001";
    /// <summary>
    /// Appended to the end of every message this class produces.
    /// </summary>
    public const string DocsUrl = "https://docs.example/docs/extending/custom-tools";

    private const string MissingTypeCode = "CS0246";

    /// <summary>
    /// The computer device's interface. A tool written against it also ran on browser runs, so its
    /// message says how to keep that working.
    /// </summary>
    private const string ComputerLayer = "IAgentOs";

    public static string? Explain(Diagnostic diagnostic)
    {
        // Other diagnostics are left for other explainers, which return null for anything not
        // theirs.
        if (diagnostic.Id != MissingTypeCode) return null;

        var text = diagnostic.GetMessage(CultureInfo.InvariantCulture);
        // Matching the quoted name keeps "IAgentOs" from matching inside "IWebAgentOs"; the
        // invariant culture keeps the quotes and wording the same whatever the machine's language.
        var name = Replacements.Keys.FirstOrDefault(name => text.Contains($"'{name}'", StringComparison.Ordinal));
        // A name missing from Replacements returns null.
        return name is null ? null : Message(name);
    }

    /// <summary>The message naming <paramref name="removed"/> and what to take instead.</summary>
    public static string Message(string removed) =>
        $"{Id}: '{removed}' is gone. Take '{Replacements[removed]}' in the constructor for this one " +
        $"kind of target, or '{nameof(BridaVan.Surface.ISurface)}' for a tool that works on whatever the run acts on. " +
        (removed == ComputerLayer
            ? $"'{ComputerLayer}' also reached browser runs: a tool that must keep working there takes '{nameof(BridaVan.Surface.ISurface)}'. "
            : "") +
        $"See {DocsUrl}";

    /// <summary>What was removed, what the diagnostic points at instead.</summary>
    public static IReadOnlyDictionary<string, string> Replacements { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["IAgentOs"] = "ComputerTarget",
        ["IWebAgentOs"] = "WebTarget",
        ["IAndroidAgentOs"] = "AndroidTarget",
        ["IIosAgentOs"] = "IosTarget"
    };

}
