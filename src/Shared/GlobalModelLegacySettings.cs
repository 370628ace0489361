using BridaVan.AppData.UserConfiguration;
using BridaVan.Configuration;
using BridaVan.Shared.Storage;

namespace BridaVan.Shared;

/// <summary>
///     The bridge from the flat model keys to the standalone global model.
/// </summary>
public sealed class GlobalModelLegacySettings : ILegacySettings, IConfigMigration<UserKeys>
{
    /// <summary>
    /// The section this bridge fills; its output is always a GlobalModelConfig or null.
    /// </summary>
    public Type Section => typeof(GlobalModelConfig);

    /// <summary>
    /// The hosted model id plus the global prefix's keys.
    /// </summary>
    public IReadOnlyList<string> LocalKeys =>
    [
        "bridavan_model_id",
        .. ModelLegacyKeys.LocalKeysOf(string.Empty)
    ];

    public IReadOnlyList<string> SecureKeys => ModelLegacyKeys.SecureKeysOf(string.Empty);

    public async Task<IBridaVanConfig?> ReadAsync(ILocalStorage local, ISecureStorage secure)
    {
        var id = await local.GetAsync("bridavan_model_id").ConfigureAwait(false);
        // A blank or whitespace id counts as absent, so Current gets null rather than an empty
        // string.
        var hosted = BridaVanModels.Current(Blank(id));

        var model = await ModelLegacyKeys.ReadAsync(local, secure, string.Empty).ConfigureAwait(false);
        // A defined provider wins and names its kind; only without one does the hosted id stand,
        // and with neither the section is skipped.
        return model?.Definition is { } provider
            ? new GlobalModelConfig { Provider = ConfigVariants.NameOf(provider), ModelId = model.Id }
            : hosted is null
                ? null
                : new GlobalModelConfig { ModelId = hosted };
    }

    /// <summary>
    /// Trims as well, so " x " and "x" read alike.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
