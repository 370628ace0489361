using System.Linq;
using BridaVan.Devices.Declarations;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Analytics;
using BridaVan.Operations.Run.Engine.Runs;
namespace BridaVan.Run.Headless;

internal sealed class RunArgs
{
    public bool TargetGiven { get; set; }

    public const string DefaultTarget = "tests";

    public const string HtmlReporter = "html";
    public const string MarkdownReporter = "md";
    public const string JUnitReporter = "junit";
    public const string AgentOsSurface = "agent-os";
    public const string WebSurface = "web";
    public const string AndroidSurface = "android";
    public const string IosSurface = "ios";
    public const string BridaVanProvider = "bridavan";
    public const string AirGapProvider = "airgap";

    /// <summary>
    /// The target is "tests" unless one is given; TargetGiven records whether it was.
    /// </summary>
    public string Target { get; set; } = DefaultTarget;
    public RunSource Source { get; set; } = RunSource.Cli;
    public string? Plan { get; set; }
    public TriggerArgs? Trigger { get; set; }
    public string? SourceDetail { get; set; }
    public string? Label { get; set; }
    public IReadOnlyList<string>? TestFiles { get; set; }

    /// <summary>
    /// The copy is shallow, so lists, sets, profiles and the configuration are shared with the
    /// original; replace them rather than change them in place.
    /// </summary>
    public RunArgs Copy()
    {
        return (RunArgs)MemberwiseClone();
    }
    public string? Output { get; set; }
    public string ProjectRoot { get; set; } = Directory.GetCurrentDirectory();
    /// <summary>
    /// Html and markdown reports are on unless the set is replaced; names are matched by exact,
    /// case-sensitive text.
    /// </summary>
    public IReadOnlySet<string> Reporters { get; set; } = new HashSet<string>(StringComparer.Ordinal) { HtmlReporter, MarkdownReporter };
    public string? Device { get; set; }
    public string? Surface { get; set; }
    public Profile? SelectedDevice { get; set; }
    public bool IgnoreAppSettings { get; set; }
    public string? ConfigFile { get; set; }
    public IReadOnlyList<Profile> DeviceProfiles { get; set; } = [];
    public bool StopOnInputEnd { get; set; }
    public bool StreamConversation { get; set; }
    public string? AgentWorkspace { get; set; }
    public bool? CacheEnabled { get; set; }
    public string? CacheDir { get; set; }
    public IReadOnlyList<KeyValuePair<string, string>> CacheSettings { get; set; } = [];
    /// <summary>
    /// The air-gap provider is placed second: the factory's first provider stays first and the rest
    /// follow it in their own order.
    /// </summary>
    public static IReadOnlyList<string> ModelProviders { get; } =
        [.. VlmProviderFactory.ProviderIds.Take(1), AirGapProvider, .. VlmProviderFactory.ProviderIds.Skip(1)];

    public CliConfiguration Configuration { get; set; } = CliConfiguration.None;

    public IDesktopAnalytics Analytics { get; set; } = NoAnalytics.Instance;

    public string ModelProvider { get; set; } = BridaVanProvider;
    public bool ModelProviderChosen { get; set; }
    public string? ModelId { get; set; }
    public string? ModelEndpoint { get; set; }
    public string? ModelApiKey { get; set; }
    public string? ModelToken { get; set; }
    public IReadOnlyDictionary<string, string>? ModelHeaders { get; set; }
    public string? VertexProject { get; set; }
    public string? VertexLocation { get; set; }
    public string? VertexCredentials { get; set; }
    /// <summary>
    /// A new credentials value is built on each read from the current key, token and headers.
    /// </summary>
    public global::BridaVan.Operations.Run.Engine.VlmProviderFactory.ModelCredentials ModelCredentials
        => new(ModelApiKey, ModelToken, ModelHeaders);
    public GlobalArgs Global { get; set; } = new();
}
