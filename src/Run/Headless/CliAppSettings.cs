using System.Text.Json.Nodes;
using BridaVan.Analytics;

namespace BridaVan.Run.Headless;

/// <summary>
/// The endpoints and sign-in settings the CLI runs against, read from
/// <c>bridavan-cli.appsettings.json</c>.
/// </summary>
internal sealed record CliAppSettings
{
    /// <summary>How long a sign-in lasts when the settings name no lifetime.</summary>
    public static readonly TimeSpan DefaultSignInLifetime = TimeSpan.FromDays(90);

    /// <summary>The settings file the CLI is started with. It is next to the executable.</summary>
    public const string FileName = "bridavan-cli.appsettings.json";

    /// <summary>The sign-in section.</summary>
    private const string Auth0 = "Auth0";

    /// <summary>The service endpoints. Analytics keeps its own <c>Analytics</c> section.</summary>
    private const string BridaVan = "BridaVan";

    /// <summary>Where the analytics settings are read from.</summary>
    private const string AnalyticsSection = "Analytics";

    /// <summary>The endpoints and sign-in settings; the remaining values start at their defaults.</summary>
    public CliAppSettings(string Authority, string ClientId, string Audience, Uri RedirectUri,
        string? OnboardingForwardBaseUrl, string WorkspaceEndpoint, string InferenceEndpoint)
    {
        this.Authority = Authority;
        this.ClientId = ClientId;
        this.Audience = Audience;
        this.RedirectUri = RedirectUri;
        this.OnboardingForwardBaseUrl = OnboardingForwardBaseUrl;
        this.WorkspaceEndpoint = WorkspaceEndpoint;
        this.InferenceEndpoint = InferenceEndpoint;
        this.SignInLifetime = DefaultSignInLifetime;
        this.Analytics = new AnalyticsSettings(null, null);
        this.AppSetting = _ => null;
    }

    /// <summary>A settings file next to the binary overrides the built-in values; an environment
    /// variable overrides the file.</summary>
    public static CliAppSettings Find(string baseDirectory, Func<string, string?> variable)
    {
        // DOTNET_ENVIRONMENT wins over ASPNETCORE_ENVIRONMENT; with neither set, the overlay
        // looked for is bridavan-cli.appsettings.Production.json.
        string environment = variable("DOTNET_ENVIRONMENT") ?? variable("ASPNETCORE_ENVIRONMENT")
            ?? "Production";
        // FirstOrDefault yields null when neither candidate holds the file, which Load treats as
        // no file at all.
        return Load(Candidates(baseDirectory).FirstOrDefault(dir =>
            File.Exists(Path.Combine(dir, FileName))), environment, variable);
    }

    /// <summary>Where <c>bridavan-cli.appsettings.json</c> is looked for – the executable's own
    /// directory first.</summary>
    internal static IReadOnlyList<string> Candidates(string baseDirectory)
    {
        string here = Path.TrimEndingDirectorySeparator(baseDirectory);
        // For "/opt/app/bin/" this trims to "/opt/app/bin" and yields the sibling
        // "/opt/app/Resources"; at a filesystem root GetDirectoryName gives null and the directory
        // itself is reused.
        string root = Path.GetDirectoryName(here) ?? here;
        return [here, Path.Combine(root, "Resources")];
    }

    /// <summary>The appsettings layers over the built-in values, and an environment layer over
    /// those.
    /// </summary>
    internal static CliAppSettings Load(string? directory, string environment,
        Func<string, string?>? variable = null)
    {
        // With no directory every value comes from an environment variable or the built-in
        // fallback; an unreadable or non-object base file counts as an empty layer.
        JsonObject settings = directory is null ? new JsonObject() : Read(Path.Combine(directory, FileName)) ?? new JsonObject();
        // The overlay is only looked for beside a found base file, so a directory holding only the
        // environment file is never picked by Find.
        if (directory is not null
            && Read(Path.Combine(directory, $"bridavan-cli.appsettings.{environment}.json")) is { } overlay)
            Merge(settings, overlay);

        // An empty variable, a missing key and a missing section all fall through to the fallback,
        // so an empty string can never override a built-in value.
        string Value(string section, string key, string fallback = "") =>
            Read(settings, variable, section, key) ?? fallback;
        string Analytics(string key) => Value(AnalyticsSection, key);

        string authority = Value(Auth0, "Authority", "https://auth.example");
        string clientId = Value(Auth0, "ClientId");
        string audience = Value(Auth0, "Audience", "https://api.example");
        // Throws UriFormatException at load when the configured or overriding value is not an
        // absolute URI.
        Uri redirectUri = new(Value(Auth0, "RedirectUri", "http://localhost:53430/callback"));
        string forward = Value(Auth0, "OnboardingForwardBaseUrl");
        string workspaceEndpoint = Value("BridaVan", "WorkspaceEndpoint", "https://workspaces.example");
        string inferenceEndpoint = Value("BridaVan", "InferenceEndpoint", "https://inference.example/");
        // An empty forwarding URL becomes null rather than an empty string.
        return new CliAppSettings(authority, clientId, audience, redirectUri,
            forward.Length > 0 ? forward : null, workspaceEndpoint, inferenceEndpoint)
        {
            SignInLifetime = int.TryParse(Value(Auth0, "SignInLifetimeDays"), out int days) && days > 0
                ? TimeSpan.FromDays(days) : DefaultSignInLifetime,
            Analytics = AnalyticsOf(Analytics),
            AnalyticsConsentPromptEnabled =
                Shared.Analytics.AnalyticsConsentStore.IsPromptSwitchOn(
                    Value(AnalyticsSection, "ConsentPromptEnabled")),
            AppSetting = key =>
                key.Split(':') is [{ } section, { } name] ? Read(settings, variable, section, name) : null,
        };
    }

