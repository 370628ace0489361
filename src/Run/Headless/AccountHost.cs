using System;
using System.Threading.Tasks;

namespace BridaVan.Run.Headless;

/// <summary>
/// Runs an account command against the system's credential store.
/// </summary>
internal static class AccountHost
{
    /// <summary>Runs <paramref name="action"/> against this system's account, or explains why not.</summary>
    public static async Task<int> RunAsync(GlobalArgs global, Func<CliAccount, Task<int>> action)
    {
        // Errors and warnings go to standard error; output goes to standard out.
        var console = global.Console(Console.Out, Console.Error);
        var logins = CliAccount.Store();

        // A null store means no system credential store; exit 3 classifies as NoLicense.
        if (logins is null)
        {
            console.Error("bridavan login keeps its sign-in in the system's credential store, on Windows and macOS. On this system, set BRIDAVAN_WORKSPACE_ID and BRIDAVAN_TOKEN instead.");
            return 3;
        }

        var settings = CliAppSettings.Find(AppContext.BaseDirectory, Environment.GetEnvironmentVariable);

        // A proxy failure only warns; the account command still runs, possibly without the proxy.
        try
        {
            var configuration = await CliConfiguration.OpenAsync(false, Environment.GetEnvironmentVariable).ConfigureAwait(false);
            await configuration.ApplyProxyAsync().ConfigureAwait(false);
        }
        catch (CliConfigException error)
        {
            console.Warning($"This machine's proxy could not be applied: {error.Message}");
        }

        // The licence check runs before the action, opening configuration a second time.
        return await action(new CliAccount(console, logins, settings, Licensed: await LicensedAsync().ConfigureAwait(false))).ConfigureAwait(false);
    }

    /// <summary>Whether this system has a licence to keep.</summary>
    private static async Task<bool> LicensedAsync()
    {
        try
        {
            // Any error the boundary tolerates is read as unlicensed rather than failing the
            // command.
            var configuration = await CliConfiguration.OpenAsync(false, Environment.GetEnvironmentVariable).ConfigureAwait(false);
            var license = await configuration.LicenseKeyAsync().ConfigureAwait(false);
            // An empty licence key counts the same as none.
            return license is { Length: > 0 };
        }
        catch (Exception error) when (BridaVan.Operations.Run.Engine.Boundary.Tolerates(error))
        {
            return false;
        }
    }
}
