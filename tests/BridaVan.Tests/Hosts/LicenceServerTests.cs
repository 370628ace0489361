using BridaVan.Shared.Entitlements;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace BridaVan.Tests.Hosts;

public sealed class LicenceServerTests
{
    private sealed class Keys : ILicenseKeyStore
    {
        public string? Key { get; set; }
        public Task<string?> ReadAsync() => Task.FromResult(Key);
        /// <summary>
        /// Assigns the key and returns a completed task, so the test can read what was saved.
        /// </summary>
        public Task SaveAsync(string licenseKey) => Task.FromResult(Key = licenseKey);
        public Task RemoveAsync() => Task.FromResult(Key = null);
    }

    [Fact]
    public async Task A_licence_key_entered_goes_to_the_configured_licence_server_which_refuses_it()
    {
        await using var server = await StandIn.StartAsync("licence");
        var settings = new ConfigurationBuilder().AddInMemoryCollection([new(LicenseServer.EndpointSetting, server.Url)]).Build();
        var keys = new Keys();
        var service = new EntitlementService(keys, new LicenseServer(new HttpClient(), settings));

        Assert.False(await service.ApplyLicenseKeyAsync("BV-0000-0000-0000"));
        Assert.False(service.IsEntitled);
        Assert.Null(keys.Key);
    }
}
