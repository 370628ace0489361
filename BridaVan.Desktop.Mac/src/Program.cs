using System.Diagnostics;
using BridaVan.Analytics;
using BridaVan.AppData.Auth;
using BridaVan.AppData.Storage;
using BridaVan.Configuration;
using BridaVan.DesignSystem;
using BridaVan.Desktop.Core;
using BridaVan.Desktop.Core.Auth;
using BridaVan.Desktop.Core.Cli;
using BridaVan.Desktop.Core.Logging;
using BridaVan.Desktop.Core.Mcp;
using BridaVan.Desktop.Core.Updates;
using BridaVan.Devices.DeviceCenter;
using BridaVan.Devices.Profiles;
using BridaVan.Devices.Services;
using BridaVan.Operations.Run;
using BridaVan.Operations.Run.Engine;
using BridaVan.Shared;
using Boundary = BridaVan.Shared.Boundary;
using BridaVan.Shared.Analytics;
using BridaVan.Shared.Auth;
using BridaVan.Shared.Cli;
using BridaVan.Shared.Entitlements;
using BridaVan.Shared.Mcp;
using BridaVan.Shared.Network;
using BridaVan.Shared.Onboarding;
using BridaVan.Shared.Secrets;
using BridaVan.Shared.Storage;
using BridaVan.Shared.Updates;
using BridaVan.TestCenter;
using BridaVan.TestCenter.Services;
using BridaVan.TestCenter.Services.Git;
using BridaVan.UI.Services;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.FileProviders.Physical;
using Microsoft.Extensions.Logging;
using Photino.Blazor;

namespace BridaVan.Desktop.Mac;

public static class Program
{
    /// <summary>
    /// Opening size in window units. The minimums below stop the layout from being squeezed
    /// further.
    /// </summary>
    private const int DefaultWidth = 1280;
    private const int DefaultHeight = 860;
    private const int MinWidth = 800;
    private const int MinHeight = 720;

    /// <summary>
    /// Stays null until logging is registered. A failure before that point has no log file to point
    /// at.
    /// </summary>
    private static ILoggerFactory? _logs;

    [STAThread]
    public static void Main(string[] args)
    {
        try
        {
            Start(args);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // Reached when the window never opens because nothing else can say why.
            MacDialog.Alert(
                "BridaVan Desktop could not start",
                ex.Message + "\n\n" + Recorded(ex)
            );
            // Lets the process end with a failure code instead of throwing out of Main.
            Environment.ExitCode = 1;
        }
    }

    // Points at the file only once something is there for it to hold.
    private static string Recorded(Exception ex)
    {
        // Without logging, the full exception text goes into the dialog, because no file holds it.
        if (_logs == null)
            return ex.ToString();

        _logs.CreateLogger(typeof(Program)).LogCritical(ex, "BridaVan Desktop could not start");
        // Disposing the factory flushes the entry to disk before the dialog names the file.
        _logs.Dispose();
        return "The details are in "
            + DesktopLogging.FileFor(AppDataPaths.LogsDir, DateTimeOffset.Now)
            + ". Send that file to BridaVan support.";
    }

