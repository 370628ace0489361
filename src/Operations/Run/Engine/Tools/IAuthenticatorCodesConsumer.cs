using BridaVan.Operations.Run.Engine.Totp;

namespace BridaVan.Operations.Run.Engine.Tools;

/// Implemented by tools that compute TOTP codes at invocation time
/// instead of templating them once at tool construction, so the tool holds no
/// secret and codes are generated on the fly within the process that runs it.
public interface IAuthenticatorCodesConsumer
{
    /// <summary>
    /// Keep this provider and ask it for a code on every invocation. A cached code goes stale.
    /// </summary>
    void UseAuthenticatorCodes(IAuthenticatorCodes codes);
}
