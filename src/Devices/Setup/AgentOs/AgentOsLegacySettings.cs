using System.Collections.Generic;
using System.Threading.Tasks;
using BridaVan.AppData.UserConfiguration;
using BridaVan.Configuration;
using BridaVan.Shared.Storage;

namespace BridaVan.Devices.Setup.AgentOs;

/// <summary>
/// Migrates the AgentOS controller path from the old local store into the scoped
/// <see cref="AgentOsConfig"/> section.
/// </summary>
public sealed class AgentOsLegacySettings : ILegacySettings, IConfigMigration<UserKeys>
{
    /// <summary>The section the migrated value lands in.</summary>
    public System.Type Section => typeof(AgentOsConfig);

    /// <inheritdoc />
    public IReadOnlyList<string> LocalKeys => ["agentos.controller_path"];
    #pragma warning disable MA0015

    /// <summary>
    /// Reads the old local store's controller path. Returns null when none is stored,
    /// so there is nothing to migrate.
    /// </summary>
    public async Task<IBridaVanConfig?> ReadAsync(ILocalStorage local, ISecureStorage secure)
    {
        // The key is the same string as AgentOsSettingsKeys.ControllerPath, and LocalKeys above
        // names it too; all three must change together or the migration reads nothing.
        var controllerPath = await local.GetAsync("agentos.controller_path").ConfigureAwait(false);
        // An empty stored string counts as absent, matching the config's own rule that a set path
        // is never empty, so a blank old value is not carried over as a row.
        return controllerPath is not { Length: > 0 }
            ? null
            : new AgentOsConfig { ControllerPath = controllerPath };
    }

    #pragma warning restore MA0015
}
