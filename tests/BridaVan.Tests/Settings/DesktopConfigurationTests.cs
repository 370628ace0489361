using BridaVan.AppData.Models;
using BridaVan.AppData.Storage;
using BridaVan.Configuration;
using BridaVan.Desktop.Core;
using BridaVan.Desktop.Core.Updates;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BridaVan.Tests.Settings;

public sealed class DesktopConfigurationTests
{
    [Fact]
    public async Task The_desktop_wiring_reads_the_librarys_sections_with_a_stored_value_over_the_app_settings()
    {
        using var temp = new TempFolder();
        var local = new FileLocalStorage(temp.Sub("data", "local"));
        var appSettings = new ConfigurationBuilder()
            .AddInMemoryCollection([KeyValuePair.Create("BridaVan:InferenceEndpoint", (string?)"https://app-settings.example/")])
            .Build();
        var services = new ServiceCollection();

        var config = services.AddBridaVanConfiguration(local, new MemoryStorage(), typeof(DesktopConfigurationTests).Assembly, appSettings);

        Assert.Equal("https://app-settings.example/", config.Get<InferenceConfig>().Endpoint);
        await config.ChangeAsync<InferenceConfig>(c => c with { Endpoint = "https://stored.example/" });
        await config.ChangeAsync<UpdatesConfig>(c => c with { Automatic = false });

        var reread = services.BuildServiceProvider().GetRequiredService<IConfigService>();
        Assert.Equal("https://stored.example/", reread.Get<InferenceConfig>().Endpoint);
        Assert.Contains("\"automatic\": false", File.ReadAllText(Path.Combine(temp.Path, "data", "bridavan.json")));
    }
}
