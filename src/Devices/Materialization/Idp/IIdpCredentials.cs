namespace BridaVan.Devices.Materialization.Idp;

/// <summary>
/// Where the IDP API is and the key that opens it: the saved settings (idp.endpoint,
/// idp.apiKey) over the environment and the host's defaults.
/// </summary>
public interface IIdpCredentials
{
    /// <summary>The endpoint the host ships with (Idp:BaseUrl), if any.</summary>
    string? DefaultEndpoint { get; }

    /// <summary>The IDP web console, where API keys are made.</summary>
    string? ConsoleUrl { get; }

    /// <summary>The endpoint in use: the saved one, else the environment's, else the default.</summary>
    Task<string?> GetEndpointAsync(CancellationToken cancellationToken = default);

    /// <summary>The endpoint saved in the settings only.</summary>
    Task<string?> GetConfiguredEndpointAsync(CancellationToken cancellationToken = default);

    /// <summary>The API key in use, if any.</summary>
    Task<string?> GetApiKeyAsync(CancellationToken cancellationToken = default);

    Task SetApiKeyAsync(string? apiKey, CancellationToken cancellationToken = default);

    Task ClearApiKeyAsync(CancellationToken cancellationToken = default);

    Task SetEndpointAsync(string? endpoint, CancellationToken cancellationToken = default);
}
