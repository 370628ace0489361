namespace BridaVan.Operations.Run.Engine.Tools;

/// A tool whose settings decide HOW it works at invocation, not just that it exists.
/// Implement when the tool has something to configure; configuration-free tools need not.
public interface IConfigurableTool
{
    /// <summary>
    /// Values may still hold secret references. A tool that also implements ISecretsConsumer
    /// resolves them itself.
    /// </summary>
    void Configure(IReadOnlyDictionary<string, string> config);
}
