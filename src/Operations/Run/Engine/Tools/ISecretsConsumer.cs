namespace BridaVan.Operations.Run.Engine.Tools;

/// Implemented by tools whose own configuration fields accept reference strings (secret://… or the
/// explicit {"type":"secret","path":"…"} form). The resolved secrets are injected so the tool
/// substitutes references in its configuration before the configuration is consumed.
public interface ISecretsConsumer
{
    /// <summary>
    /// Keys are secret names. Substitute references when the configuration is consumed, not before
    /// the secrets arrive.
    /// </summary>
    void UseSecrets(IReadOnlyDictionary<string, string> secrets);
}
