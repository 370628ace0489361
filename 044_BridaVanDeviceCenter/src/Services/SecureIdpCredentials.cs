using BridaVan.DeviceManagement.Provisioning.Idp;
using BridaVan.Shared.Storage;
using Microsoft.Extensions.Configuration;

namespace BridaVan.DeviceCenter.Services;

/// <summary>
/// IDP credentials for the Device Center UI: base URL from env (BRIDAVAN_IDP_BASE_URL) / config (Idp:BaseUrl);
/// the API key read from the encrypted secure store (set via the UI) with an
/// env var / config value as a fallback. The key is never stored in plaintext.
/// </summary>
public sealed class SecureIdpCredentials : IIdpCredentials
{
    private const string StorageKey = "idp_api_key";
    private readonly ISecureStorage? _secure;
    private readonly string? _envKey, _configKey;

    public SecureIdpCredentials(ISecureStorage secure, IConfiguration config)
    {
        _secure = secure;
        // Blank or whitespace-only values count as unset, so an empty env var still lets the
        // config value apply.
        static string? Ne(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;
        // Env wins over config for each URL independently.
        BaseUrl = Ne(Environment.GetEnvironmentVariable("BRIDAVAN_IDP_BASE_URL")) ?? Ne(config?["Idp:BaseUrl"]);
        ConsoleUrl = Ne(Environment.GetEnvironmentVariable("BRIDAVAN_IDP_CONSOLE_URL")) ?? Ne(config?["Idp:ConsoleUrl"]);
        _envKey = Ne(Environment.GetEnvironmentVariable("BRIDAVAN_IDP_API_KEY"));
        _configKey = Ne(config?["Idp:ApiKey"]);
    }

    public string? BaseUrl { get; }
    public string? ConsoleUrl { get; }

    /// <summary>
    /// The stored key takes precedence over env and config, so a key saved through the UI overrides
    /// deployment settings. A read failure or blank stored value falls back to env, then config.
    /// </summary>
    public async Task<string?> GetApiKeyAsync(CancellationToken ct = default)
    {
        if (_secure is not null)
        {
            try
            {
                var stored = await _secure.GetAsync(StorageKey);
                if (!string.IsNullOrWhiteSpace(stored)) return stored;
            }
            catch { /* fall through to env/config */ }
        }
        return _envKey ?? _configKey;
    }

    /// <summary>
    /// With no secure store, saving and clearing do nothing and only the env/config key remains
    /// readable.
    /// </summary>
    public Task SetApiKeyAsync(string apiKey, CancellationToken ct = default)
        => _secure is null ? Task.CompletedTask : _secure.SetAsync(StorageKey, apiKey);

    public Task ClearApiKeyAsync(CancellationToken ct = default)
        => _secure is null ? Task.CompletedTask : _secure.RemoveAsync(StorageKey);
}
