using System.Text.Json;
using BridaVan.AppData.Storage;
using BridaVan.AppData.UserConfiguration;
using BridaVan.Configuration;
using BridaVan.Desktop.Core.Updates;
using BridaVan.Shared.Analytics;
using BridaVan.Shared.Entitlements;
using BridaVan.Shared.Storage;
using Xunit;

namespace BridaVan.Tests.Settings;

public sealed class LegacySettingsTests
{
    /// <summary>
    /// Built once from the sections in the assembly of UserConfigs, and shared by every store and
    /// migration below.
    /// </summary>
    private static readonly ConfigSchema Catalog = UserConfigs.CatalogOf(typeof(UserConfigs).Assembly);

    [Fact]
    public async Task An_earlier_versions_settings_are_carried_into_the_document_once()
    {
        using var temp = new TempFolder();
        var local = new FileLocalStorage(temp.Sub("data", "local"));
        var secure = new MemoryStorage();
        var answered = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);
        // The old consent document, at version 1 of its store, holds a grant to wording version 2.
        await new VersionedStore<AnalyticsConsent>(local, AnalyticsLegacySettings.DocumentKey, 1,
                c => JsonSerializer.Serialize(c), (json, _) => JsonSerializer.Deserialize<AnalyticsConsent>(json))
            .SaveAsync(new AnalyticsConsent(true, answered, 2));
        // The old updates flag was stored as the text "False".
        await local.SetAsync(UpdatesLegacySettings.AutomaticKey, "False");
        // The spaces around the old key are trimmed on the way in, giving "LIC-1234".
        await secure.SetAsync(LicenseLegacySettings.Key, " LIC-1234 ");

        var lines = await UserConfigs.MigrateAsync(Catalog, local, secure);

        Assert.Empty(lines);
        var config = await UserConfigs.StoreOver(Catalog, local, secure).LoadAsync();
        Assert.Equal(ConsentDecision.Granted, config.Get<AnalyticsConfig>().Consent);
        Assert.Equal(answered, config.Get<AnalyticsConfig>().AnsweredAt);
        Assert.False(config.Get<UpdatesConfig>().Automatic);
        Assert.Equal("LIC-1234", config.Get<LicenseConfig>().Key);

        // Once carried over, the old keys (still there) are not read again: updates turned back on stay on.
        await UserConfigs.StoreOver(Catalog, local, secure).UpdateAsync(c => c.With(new UpdatesConfig { Automatic = true }));
        // A second migration, through a store built directly, must leave the stored true alone.
        await new UserConfigStore(Catalog, local, secure, secretsAreStorable: true).MigrateAsync();
        Assert.True((await UserConfigs.StoreOver(Catalog, local, secure).LoadAsync()).Get<UpdatesConfig>().Automatic);
    }

    [Fact]
    public async Task A_grant_to_an_older_consent_wording_is_not_carried_over()
    {
        using var temp = new TempFolder();
        var local = new FileLocalStorage(temp.Sub("data", "local"));
        await new VersionedStore<AnalyticsConsent>(local, AnalyticsLegacySettings.DocumentKey, 1,
                c => JsonSerializer.Serialize(c), (json, _) => JsonSerializer.Deserialize<AnalyticsConsent>(json))
            .SaveAsync(new AnalyticsConsent(true, DateTimeOffset.UtcNow, 1));

        // A grant to wording 1 is dropped, while the first test's grant to wording 2 is carried.
        // So the consent starts Undecided.
        await UserConfigs.MigrateAsync(Catalog, local, new MemoryStorage());

        var config = await UserConfigs.StoreOver(Catalog, local, null).LoadAsync();
        Assert.Equal(ConsentDecision.Undecided, config.Get<AnalyticsConfig>().Consent);
    }
}
