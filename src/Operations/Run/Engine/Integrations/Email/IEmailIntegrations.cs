namespace BridaVan.Operations.Run.Engine.Integrations.Email;

/// Resolves configured email integrations by id. Mirrors IAuthenticatorCodes:
/// empty Available when nothing is configured; Get returns null for an unknown id.
public interface IEmailIntegrations
{
    IReadOnlyList<IEmailIntegration> Available { get; }
    /// <summary>
    /// The lookup key is IEmailIntegration.Id, the provider id.
    /// </summary>
    IEmailIntegration? Get(string id);
}
