using BridaVan.AppData.UserConfiguration;
using BridaVan.Configuration;
using BridaVan.DeviceManagement.Provisioning.Idp;
using Microsoft.Extensions.Configuration;

namespace BridaVan.Devices.Materialization.Idp;

/// <summary>
///     The app's IDP credentials: the API key, the endpoint and the console address. Each prefers
///     the value saved in settings, then the environment variable, then <c>appsettings.json</c>.
/// </summary>
public sealed class SecureIdpCredentials : IIdpCredentials
{
    /// <summary>
    /// The settings path of the saved key; GetApiKeyAsync looks for it in the unread list to tell a
    /// locked store from a key never saved.
    /// </summary>
    private const string ApiKeyPath = "idp.apiKey";

    /// <summary>The message when the saved key cannot be read and no other source provides one.</summary>
    internal const string StoreFailedMessage =
        "The IDP API key could not be read from the app's secure storage, which is locked or unavailable. Unlock it, or enter the key again in Settings → IDP, then try again.";

    /// <summary>
    /// Null when no config store is given; then only the environment and appsettings.json sources
    /// count, and changes are silently dropped.
    /// </summary>
    private readonly IConfigService? _config;
    private readonly UserConfigSection<IdpConfig>? _section;
    private readonly string? _envEndpoint;
    private readonly string? _envKey;
    private readonly string? _configKey;
    private readonly string? _hostConsoleUrl;
    /// <summary>
    /// Caches the first endpoint lookup, so a later SetEndpointAsync does not change what
    /// GetEndpointAsync returns on this instance.
    /// </summary>
    private readonly Lazy<Task<string?>> _endpoint;

    /// <param name="config">The config store.</param>
    /// <param name="configuration">
    ///     The applied configuration (as the app consumes it): <c>Idp:BaseUrl</c>, <c>Idp:ConsoleUrl</c>
    ///     and <c>Idp:ApiKey</c>.
    /// </param>
    public SecureIdpCredentials(IConfigService? config, IConfiguration? configuration)
        : this(config, configuration, Environment.GetEnvironmentVariable)
    {
    }

    /// <summary>
    /// Takes the environment as a function so the variable lookups can be replaced; the public
    /// constructor passes Environment.GetEnvironmentVariable.
    /// </summary>
    internal SecureIdpCredentials(
        IConfigService? config,
        IConfiguration? configuration,
        Func<string, string?> environment)
    {
        _config = config;
        if (config is not null) _section = new UserConfigSection<IdpConfig>(config);
        _envEndpoint = Normalize(environment("BRIDAVAN_IDP_BASE_URL"));
        DefaultEndpoint = Normalize(configuration?["Idp:BaseUrl"]);
        // For the console address the environment variable wins over appsettings.json; the saved
        // value is checked later, in ConsoleUrl.
        _hostConsoleUrl = Normalize(environment("BRIDAVAN_IDP_CONSOLE_URL"))
            ?? Normalize(configuration?["Idp:ConsoleUrl"]);
        _envKey = Normalize(environment("BRIDAVAN_IDP_API_KEY"));
        _configKey = Normalize(configuration?["Idp:ApiKey"]);
        _endpoint = new Lazy<Task<string?>>(ReadEndpointAsync);

        // Blank or whitespace-only values count as unset, so an empty variable never hides the
        // next source.
        static string? Normalize(string? value) =>
            string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>The <c>Idp:BaseUrl</c> setting in <c>appsettings.json</c>.</summary>
    public string? DefaultEndpoint { get; }

    /// <summary>
    ///     The console address from settings, or from the environment variable, or from
    ///     <c>appsettings.json</c>.
    /// </summary>
    public string? ConsoleUrl => _config?.Get<IdpConfig>().ConsoleUrl ?? _hostConsoleUrl;

    /// <summary>
    ///     The endpoint an operation uses: the saved value first, then the environment variable,
    ///     then <c>appsettings.json</c>. Resolved on first use and remembered.
    /// </summary>
    public Task<string?> GetEndpointAsync(CancellationToken cancellationToken = default) =>
        _endpoint.Value;

    /// <summary>
    ///     The endpoint saved in settings alone, ignoring the environment variable and
    ///     <c>appsettings.json</c>.
    /// </summary>
    public async Task<string?> GetConfiguredEndpointAsync(CancellationToken cancellationToken = default) =>
        _section is null ? null : (await _section.ReadAsync().ConfigureAwait(false)).Endpoint;

    /// <summary>
    /// The cancellation token is not passed here, because one cached task serves every caller.
    /// </summary>
    private async Task<string?> ReadEndpointAsync() =>
        await GetConfiguredEndpointAsync().ConfigureAwait(false) ?? _envEndpoint ?? DefaultEndpoint;

    /// <summary>
    ///     The saved key, or the environment variable's, or <c>appsettings.json</c>'s. Throws
    ///     <see cref="IdpApiException" /> when the config store cannot be read and no fallback
    ///     source provides a key.
    /// </summary>
    public async Task<string?> GetApiKeyAsync(CancellationToken cancellationToken = default)
    {
        // The environment variable wins over appsettings.json, but both lose to a saved key.
        var fallback = _envKey ?? _configKey;
        if (_config is null) return fallback;
        ResolvedConfig resolved;
        try
        {
            // Loads the whole config so the unread entries can be seen, not just the resolved
            // values.
            resolved = await _config.LoadAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (ConfigException ex) when (fallback is null)
        {
            // Only a store failure with no fallback is an error; with a fallback the failure is
            // swallowed and the fallback is returned.
            throw new IdpApiException(ex.Message, ex);
        }
        catch (ConfigException)
        {
            return fallback;
        }

        // An empty saved key counts as absent, like null.
        var saved = resolved.Value.Get<IdpConfig>().ApiKey;
        if (!string.IsNullOrEmpty(saved)) return saved;
        // A key that exists but could not be read, with no fallback, throws rather than returning
        // null, so callers can tell a locked store from a missing key.
        return fallback is null && resolved.Unread.Contains(ApiKeyPath, StringComparer.Ordinal) ? throw new IdpApiException(StoreFailedMessage, null) : fallback;
    }

    /// Saves the key; an empty value clears it.
    public Task SetApiKeyAsync(string? apiKey, CancellationToken cancellationToken = default) =>
        ChangeAsync(c => c with { ApiKey = string.IsNullOrWhiteSpace(apiKey) ? null : apiKey.Trim() });

    /// Clears the saved key; the environment variable or <c>appsettings.json</c> key applies again.
    public Task ClearApiKeyAsync(CancellationToken cancellationToken = default) =>
        ChangeAsync(c => c with { ApiKey = null });

    /// Saves the endpoint override.
    public Task SetEndpointAsync(string? endpoint, CancellationToken cancellationToken = default) =>
        ChangeAsync(c => c with { Endpoint = endpoint });

    /// <summary>
    /// Without a config store every change completes at once and nothing is saved.
    /// </summary>
    private Task ChangeAsync(Func<IdpConfig, IdpConfig> change) =>
        _section is null ? Task.CompletedTask : _section.ChangeAsync(change);
}
