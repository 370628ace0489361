namespace BridaVan.Operations.Run.Services.Dreaming;

using System.ComponentModel;
using BridaVan.Configuration;
using BridaVan.Persistence;

/// <summary>The per-project Dreaming settings — the on/off switch and the model a session reasons with.</summary>
[ConfigKey("dreaming")]
[Scopes(PersistenceScope.Project, Default = PersistenceScope.Project)]
public sealed record DreamingConfig : IConfigPart<BridaVanConfig>, IBridaVanConfig
{
    /// <summary>
    /// Whether a Dreaming session may run on this project at all.
    /// </summary>
    [Description("Dreaming analyzes this project's runs and proposes edits.")]
    public bool Enabled { get; init; }

    /// <summary>
    /// The model a session reasons with.
    /// </summary>
    public ModelSelection Model { get; init; } = new();
}
