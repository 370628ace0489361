namespace BridaVan.Operations.Run.Engine.Totp;

/// TOTP backend SPI. The CLI injects an IAuthenticatorCodes into tools that consume
/// codes and never names a concrete backend.
public interface IAuthenticatorCodes
{
    /// Bound integration names, for discovery.
    IReadOnlyList<string> Names { get; }

    /// <summary>
    /// A TOTP code is valid only for its time window, so ask for it at each use.
    /// <c>null</c> when no authenticator has that name.
    /// </summary>
    AuthenticatorCode? Current(string name);
}
