using System.Collections.Generic;
using System.Threading.Tasks;
using BridaVan.AppData.UserConfiguration;
using BridaVan.Configuration;
using BridaVan.Persistence;
using BridaVan.Shared.Storage;

namespace BridaVan.Desktop.Core.Updates;

/// <summary>Update preferences, global.</summary>
[ConfigKey("updates")]
[Scopes(PersistenceScope.User, PersistenceScope.Local, Default = PersistenceScope.Local)]
public sealed record UpdatesConfig :
    IConfigPart<BridaVanConfig>
{
    /// <summary>Whether BridaVan Desktop updates itself.</summary>
    [System.ComponentModel.Description("Whether BridaVan Desktop updates itself.")]
    [AppliesAfterRestart]
    public bool Automatic { get; init; } = true;
}

/// <summary>
/// The legacy reader for the section (0012-configuration-hierarchy.md): the updates
/// check on and off key, whose value is the text "false" when it is off.
/// </summary>
public sealed class UpdatesLegacySettings :
    ILegacySettings
{
    /// <summary>The local storage key (<see cref="ISettingsStore"/>).</summary>
    public const string AutomaticKey = "updates_auto_update_enabled";

    /// <inheritdoc />
    public Type Section => typeof(UpdatesConfig);

    /// <inheritdoc />
    public IReadOnlyList<string> LocalKeys =>
        [
            AutomaticKey,
        ];

    /// <inheritdoc />
    public async Task<IBridaVanConfig?> ReadAsync(
        ILocalStorage local,
        ISecureStorage secure)
    {
        // A missing key gives null, which is not "false", so automatic updates keep the default.
        var automatic = await local.GetAsync(AutomaticKey)
            .ConfigureAwait(false);
        // Only the text "false", in any case, turns updates off; any other value leaves the
        // section unset.
        if (!string.Equals(
                automatic,
                bool.FalseString,
                StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return new UpdatesConfig
        {
            Automatic = false,
        };
    }
}