    /// <summary>The analytics project and host. The host is optional and must be https.</summary>
    private static AnalyticsSettings AnalyticsOf(Func<string, string?> value)
    {
        string projectKey = value("ProjectKey");
        // An http host or a relative value is dropped rather than rejected, so analytics falls
        // back to having no host.
        Uri? host = Uri.TryCreate(value("Host"), UriKind.Absolute, out Uri? endpoint)
            && endpoint.Scheme == Uri.UriSchemeHttps ? endpoint : null;
        return new AnalyticsSettings(projectKey.Length > 0 ? projectKey : null, host);
    }

    /// <summary>A non-empty variable named <c>section__key</c> overrides the file's value.</summary>
    private static string? Read(JsonObject settings, Func<string, string?>? variable,
        string section, string key)
    {
        string? fromVariable = variable?.Invoke($"{section}__{key}");
        if (fromVariable is { Length: > 0 })
            return fromVariable;
        // A number or boolean in the file is read as its JSON text, e.g. 90 or true.
        JsonNode? node = settings[section]?[key];
        return node is JsonValue value && value.TryGetValue(out string? text) ? text : node?.ToString();
    }

    /// <summary>A missing layer is absent; a malformed one is treated as absent.
    /// </summary>
    private static JsonObject? Read(string path)
    {
        if (!File.Exists(path))
            return null;
        try
        {
            // Valid JSON whose root is an array or scalar also yields null through the cast.
            return JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or
                                                                               System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>Object values merge, everything else is replaced.</summary>
    private static void Merge(JsonObject target, JsonObject overlay)
    {
        // Only objects present on both sides recurse; an overlay null or array replaces the whole
        // target value, and cloning keeps the overlay's nodes out of the target's tree.
        foreach ((string name, JsonNode? value) in overlay.ToList())
            if (value is JsonObject { } nested && target[name] is JsonObject { } existing)
                Merge(existing, nested);
            else
                target[name] = value?.DeepClone();
    }

    public void Deconstruct(out string Authority, out string ClientId, out string Audience,
        out Uri RedirectUri, out string? OnboardingForwardBaseUrl, out string WorkspaceEndpoint,
        out string InferenceEndpoint)
    {
        Authority = this.Authority;
        ClientId = this.ClientId;
        Audience = this.Audience;
        RedirectUri = this.RedirectUri;
        OnboardingForwardBaseUrl = this.OnboardingForwardBaseUrl;
        WorkspaceEndpoint = this.WorkspaceEndpoint;
        InferenceEndpoint = this.InferenceEndpoint;
    }

    /// <summary>The OIDC issuer.</summary>
    public string Authority { get; init; }

    /// <summary>The public client that signs in; never the API audience.</summary>
    public string ClientId { get; init; }

    /// <summary>The API the Bearer token is for.</summary>
    public string Audience { get; init; }

    /// <summary>Where the sign-in returns to.</summary>
    public Uri RedirectUri { get; init; }

    /// <summary>The Onboarding forwarding service's base URL – <c>null</c> leaves <c>--from-url</c> without it.</summary>
    public string? OnboardingForwardBaseUrl { get; init; }

    /// <summary>The Workspaces API.</summary>
    public string WorkspaceEndpoint { get; init; }

    /// <summary>The Inference API.</summary>
    public string InferenceEndpoint { get; init; }

    /// <summary>How long a silent renewal may keep a sign-in (<c>Auth0:SignInLifetimeDays</c>).</summary>
    public TimeSpan SignInLifetime { get; init; }

    /// <summary>The analytics project and host – from <c>Analytics</c>.</summary>
    public AnalyticsSettings Analytics { get; init; }

    /// <summary>Whether the first-run prompt may ask – <c>Analytics:ConsentPromptEnabled</c>.</summary>
    public bool AnalyticsConsentPromptEnabled { get; init; }

    /// <summary>Any other configured value, by <c>section:key</c>.</summary>
    public Func<string, string?> AppSetting { get; init; }
}
