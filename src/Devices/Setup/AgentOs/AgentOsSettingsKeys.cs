using System;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.AppData.UserConfiguration;
using BridaVan.Configuration;

namespace BridaVan.Devices.Setup.AgentOs;

/// <summary>
/// The AgentOS controller-path setting's section handle, and a late-bound read of it,
/// so a controller started before the setting was written still sees it.
/// </summary>
public static class AgentOsSettingsKeys
{
    /// <summary>The old local store's key for the controller path.</summary>
    public const string ControllerPath = "agentos.controller_path";

    /// <summary>
    /// A provider that reads the stored controller path afresh on each call, or null
    /// without a configuration service.
    /// </summary>
    public static Func<CancellationToken, Task<string>>? ControllerPathProvider(
        IConfigService? config)
    {
        // Without a configuration service there is nothing to read late, so callers get no
        // provider rather than one that always yields null.
        if (config == null)
            return null;

        // The section handle is built once, but ReadAsync runs on every call, so a path written
        // after the controller started is still returned; the token is not used.
        var section = ControllerSection(config);
        // The result may be null when no path is stored, even though the delegate's type says
        // string.
        return async _ => (await section.ReadAsync().ConfigureAwait(false)).ControllerPath;
    }

    /// <summary>The scoped read/write handle of the AgentOS section — the
    /// installer's and the desktop pane's own.</summary>
    public static UserConfigSection<AgentOsConfig> ControllerSection(IConfigService config)
        => new(config);
}
