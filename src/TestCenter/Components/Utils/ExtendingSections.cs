using BridaVan.DesignSystem;

namespace BridaVan.TestCenter.Components.Utils;

/// <summary>
/// The /utils hub's section vocabulary — the sidebar groups every wiring page belongs
/// to.
/// </summary>
public static class ExtendingSections
{
    /// <summary>"Tools" section key.</summary>
    public const string Tools = "tools";
    /// <summary>"Custom Tools" section key.</summary>
    public const string Custom = "custom";
    /// <summary>"MCP Servers" section key.</summary>
    public const string Mcp = "mcp";
    /// <summary>"Integrations" section key.</summary>
    public const string Integrations = "integrations";
    /// <summary>"Secrets" section key.</summary>
    public const string Secrets = "secrets";
    /// <summary>"Reporting" section key.</summary>
    public const string Reporting = "reporting";
    /// <summary>"Caching" section key.</summary>
    public const string Caching = "caching";
    /// <summary>"Dreaming" section key.</summary>
    public const string Dreaming = "dreaming";
    /// <summary>"In-Flight Guidance" section key.</summary>
    public const string InFlight = "inflight";

    /// <summary>
    /// The trailing slash lets Url join a key without a separator, so Url(Mcp) gives "/utils/mcp".
    /// The section string is not checked, so any text becomes a route.
    /// </summary>
    private const string Root = "/utils/";

    /// <summary>The /utils sub-route for a section.</summary>
    public static string Url(string section) => Root + section;

    /// <summary>
    /// The sidebar's two-level model — the hub's whole content at a glance: the tools,
    /// the connections, then the agent-behaviour settings.
    /// </summary>
    /// <param name="dreamingHasAction"><c>true</c> when the saved Dreaming configuration
    /// has a non-empty on-success action — the sidebar's "filled" dot for the
    /// Dreaming section, <c>false</c> for none or unknown.</param>
    public static IReadOnlyList<SectionGroup> Groups(bool dreamingHasAction) =>
    [
        new SectionGroup("Tools",
        [
            new SectionLink("Tool Store", Url(Tools), Icon: "wrench"),
            new SectionLink("Custom Tools", Url(Custom), Icon: "file-code-2"),
            new SectionLink("MCP Servers", Url(Mcp), Icon: "server"),
        ]),
        new SectionGroup("Connections",
        [
            new SectionLink("Integrations", Url(Integrations), Icon: "plug"),
            new SectionLink("Secrets", Url(Secrets), Icon: "key-round"),
        ]),
        new SectionGroup("Agent behaviour",
        [
            new SectionLink("Reporting", Url(Reporting), Icon: "file-text"),
            new SectionLink("Caching", Url(Caching), Icon: "history"),
            new SectionLink("Dreaming", Url(Dreaming), Icon: "sparkles",
                Attention: dreamingHasAction),
            new SectionLink("In-Flight Guidance", Url(InFlight), Icon: "compass"),
        ]),
    ];
}
