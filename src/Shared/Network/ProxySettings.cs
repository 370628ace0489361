namespace BridaVan.Shared.Network;

public sealed record ProxySettings
{
    public ProxyMode Mode { get; init; }

    public string? Address { get; init; }

    public string? BypassList { get; init; }

    /// <summary>
    /// Defaults to Auto, so settings that never chose an auth mode use the default credentials.
    /// </summary>
    public ProxyAuthMode AuthMode { get; init; } = ProxyAuthMode.Auto;

    public string? Username { get; init; }

    public string? Password { get; init; }
}
