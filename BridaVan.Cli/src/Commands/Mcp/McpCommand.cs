using System.IO;
using BridaVan.App;
using BridaVan.Configuration;
using BridaVan.Devices.Materialization.AndroidEmulator;
using BridaVan.Devices.Materialization.IosSimulator;
using BridaVan.Devices.Setup;
using BridaVan.McpServer.Hosting;
using BridaVan.Operations.Run.Engine.Reporting;
using BridaVan.Operations.Run.Host;
using BridaVan.Operations.Run.Services.Dreaming;
using BridaVan.Operations.Run.Services.Forge;
using BridaVan.Projects;
using BridaVan.Projects.Forge;
using BridaVan.Projects.Ports;
using BridaVan.Run.Headless;
using BridaVan.Shared.Pricing;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using BridaVan.TestCenter.Services.Forge;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Server;

namespace BridaVan.Cli.Commands.Mcp;

/// <summary>
/// bridavan mcp — the project-accessing MCP server. Turned on or off in the app's
/// settings (bridavanMcp.enabled).
/// </summary>
internal static class McpCommand
{
    /// <summary>
    /// Returns 3 when the settings can't be read or the server is switched off, and 0 once the
    /// server has run until cancelled or until the client ends the session.
    /// </summary>
    public static async Task<int> ExecuteAsync(TextWriter error, CancellationToken cancellationToken)
    {
        CliConfiguration configuration;
        try
        {
            // The settings must be read before anything else, because both the on/off switch and
            // every service below are built from them.
            configuration = await CliConfiguration.ReadAsync(false, Environment.GetEnvironmentVariable, CliAccount.Store()).ConfigureAwait(false);
        }
        catch (CliConfigException exception)
        {
            // Only the message is written, on the error writer, since standard output carries the
            // protocol stream.
            await error.WriteLineAsync(exception.Message).ConfigureAwait(false);
            return 3;
        }

        var mcpSwitch = new CliMcpSwitch(configuration);
        if (!await mcpSwitch.IsOnAsync(cancellationToken).ConfigureAwait(false))
        {
            await error.WriteLineAsync(
                "BridaVan MCP is off. Turn it on in BridaVan Desktop → Settings → CLI & MCP, or run: bridavan config set bridavanMcp.enabled true").ConfigureAwait(false);
            return 3;
        }

        // The proxy is applied before any service exists, so that outbound clients built later
        // pick it up.
        await configuration.ApplyProxyAsync().ConfigureAwait(false);
        // The provider is disposed asynchronously when the server returns, which releases
        // singletons such as the run pipe.
        await using var services = Compose(configuration).BuildServiceProvider();
        // The switch is handed to the server so it can keep checking the setting while running.
        var options = BridaVanMcpServer.Options(BridaVanMcpServer.ToolTypes, services, mcpSwitch, error);
        await BridaVanMcpServer.RunAsync(new StdioServerTransport("bridavan"), options, services, cancellationToken).ConfigureAwait(false);
        return 0;
    }

    /// <summary>
    /// The tool composition: headless services, runs over a pipe to the run host, devices,
    /// projects and the forge room, plus every MCP tool type.
    /// </summary>
    internal static IServiceCollection Compose(CliConfiguration configuration)
    {
        // Every registration is a singleton, so one process serves all tool calls with shared
        // state.
        var services = new ServiceCollection()
            .AddHeadless(configuration)
            .AddSingleton<RunServicePorts>(_ => RunServicePorts.StartingOverPipe(RunHostStarter.ProgramIn(OwnFolder()), AppVersion.Version))
            .AddSingleton<IRunExecution>(sp => sp.GetRequiredService<RunServicePorts>())
            .AddSingleton<ITriggerEdits>(sp => sp.GetRequiredService<RunServicePorts>())
            .AddSingleton<IPdfRenderer>(_ => new ChromiumPdfRenderer(new PdfBrowserInstaller()))
            .AddSingleton<IDeviceCatalog, CliDeviceCatalog>()
            .AddSingleton<AndroidEmulatorProvisioner>(_ => new AndroidEmulatorProvisioner())
            .AddSingleton<IosSimulatorProvisioner>(_ => new IosSimulatorProvisioner())
            .AddSingleton<IDeviceProfiles, CliDeviceProfiles>()
            .AddSingleton<IUserAccount>(new HeadlessUserAccount(configuration))
            .AddDeviceSetups("https://downloads.example/releases/UIController/26.7.1/RemoteDeviceController-26.7.1-{0}.zip")
            .AddSingleton<RecentProjectsStore>(_ => new RecentProjectsStore(new AppData.Storage.FileLocalStorage()))
            .AddSingleton<ProjectCreation>()
            .AddProjectServices(ServiceLifetime.Singleton)
            .AddProjectRuns(ServiceLifetime.Singleton)
            .AddProjectDevices(ServiceLifetime.Singleton)
            .AddForges(configuration);
        // Tool types are registered here because the server resolves them from this provider.
        foreach (var type in BridaVanMcpServer.ToolTypes)
            services.AddSingleton(type);
        return services;
    }

    /// <summary>
    /// If the process path has no folder, the app's base directory is used instead.
    /// </summary>
    private static string OwnFolder() =>
        Path.GetDirectoryName(Environment.ProcessPath) is { Length: > 0 } folder ? folder : AppContext.BaseDirectory;

    /// <summary>
    /// The forge room: entitlements and config through this profile, the price table,
    /// the forge's video and model services, and the per-folder project state.
    /// </summary>
    private static IServiceCollection AddForges(this IServiceCollection services, CliConfiguration configuration) =>
        services
            .AddSingleton<IForgeEntitlements>(new HeadlessForgeEntitlements(configuration))
            .AddSingleton<IConfigService>(_ => configuration.ConfigOf())
            .AddSingleton(_ => new PricingConfig(new AppData.Storage.FileLocalStorage()))
            .AddSingleton<ModelPricingResolver>()
            .AddSingleton<IForgeModelClient, ForgeModelClient>()
            .AddSingleton<IVideoDecomposer, VideoDecomposer>()
            .AddSingleton<IVoiceoverTranscriber, VoiceoverTranscriber>()
            .AddSingleton<IForgeVideoPreparer, ForgeVideoPreparer>()
            .AddSingleton<ForgeService>()
            .AddSingleton<IProjectConfigurations>(new CliProjectConfigurations(configuration))
            .AddSingleton<ProjectDreaming>();
}
