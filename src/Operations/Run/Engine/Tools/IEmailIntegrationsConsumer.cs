using BridaVan.Operations.Run.Engine.Integrations.Email;

namespace BridaVan.Operations.Run.Engine.Tools;

/// Implemented by tools that send or read email — the email sibling of
/// IAuthenticatorCodesConsumer.
public interface IEmailIntegrationsConsumer
{
    /// <summary>
    /// This is the resolver, not a single backend. Choose an integration by id through Get.
    /// </summary>
    void UseEmailIntegrations(IEmailIntegrations integrations);
}
