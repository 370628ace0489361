using BridaVan.Operations.Run.Engine.Configuration;

namespace BridaVan.Operations.Run.Engine.Integrations;

/// <summary>
/// The project's named third-party service connections as resolved for one run.
/// </summary>
public sealed record IntegrationsContext(IReadOnlyList<Integration> Integrations)
{
    /// <summary> No integrations configured. </summary>
    public static IntegrationsContext Empty { get; } = new([]);

    /// <summary> Resolve a reference by id AND type — enabled entries only. </summary>
    public Integration? Get(string id, IntegrationType type)
        => Integrations.FirstOrDefault(i => i.Enabled && i.Type == type
            && string.Equals(i.Id, id, StringComparison.Ordinal));
}
