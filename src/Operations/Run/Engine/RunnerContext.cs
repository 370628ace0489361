using System.Text;
using System.Text.Json;
using BridaVan.Persistence;
using BridaVan.Operations.Run.Engine.Configuration;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// Everything a run reads that is not ambient process state. One pair of roots names the project: <see cref="ProjectRoot"/>, an
/// explicit workspace for artifacts and config, and <see cref="AgentWorkspace"/>, the same run's agent anchor for ad-hoc downloads,
/// temp text, and other incidental scratch.
/// </summary>
public sealed record RunnerContext
{
    /// <summary>The workspace all artifacts resolve under — <c>tests/</c>, <c>procedures/</c>, <c>plans/</c>, <c>utils/</c>, and <c>bridavan.json</c>.</summary>
    public required String ProjectRoot { get; init; }

    /// <summary>
    /// The workspace for the agent's <i>incidental</i> scratch — ad-hoc downloads, temp text, temporary
    /// <see cref="CommandClient"/> scripts. The agent keeps its anchor here (its environment and <c>WorkingDirectory</c>) for the whole
    /// run. Must be distinct from <see cref="ProjectRoot"/>, so project artifacts apply through the dedicated <c>WriteTestFile</c>
    /// and <c>WriteProcedureFile</c> operations rather than implicit agent writes landing in the same tree.
    /// </summary>
    public required String AgentWorkspace { get; init; }

    /// <summary>
    /// The custom tools declared in <c>bridavan.json</c>'s <c>customTools</c> block. Empty — and with nothing to seed —
    /// when the block is absent.
    /// </summary>
    public CustomToolsConfig CustomTools { get; init; } = new CustomToolsConfig();

    /// <summary>
    /// The workspace's committed <c>variables</c> block: plain values, never secrets. Empty when there is none. The runner merges
    /// them with environment overrides read at run time.
    /// </summary>
    public IReadOnlyDictionary<String, String> Secrets { get; init; } = new Dictionary<String, String>();

    /// <summary>
    /// The per-run authenticators from the committed <c>authenticators</c> block (<c>{{$authenticator.&lt;name&gt;.otp}}</c>).
    /// The engine reads this, merged with environment overrides read at run time, to build the generator the tests resolve
    /// authenticator usages against. Empty when there are none.
    /// </summary>
    public IReadOnlyDictionary<String, String> Authenticators { get; init; } = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Whether the configured cloud routes are served by ticket-gated direct access, resolved once by
    /// <c>ModelAccessResolver</c> and never re-checked mid-run. The hosts stamp the resolved value; the default is
    /// <see cref="Engine.ModelAccess.Unknown"/>, which advertises nothing.
    /// </summary>
    public ModelAccess ModelAccess { get; init; } = Engine.ModelAccess.Unknown;

    /// <summary>
    /// What the device <i>is</i> — OS family, version, architecture, and display resolution — detected once at the session boundary
    /// and threaded as strings, never as a platform type. Folded into the run cache key and surfaced in the run-visible context, so a
    /// result is tied to the environment it ran on. Empty when not detected.
    /// </summary>
    public String DeviceInformation { get; init; } = "";

    /// <summary>The test suites — the configured tests directory under <see cref="ProjectRoot"/>, where <c>ls</c>/<c>view</c> are rooted. Resolved once and kept.</summary>
    public String TestsDir
    {
        // Resolved lazily and cached, so bridavan.json is read at most once per context. A
        // testsPath of "suites/ui" gives ProjectRoot/suites/ui; an absolute testsPath replaces the
        // root, as Path.Combine does.
        get => _testsDir ??= Path.Combine(ProjectRoot, ReadConfiguredTestsPath(ProjectRoot));
        // An explicit value is stored as is, and the config file is then never read for this
        // context.
        init => _testsDir = value;
    }
    /// <summary>
    /// Null until the first read of TestsDir or an explicit init.
    /// </summary>
    private String? _testsDir;

    /// <summary>Resolves the test suites of a project the same way the run context does — the configured <c>testsPath</c> under <paramref name="projectRoot"/> — for surfaces that must agree without a context in hand.</summary>
    public static String TestsDirOf(String projectRoot) => Path.Combine(projectRoot, ReadConfiguredTestsPath(projectRoot));

    /// <summary>The configured test suites (<c>bridavan.json</c>'s <c>testsPath</c>), read without parsing the whole file so the tests directory resolves before the config itself loads. Falls back to <c>tests</c>.</summary>
    private static String ReadConfiguredTestsPath(String projectRoot)
    {
        String configFile = Path.Combine(projectRoot, "bridavan.json");
        try
        {
            // A missing config falls back to the default without raising.
            if (!File.Exists(configFile))
            {
                return "tests";
            }

            using JsonDocument document = JsonDocument.Parse(SharedFile.ReadAllText(configFile));
            // Any other shape falls back to "tests": a non-object root, a missing key, a
            // non-string value, or an empty string. So {"testsPath": 5} and {"testsPath": ""} both
            // resolve to "tests".
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                   document.RootElement.TryGetProperty("testsPath", out JsonElement element) &&
                   element.ValueKind == JsonValueKind.String &&
                   element.GetString() is { Length: > 0 } path
                ? path
                : "tests";
        }
        catch (Exception exception) when (exception is JsonException or IOException)
        {
            // Only JSON and I/O errors map to the default. Any other exception type propagates to
            // the caller.
            return "tests";
        }
    }

    /// <summary>The reusable-procedure library — a <c>procedures/</c> sibling of <c>tests/</c> under <see cref="ProjectRoot"/>, where <c>ls</c>/<c>view</c> are rooted.</summary>
    public String ProceduresDir => Path.Combine(ProjectRoot, "procedures");

    /// <summary>The plans — a <c>plans/</c> sibling of <c>tests/</c> and <c>procedures/</c> under <see cref="ProjectRoot"/>, where <c>ls</c>/<c>view</c> are rooted.</summary>
    public String PlansDir => Path.Combine(ProjectRoot, "plans");

    /// <summary>The shared workspace custom-tool sources — <c>utils/custom_tools/</c> under <see cref="ProjectRoot"/> — seeded into every run as read-only files under the agent workspace.</summary>
    public String CustomToolsDir => Path.Combine(ProjectRoot, "utils", "custom_tools");
}
