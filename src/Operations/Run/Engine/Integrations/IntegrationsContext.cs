using BridaVan.Operations.Run.Engine.Configuration;
namespace BridaVan.Operations.Run.Engine.Integrations;

public sealed record IntegrationsContext(IReadOnlyList<Integration> Integrations)
{
    /// <summary>
    /// Shared instance with no integrations; ForRun falls back to it when the run has none.
    /// </summary>
    public static IntegrationsContext Empty { get; } = new([]);

    /// Finds the enabled integration with the given id and type, or <c>null</c> when there is none.
    public Integration? Get(string id, IntegrationType type) =>

        this.Integrations.FirstOrDefault(i => i.Enabled && i.Type == type && string.Equals(i.Id, id, StringComparison.Ordinal));
}
