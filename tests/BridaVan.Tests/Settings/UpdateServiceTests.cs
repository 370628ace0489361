using BridaVan.Desktop.Core.Updates;
using BridaVan.Shared.Updates;
using Microsoft.Extensions.Configuration;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Xunit;

namespace BridaVan.Tests.Settings;

public sealed class UpdateServiceTests
{
    private static IConfiguration Settings(params (string Key, string Value)[] values) =>
        new ConfigurationBuilder().AddInMemoryCollection(values.Select(v => KeyValuePair.Create(v.Key, (string?)v.Value))).Build();

    [Fact]
    public async Task Without_a_feed_and_a_key_the_service_is_disabled()
    {
        // A feed is set but Updates:EdPublicKey is not, so the check must leave the service
        // Disabled.
        using var service = new UpdateService(Settings(("Updates:AppcastUrl", "https://updates.example/appcast.xml")), () => { });

        await service.CheckForUpdatesAsync();

        Assert.Equal(UpdateState.Disabled, service.State);
    }

    [Theory]
    [InlineData(true, UpdateState.Ready)]
    [InlineData(false, UpdateState.Failed)]
    public async Task A_newer_release_in_a_local_appcast_is_found_and_downloaded_when_its_signature_checks(bool signedRight, UpdateState expected)
    {
        using var temp = new TempFolder();
        var generator = new Ed25519KeyPairGenerator();
        generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var keys = generator.GenerateKeyPair();
        // Version 99.0.0 must be newer than the build running the test. The payload is 5 bytes,
        // matching length="5" in the appcast.
        var payload = Path.Combine(temp.Path, "BridaVan-99.0.0.zip");
        File.WriteAllBytes(payload, [1, 2, 3, 4, 5]);
        var signer = new Ed25519Signer();
        signer.Init(true, keys.Private);
        // For the failing case other bytes are signed, not the payload, so the payload's signature
        // does not verify.
        byte[] signed = signedRight ? [1, 2, 3, 4, 5] : [9];
        signer.BlockUpdate(signed, 0, signed.Length);
        var appcast = Path.Combine(temp.Path, "appcast.xml");
        // Two items: the service must choose the higher sparkle:version, 99.0.0, as
        // AvailableVersion shows.
        File.WriteAllText(appcast, $"""
            <rss version="2.0" xmlns:sparkle="http://www.andymatuschak.org/xml-namespaces/sparkle">
              <channel>
                <item><title>Old</title><enclosure url="{new Uri(payload)}" sparkle:version="0.0.1" length="5" sparkle:edSignature="x" /></item>
                <item><title>New</title><enclosure url="{new Uri(payload)}" sparkle:version="99.0.0" length="5" sparkle:edSignature="{Convert.ToBase64String(signer.GenerateSignature())}" /></item>
              </channel>
            </rss>
            """);
        // The raw Ed25519 public key, 32 bytes, in Base64, matching the format of the signature.
        var publicKey = Convert.ToBase64String(((Ed25519PublicKeyParameters)keys.Public).GetEncoded());
        // The state file and install folder sit in the temporary folder, so the test writes
        // nothing outside it.
        using var service = new UpdateService(
            Settings(("Updates:AppcastUrl", new Uri(appcast).ToString()), ("Updates:EdPublicKey", publicKey)),
            () => { },
            stateFilePath: Path.Combine(temp.Path, "state.json"),
            installPath: temp.Sub("install"));

        await service.CheckForUpdatesAsync();

        Assert.Equal("99.0.0", service.AvailableVersion);
        Assert.Equal(expected, service.State);
    }
}
