using BridaVan.Configuration;
using BridaVan.Devices.Declarations.Setup;
using BridaVan.Devices.Setup.AgentOs;
using BridaVan.Devices.Setup.Android;
using BridaVan.Devices.Setup.Browser;
using BridaVan.Devices.Setup.Ios;
using BridaVan.Tools.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace BridaVan.Devices.Setup;

public static class SetupServiceCollectionExtensions
{
    /// <summary>
    /// Registers what a device needs on this machine, each once as itself and once as an
    /// <see cref="ISetup"/>: AgentOS (when a download source is given), the Android SDK and its
    /// platform-tools over one <see cref="AndroidSdk"/> that follows the configuration, Xcode and
    /// idb_companion, and the Playwright browser of each engine.
    /// </summary>
    /// <param name="agentOsDownloadFormat">The AgentOS zip URL with <c>{0}</c> for the platform; null registers no AgentOS setup.</param>
    public static IServiceCollection AddDeviceSetups(this IServiceCollection services, string? agentOsDownloadFormat = null)
    {
        if (agentOsDownloadFormat is not null)
        {
            services.TryAddSingleton(sp => new AgentOsInstaller(new HttpClient(), sp.GetService<IConfigService>(), agentOsDownloadFormat));
            services.TryAddSingleton(sp => new AgentOsSetup(sp.GetRequiredService<AgentOsInstaller>()));
            services.AddSingleton<ISetup>(sp => sp.GetRequiredService<AgentOsSetup>());
        }

        services.TryAddSingleton(sp =>
        {
            var config = sp.GetService<IConfigService>();
            var source = new AndroidToolchainSourceStore(config);
            return new AndroidSdk(resolveTool: AndroidSdk.ToolsOver(config), useDownloadedJdk: source.UseDownloadedJdkAsync);
        });
        services.TryAddSingleton(sp => new AndroidPlatformToolsSetup(sp.GetRequiredService<AndroidSdk>()));
        services.TryAddSingleton(sp => new AndroidSdkSetup(
            sp.GetRequiredService<AndroidSdk>(),
            sp.GetRequiredService<AndroidPlatformToolsSetup>(),
            acceleration: new EmulatorAcceleration()));
        services.AddSingleton<ISetup>(sp => sp.GetRequiredService<AndroidPlatformToolsSetup>());
        services.AddSingleton<ISetup>(sp => sp.GetRequiredService<AndroidSdkSetup>());

        services.TryAddSingleton(_ => new XcodeSetup());
        services.TryAddSingleton(_ => new IdbCompanionSetup());
        services.AddSingleton<ISetup>(sp => sp.GetRequiredService<XcodeSetup>());
        services.AddSingleton<ISetup>(sp => sp.GetRequiredService<IdbCompanionSetup>());

        foreach (var engine in Enum.GetValues<WebBrowserType>())
            services.AddSingleton<ISetup>(_ => new BrowserSetup(engine));

        return services;
    }
}