    private static void Start(string[] args)
    {
        // Runs before anything else so the process carries its name from the start.
        MacProcessName.Apply();

        var builder = PhotinoBlazorAppBuilder.CreateDefault(
            new PhysicalFileProvider(
                Path.Combine(AppContext.BaseDirectory, "wwwroot"),
                ExclusionFilters.None
            ),
            args
        );

        // DOTNET_ENVIRONMENT wins over ASPNETCORE_ENVIRONMENT. With neither set, the Production
        // file is read.
        var environment = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT")
            ?? Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")
            ?? "Production";

        // Later sources override earlier ones: base JSON, then the environment file, then
        // environment variables. Both files are optional, so a bundle without them still starts.
        var configuration = new ConfigurationBuilder()
            .SetFileProvider(
                new PhysicalFileProvider(AppContext.BaseDirectory, ExclusionFilters.None)
            )
            .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
            .AddJsonFile($"appsettings.{environment}.json", optional: true, reloadOnChange: true)
            .AddEnvironmentVariables()
            .Build();

        builder.Services.AddSingleton<IConfiguration>(configuration);

        builder.Services.AddBlazorBlueprintComponents();
        // Development mode is switched on only by an exact match to "Development".
        builder.Services.AddDesignSystem(environment == "Development");

        // The user folder is migrated before logging, so the logs directory is already in its
        // final place.
        var appData = UserFolderMigration.Run();
        // Logging is set up before the seal repair and the services, so their failures reach the
        // file named in the startup alert.
        _logs = builder.Services.AddDesktopLogging(AppDataPaths.LogsDir);

        // An auto update can leave the bundle's seal broken; it is repaired before the services start.
        RepairBundleSealAsync().GetAwaiter().GetResult();

        // One instance is shared between the container and the auth service built below. Both see
        // the same keychain access.
        var secureStorage = new MacSecureStorage();
        builder.Services.AddSingleton<ISecureStorage>(secureStorage);

        var machineLocal = new FileLocalStorage();
        builder.Services.AddSingleton<ILocalStorage>(machineLocal);

        var openProjectConfig = builder.Services.AddBridaVanConfiguration(
            machineLocal,
            secureStorage,
            typeof(Program).Assembly,
            configuration,
            appData
        );
        builder.Services.AddSingleton<IProjectRuntimeStorage, ProjectRuntimeStorage>();
        builder.Services.AddSingleton<IInstanceLocks>(
            new FileInstanceLocks(AppDataPaths.LocksDir)
        );
        // Scoped, because each scope resolves its own project scope to key its secrets.
        builder.Services.AddScoped<ISecretStore>(sp => new SecureSecretStore(
            secureStorage,
            sp.GetRequiredService<IProjectScope>()
        ));
        builder.Services.AddEntitlements();
        builder.Services.AddSingleton(
            new ModelProviderConfig(openProjectConfig, machineLocal)
        );
        builder.Services.AddSingleton<ModelProviderValidator>();
        builder.Services.AddSingleton<CommitMessageSettingsService>();

        var networkProxy = new NetworkProxyService(openProjectConfig);
        builder.Services.AddSingleton(networkProxy);

        // The browser is created by a factory, so each sign-in gets a fresh one.
        var authService = new DesktopAuthService(
            configuration,
            secureStorage,
            () =>
                new SystemBrowser(
                    new Uri(configuration["Auth0:RedirectUri"]!),
                    configuration["Auth0:OnboardingForwardBaseUrl"]
                )
        );
        builder.Services.AddSingleton(authService);
        builder.Services.AddSingleton<IAuthSession>(authService);
        builder.Services.AddScoped<AuthenticationStateProvider, DesktopAuthenticationStateProvider>();
        builder.Services.AddCascadingAuthenticationState();
        // Every page requires a signed-in user unless it opts out.
        builder.Services.AddAuthorizationCore(options =>
        {
            options.FallbackPolicy = new AuthorizationPolicyBuilder()
                .RequireAuthenticatedUser()
                .Build();
        });

        builder.Services.AddBridaVanClients(configuration);

        builder.Services.AddSingleton<IShellLauncher, BridaVan.Desktop.Mac.Services.MacShellLauncher>();
        builder.Services.AddSingleton<IFolderPicker, BridaVan.Desktop.Mac.Services.MacFolderPicker>();
        builder.Services.AddSingleton<ISaveFilePicker, BridaVan.Desktop.Mac.Services.MacSaveFilePicker>();
        builder.Services.AddSingleton<IOpenFilePicker, BridaVan.Desktop.Mac.Services.MacOpenFilePicker>();
        builder.Services.AddSingleton<ISystemPermissions, BridaVan.Desktop.Mac.Services.MacSystemPermissions>();
        var runActivity = new RunActivityBridge();
        builder.Services.AddSingleton(runActivity);
        var appLifecycle = new BridaVan.Desktop.Mac.Services.MacAppLifecycle(runActivity);
        builder.Services.AddSingleton<IAppLifecycle>(appLifecycle);
        // The update service closes the process itself with exit code 0. A refusal in the dialog
        // declines closing the listed programs.
        builder.Services.AddSingleton<IUpdateService>(sp => new UpdateService(
            configuration,
            requestExit: () => Environment.Exit(0),
            config: sp.GetService<BridaVan.Configuration.IConfigService>(),
            stateFilePath: null,
            installPath: null,
            confirmClose: programs =>
                MacDialog.Confirm(
                    "BridaVan Desktop update",
                    InstallationProcesses.CloseQuestion(programs),
                    "Close them"
                )
        ));
        builder.Services.AddSingleton<ICliInstallation>(_ => CliInstallation.ForThisProcess());
        builder.Services.AddSingleton<IRunHostInstallation>(_ => RunHostInstallation.ForThisProcess());
        builder.Services.AddSingleton<IBridaVanMcpClients>(_ => BridaVanMcpClients.ForThisProcess());
        builder.Services.AddTestCenterServices();
        builder.Services.AddSingleton<OnboardingState>(sp => new OnboardingState(
            sp.GetService<BridaVan.Shared.Storage.ILocalStorage>()
        ));
        builder.Services.AddSingleton<OnboardingJourney>(sp => new OnboardingJourney(
            sp.GetService<BridaVan.Shared.Storage.ILocalStorage>()
        ));
        builder.Services.AddSingleton(sp => new AnalyticsConsentStore(
            sp.GetService<BridaVan.Configuration.IConfigService>(),
            AnalyticsConsentStore.IsPromptSwitchOn(configuration["Analytics:ConsentPromptEnabled"])
        ));
        builder.Services.AddDesktopAnalytics(configuration);
        builder.Services
            .AddRunServices()
            .AddLiveRunServices()
            .AddDevices(
                "https://files.bridavan.com/releases/UIController/26.7.1/"
                + "RemoteDeviceController-26.7.1-{0}.zip"
            )
            .AddDeviceCenterServices();

        builder.RootComponents.Add<BridaVan.Desktop.Mac.Components.App>("#app");

        // The blocking startup calls below need the built container, and all of them finish before
        // the window runs.
        var app = builder.Build();

        // The proxy is initialized before the first outgoing request, including the session
        // restore.
        networkProxy.InitializeAsync().GetAwaiter().GetResult();

        // The keychain holds the token across launches, so the app starts already signed in.
        // The UI falls back on the sign-in screen on its own if the session is gone.
        try
        {
            app.Services.GetRequiredService<DesktopAuthService>().TryRestoreSessionAsync()
                .GetAwaiter()
                .GetResult();
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // The window opens on the sign-in screen, not on an error.
        }

        // Entitlements are read after the session restore, so they see the restored user.
        app.Services.GetRequiredService<EntitlementService>().InitializeAsync()
            .GetAwaiter()
            .GetResult();

        // The persisted lease is adopted into the ownership ledger before
        // materialization starts holding new ones.
        Task.Run(async () =>
        {
            try
            {
                await new LegacyLeaseRetirement(
                    machineLocal,
                    app.Services.GetServices<BridaVan.Devices.Declarations.Provisioning.IProvisioner>()
                )
                    .RunAsync();
            }
            catch (Exception ex) when (Boundary.Tolerates(ex))
            {
                // The app runs without the retirement having completed.
            }
        })
            .GetAwaiter()
            .GetResult();
        // The heartbeat starts only after the lease retirement above has finished or failed.
        app.Services.GetRequiredService<MaterializationService>().StartHeartbeat();

        // Repairing the clients takes a while; startup does not wait for it.
        var mcp = app.Services.GetRequiredService<IBridaVanMcpClients>();
        // Fire and forget. Errors the boundary tolerates are swallowed here instead of going
        // unobserved.
        _ = Task.Run(async () =>
        {
            try
            {
                await mcp.RepairAsync();
            }
            catch (Exception ex) when (Boundary.Tolerates(ex))
            {
                // The next launch tries again.
            }
        });

        app.MainWindow
            .SetTitle("BridaVan Desktop")
            .SetSize(DefaultWidth, DefaultHeight)
            .SetMinWidth(MinWidth)
            .SetMinHeight(MinHeight)
            .Center();

        // The pill is a window of its own, and Photino has no notion of a second one.
        appLifecycle.Attach(app.MainWindow);

        // The page asks for external links with "open-external:<url>". Only absolute http and
        // https addresses reach the system opener; anything else is ignored.
        app.MainWindow.WebMessageReceived += (_, message) =>
        {
            const string Prefix = "open-external:";
            if (message == null || !message.StartsWith(Prefix, StringComparison.Ordinal))
                return;

            if (
                Uri.TryCreate(message.Substring(Prefix.Length), UriKind.Absolute, out var target)
                && (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps)
            )
            {
                // The URL is passed as a single argument, so it never goes through a shell.
                Process.Start(
                    new ProcessStartInfo("/usr/bin/open")
                    {
                        UseShellExecute = false,
                        ArgumentList = { target.ToString() }
                    }
                );
            }
        };
        // The browser context menu would otherwise offer web actions inside a desktop app.
        app.MainWindow.SetContextMenuEnabled(false);

        // Last resort for exceptions that no other handler caught.
        AppDomain.CurrentDomain.UnhandledException += (_, error) =>
        {
            // The crash is logged before the message box, because the box may never be dismissed.
            LogCrash(_logs, error.ExceptionObject);

            app.MainWindow.ShowMessage(
                "Fatal error",
                error.ExceptionObject?.ToString() ?? "Unknown error"
            );
        };

        // The answer travels to the dashboard over the web message bridge,
        // which only opens once the window has been created.
        app.Services.GetRequiredService<IUpdateService>().RunStartupCheck();
        // Blocks until the main window closes.
        app.Run();
    }

    // A crash on any thread is written to the log file before the process goes down.
    private static void LogCrash(ILoggerFactory? logs, object? exceptionObject)
    {
        // A non-exception crash object cannot be logged as an exception. Disposing the factory
        // flushes the entry before the process ends.
        if (logs != null && exceptionObject is Exception crash)
        {
            logs.CreateLogger(typeof(Program)).LogCritical(crash, "BridaVan Desktop crashed");
            logs.Dispose();
        }
    }

    // Only an install inside a versioned app bundle has a seal to repair.
    private static async Task RepairBundleSealAsync()
    {
        // No bundle or no readable version means a plain build folder, and nothing is repaired.
        var bundle = AppBundle.Find(AppContext.BaseDirectory);
        var version = bundle == null ? null : AppBundle.ReadVersion(bundle);
        if (bundle == null || version == null)
            return;

        try
        {
            await new BundleSealRepair(
                new SystemCodesign(),
                new FileLocalStorage()
            ).RunAsync(bundle, version);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // A failed repair does not keep the app from starting.
        }
    }
}
