using BridaVan.AppData.UserConfiguration;
using BridaVan.Configuration;
using BridaVan.Shared.Storage;

namespace BridaVan.Shared.Analytics;

/// <inheritdoc />
/// <remarks>
/// Lives in local storage, not secure. A grant given to an older consent text migrates as no decision, so consent
/// gets asked again.
/// </remarks>
public sealed partial class AnalyticsLegacySettings : ILegacySettings
{
    /// <inheritdoc />
    public Type Section => typeof(AnalyticsConfig);

    /// <inheritdoc />
    public IReadOnlyList<string> LocalKeys => [DocumentKey];

    /// <inheritdoc />
    public async Task<IBridaVanConfig?> ReadAsync(ILocalStorage local, ISecureStorage secure)
    {
        // Consent lives in local storage, and only a version 1 document is read; any other version
        // loads as null.
        var consent = await new VersionedStore<AnalyticsConsent>(
                local,
                DocumentKey,
                1,
                static c => System.Text.Json.JsonSerializer.Serialize(c),
                static (json, version) => version == 1
                    ? System.Text.Json.JsonSerializer.Deserialize<AnalyticsConsent>(json)
                    : null)
            .LoadAsync().ConfigureAwait(false);

        // A grant answered to any consent text other than version 2 returns null, so the consent
        // prompt appears again; a denial migrates whatever its text version.
        if (consent is null || consent.Granted && consent.ConsentTextVersion != 2)
        {
            return null;
        }

        // Both branches keep the original answer time and text version, so migrating does not
        // count as answering again.
        return consent.Granted
            ? new AnalyticsConfig
            {
                Consent = ConsentDecision.Granted,
                AnsweredAt = consent.AnsweredAt,
                ConsentTextVersion = consent.ConsentTextVersion,
            }
            : new AnalyticsConfig
            {
                Consent = ConsentDecision.Denied,
                AnsweredAt = consent.AnsweredAt,
                ConsentTextVersion = consent.ConsentTextVersion,
            };
    }
}
