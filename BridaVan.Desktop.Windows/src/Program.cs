using System.Windows.Forms;
using BridaVan.Analytics;
using BridaVan.AppData.Storage;
using BridaVan.Configuration;
using BridaVan.DesignSystem;
using BridaVan.Desktop.Core;
using BridaVan.Desktop.Core.Auth;
using BridaVan.Desktop.Core.Cli;
using BridaVan.Desktop.Core.Logging;
using BridaVan.Desktop.Core.Mcp;
using BridaVan.Desktop.Core.Updates;
using BridaVan.Desktop.Windows.Services;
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

namespace BridaVan.Desktop.Windows;

/// <summary>
/// The Windows desktop's start: the same services as the Mac start, with the Windows classes
/// (DPAPI secure storage, WinForms dialogs), hosted in a WinForms <see cref="MainForm"/>.
/// </summary>
public static class Program
{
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
            MessageBox.Show(
                ex.Message + "\n\n" + Recorded(ex),
                "BridaVan Desktop could not start",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error
            );
            Environment.ExitCode = 1;
        }
    }

    // Points at the file only once something is there for it to hold.
    private static string Recorded(Exception ex)
    {
        if (_logs == null)
            return ex.ToString();

        _logs.CreateLogger(typeof(Program)).LogCritical(ex, "BridaVan Desktop could not start");
        _logs.Dispose();
        return "The details are in "
            + DesktopLogging.FileFor(AppDataPaths.LogsDir, DateTimeOffset.Now)
            + ". Send that file to BridaVan support.";
    }

    private static void Start(string[] args)
    {
        // A WinExe has no console; attaching one first lets the start's output reach a terminal.
        HiddenConsole.EnsureAttached();
        ApplicationConfiguration.Initialize();

        var services = new ServiceCollection();
        services.AddWindowsFormsBlazorWebView();

        // DOTNET_ENVIRONMENT wins over ASPNETCORE_ENVIRONMENT. With neither set, the Production
        // file is read.
        var environment = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT")
            ?? Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")
            ?? "Production";

        var configuration = new ConfigurationBuilder()
            .SetFileProvider(
                new PhysicalFileProvider(AppContext.BaseDirectory, ExclusionFilters.None)
            )
            .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
            .AddJsonFile($"appsettings.{environment}.json", optional: true, reloadOnChange: true)
            .AddEnvironmentVariables()
            .Build();

        services.AddSingleton<IConfiguration>(configuration);

        services.AddBlazorBlueprintComponents();
        services.AddDesignSystem(environment == "Development");

        // The user folder is migrated before logging, so the logs directory is already in its
        // final place.
        var appData = UserFolderMigration.Run();
        _logs = services.AddDesktopLogging(AppDataPaths.LogsDir);

        // One instance is shared between the container and the auth service built below.
        var secureStorage = new WindowsSecureStorage();
        services.AddSingleton<ISecureStorage>(secureStorage);

        var machineLocal = new FileLocalStorage();
        services.AddSingleton<ILocalStorage>(machineLocal);

        var openProjectConfig = services.AddBridaVanConfiguration(
            machineLocal,
            secureStorage,
            typeof(Program).Assembly,
            configuration,
            appData
        );
        services.AddSingleton<IProjectRuntimeStorage, ProjectRuntimeStorage>();
        services.AddSingleton<IInstanceLocks>(new FileInstanceLocks(AppDataPaths.LocksDir));
        // Scoped, because each scope resolves its own project scope to key its secrets.
        services.AddScoped<ISecretStore>(sp => new SecureSecretStore(
            secureStorage,
            sp.GetRequiredService<IProjectScope>()
        ));
        services.AddEntitlements();
        services.AddSingleton(new ModelProviderConfig(openProjectConfig, machineLocal));
        services.AddSingleton<ModelProviderValidator>();
        services.AddSingleton<CommitMessageSettingsService>();

        var networkProxy = new NetworkProxyService(openProjectConfig);
        services.AddSingleton(networkProxy);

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
        services.AddSingleton(authService);
        services.AddSingleton<IAuthSession>(authService);
        services.AddScoped<AuthenticationStateProvider, DesktopAuthenticationStateProvider>();
        services.AddCascadingAuthenticationState();
        // Every page requires a signed-in user unless it opts out.
        services.AddAuthorizationCore(options =>
        {
            options.FallbackPolicy = new AuthorizationPolicyBuilder()
                .RequireAuthenticatedUser()
                .Build();
        });

        services.AddBridaVanClients(configuration);

        services.AddSingleton<IShellLauncher, WindowsShellLauncher>();
        services.AddSingleton<IFolderPicker, WindowsFolderPicker>();
        services.AddSingleton<ISaveFilePicker, WindowsSaveFilePicker>();
        services.AddSingleton<IOpenFilePicker, WindowsOpenFilePicker>();
        // Windows gates no capture or input behind a permission grant.
        services.AddSingleton<ISystemPermissions, UnsupportedSystemPermissions>();
        services.AddSingleton(new RunActivityBridge());
        services.AddSingleton<IAppLifecycle, WindowsAppLifecycle>();
        // The top bar draws the window's controls and drives the form through this bridge.
        var windowChrome = new WindowChromeBridge();
        services.AddSingleton<IWindowChrome>(windowChrome);
        // The update service closes the process itself with exit code 0. A refusal in the dialog
        // declines closing the listed programs.
        services.AddSingleton<IUpdateService>(sp => new UpdateService(
            configuration,
            requestExit: () => Environment.Exit(0),
            config: sp.GetService<IConfigService>(),
            stateFilePath: null,
            installPath: null,
            confirmClose: programs =>
                MessageBox.Show(
                    InstallationProcesses.CloseQuestion(programs),
                    "BridaVan Desktop update",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question
                ) == DialogResult.Yes
        ));
        services.AddSingleton<ICliInstallation>(_ => CliInstallation.ForThisProcess());
        services.AddSingleton<IRunHostInstallation>(_ => RunHostInstallation.ForThisProcess());
        services.AddSingleton<IBridaVanMcpClients>(_ => BridaVanMcpClients.ForThisProcess());
        services.AddTestCenterServices();
        services.AddSingleton<OnboardingState>(sp => new OnboardingState(
            sp.GetService<ILocalStorage>()
        ));
        services.AddSingleton<OnboardingJourney>(sp => new OnboardingJourney(
            sp.GetService<ILocalStorage>()
        ));
        services.AddSingleton(sp => new AnalyticsConsentStore(
            sp.GetService<IConfigService>(),
            AnalyticsConsentStore.IsPromptSwitchOn(configuration["Analytics:ConsentPromptEnabled"])
        ));
        services.AddDesktopAnalytics(configuration);
        services
            .AddRunServices()
            .AddLiveRunServices()
            .AddDevices(
                "https://files.bridavan.com/releases/UIController/26.7.1/"
                + "RemoteDeviceController-26.7.1-{0}.zip"
            )
            .AddDeviceCenterServices();

        var provider = services.BuildServiceProvider();

        // The proxy is initialized before the first outgoing request, including the session
        // restore.
        networkProxy.InitializeAsync().GetAwaiter().GetResult();

        // The stored token lets the app start already signed in; without it the window opens on
        // the sign-in screen.
        try
        {
            authService.TryRestoreSessionAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // The window opens on the sign-in screen, not on an error.
        }

        // Entitlements are read after the session restore, so they see the restored user.
        provider.GetRequiredService<EntitlementService>().InitializeAsync()
            .GetAwaiter()
            .GetResult();

        // The persisted lease is adopted into the ownership ledger before materialization starts
        // holding new ones.
        Task.Run(async () =>
        {
            try
            {
                await new LegacyLeaseRetirement(
                    machineLocal,
                    provider.GetServices<BridaVan.Devices.Declarations.Provisioning.IProvisioner>()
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
        provider.GetRequiredService<MaterializationService>().StartHeartbeat();

        // Repairing the clients takes a while; startup does not wait for it.
        var mcp = provider.GetRequiredService<IBridaVanMcpClients>();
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

        using var form = new MainForm(provider);
        windowChrome.Attach(form);

        // Last resort for exceptions that no other handler caught.
        AppDomain.CurrentDomain.UnhandledException += (_, error) =>
        {
            // The crash is logged before the message box, because the box may never be dismissed.
            LogCrash(_logs, error.ExceptionObject);

            MessageBox.Show(
                error.ExceptionObject?.ToString() ?? "Unknown error",
                "Fatal error",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error
            );
        };

        provider.GetRequiredService<IUpdateService>().RunStartupCheck();
        // Blocks until the main form closes.
        Application.Run(form);
    }

    // A crash on any thread is written to the log file before the process goes down.
    private static void LogCrash(ILoggerFactory? logs, object? exceptionObject)
    {
        if (logs != null && exceptionObject is Exception crash)
        {
            logs.CreateLogger(typeof(Program)).LogCritical(crash, "BridaVan Desktop crashed");
            logs.Dispose();
        }
    }
}
