using System.Threading;
using System.Threading.Tasks;
using System;
using BridaVan.Run.Headless;

namespace BridaVan.Cli;

/// <summary>
/// <c>status</c> - reports the configuration of this machine and the migrations of the project.
/// </summary>
internal static class StatusCommand
{
  /// <summary>
  /// Returns 3 when the configuration or the project migrations cannot be read, and 0 once the
  /// status has been printed.
  /// </summary>
  public static async Task<int> ExecuteAsync(StatusArgs args, CancellationToken cancellationToken)
  {
    cancellationToken.ThrowIfCancellationRequested();
    CliConsole console = args.Global.Console(Console.Out, Console.Error);
    CliConfiguration configuration;
    try
    {
      configuration = await CliConfiguration.ReadAsync(ignoreAppSettings: args.IgnoreAppSettings, Environment.GetEnvironmentVariable, CliAccount.Store()).ConfigureAwait(false);
      configuration.ReportSeed(console);
      await CliConfig.ReportProjectMigrationsAsync(args.ProjectRoot, console).ConfigureAwait(false);
    }
    catch (CliConfigException failure)
    {
      console.Error(failure.Message);
      // The headless status below is skipped on this path, since it needs a configuration that was
      // never read.
      return 3;
    }
    // The settings are ignored when either the flag or the BRIDAVAN_IGNORE_APP_SETTINGS variable
    // asks for it.
    await HeadlessRunInfo.StatusAsync(configuration, console, args.IgnoreAppSettings || CliVariables.IsOn(Environment.GetEnvironmentVariable("BRIDAVAN_IGNORE_APP_SETTINGS")), args.ProjectRoot).ConfigureAwait(false);
    return 0;
  }
}
