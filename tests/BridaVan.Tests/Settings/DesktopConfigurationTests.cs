/*
 * Checks the desktop configuration wiring and the network proxy service over temporary folders.
 * AddBridaVanConfiguration lays stored values over the app settings and writes them to
 * data/bridavan.json, next to the local storage folder. NetworkProxyService saves its settings
 * through that configuration and applies them to the whole process. For that reason
 * WithProxyServiceAsync clears the proxy variables first and puts them back, along with
 * HttpClient.DefaultProxy, afterwards.
 */
using BridaVan.AppData.Models;
using BridaVan.AppData.Storage;
using BridaVan.Configuration;
using BridaVan.Desktop.Core;
using BridaVan.Desktop.Core.Updates;
using BridaVan.Shared.Network;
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
        // With nothing stored yet, InferenceConfig.Endpoint reads the BridaVan:InferenceEndpoint
        // key from the app settings.
        var appSettings = new ConfigurationBuilder()
            .AddInMemoryCollection([KeyValuePair.Create("BridaVan:InferenceEndpoint", (string?)"https://app-settings.example/")])
            .Build();
        var services = new ServiceCollection();

        var config = services.AddBridaVanConfiguration(local, new MemoryStorage(), typeof(DesktopConfigurationTests).Assembly, appSettings);

        Assert.Equal("https://app-settings.example/", config.Get<InferenceConfig>().Endpoint);
        await config.ChangeAsync<InferenceConfig>(c => c with { Endpoint = "https://stored.example/" });
        await config.ChangeAsync<UpdatesConfig>(c => c with { Automatic = false });

        // A provider built later from the same collection must see the stored endpoint, which now
        // wins over the app settings.
        var reread = services.BuildServiceProvider().GetRequiredService<IConfigService>();
        Assert.Equal("https://stored.example/", reread.Get<InferenceConfig>().Endpoint);
        // The updates section is saved in the same JSON file under a camel-case key.
        Assert.Contains("\"automatic\": false", File.ReadAllText(Path.Combine(temp.Path, "data", "bridavan.json")));
    }

    [Fact]
    public Task A_manual_proxy_saved_again_with_a_bypass_stays_manual_with_the_bypass() => WithProxyServiceAsync(async (proxy, temp) =>
    {
        await proxy.SaveAsync(proxy.Current with { Mode = ProxyMode.Manual, Address = "http://127.0.0.1:9" });
        // The second save changes only the bypass list of the current value, so the mode and
        // address from the first save must survive.
        await proxy.SaveAsync(proxy.Current with { BypassList = "*.internal.example" });

        Assert.Equal(new ProxySettings { Mode = ProxyMode.Manual, Address = "http://127.0.0.1:9", BypassList = "*.internal.example" }, proxy.Current);
        // ResolveProxyFor is static, so it reads the setting for the whole process. A host outside
        // the bypass list goes through the manual address, and a host matching *.internal.example
        // gets null.
        Assert.Equal(new Uri("http://127.0.0.1:9"), NetworkProxyService.ResolveProxyFor(new Uri("https://auth.bridavan.com")));
        Assert.Null(NetworkProxyService.ResolveProxyFor(new Uri("https://git.internal.example")));
        var stored = File.ReadAllText(Path.Combine(temp.Path, "data", "bridavan.json"));
        Assert.Contains("\"mode\": \"manual\"", stored);
        Assert.Contains("*.internal.example", stored);
    });

    [Fact]
    public Task An_editor_opened_before_another_save_keeps_the_fields_it_did_not_touch() => WithProxyServiceAsync(async (proxy, _) =>
    {
        var first = proxy.Current;
        var second = proxy.Current;
        // Both edits start from the same snapshot and pass it as the second argument. The second
        // save must keep the first save's mode and address rather than write back the stale ones
        // from its snapshot.
        await proxy.SaveAsync(first with { Mode = ProxyMode.Manual, Address = "http://127.0.0.1:9" }, first);
        await proxy.SaveAsync(second with { BypassList = "*.internal.example" }, second);

        Assert.Equal(new ProxySettings { Mode = ProxyMode.Manual, Address = "http://127.0.0.1:9", BypassList = "*.internal.example" }, proxy.Current);
    });

    /// <summary>
    /// Runs a test on a started proxy service over a temporary settings folder. The service applies its proxy
    /// process-wide: the default proxy and the proxy variables, unset for a start without a proxy, are put back
    /// afterwards.
    /// </summary>
    private static async Task WithProxyServiceAsync(Func<NetworkProxyService, TempFolder, Task> test)
    {
        using var temp = new TempFolder();
        var names = new[] { "HTTPS_PROXY", "HTTP_PROXY", "NO_PROXY", "https_proxy", "http_proxy", "no_proxy" };
        // Each variable's value, null when unset, is kept so it can be restored exactly.
        var variables = names.ToDictionary(name => name, Environment.GetEnvironmentVariable);
        var defaultProxy = HttpClient.DefaultProxy;
        try
        {
            foreach (var name in names)
            {
                // Cleared so the service starts with no proxy from the environment.
                Environment.SetEnvironmentVariable(name, null);
            }

            var config = new ServiceCollection().AddBridaVanConfiguration(new FileLocalStorage(temp.Sub("data", "local")), new MemoryStorage(), typeof(DesktopConfigurationTests).Assembly, new ConfigurationBuilder().Build());
            var proxy = new NetworkProxyService(config);
            await proxy.InitializeAsync();
            await test(proxy, temp);
        }
        finally
        {
            // Restored in finally, so a failing test leaves no proxy applied for later tests in
            // the process.
            HttpClient.DefaultProxy = defaultProxy;
            foreach (var (name, value) in variables)
            {
                Environment.SetEnvironmentVariable(name, value);
            }
        }
    }
}
