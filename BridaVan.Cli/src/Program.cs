using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.AppData.Storage;
using BridaVan.AppData.UserConfiguration;
using BridaVan.AppData.Settings;
using BridaVan.Cli.Commands.Mcp;
using BridaVan.Configuration;
using BridaVan.Run.Headless;
using BridaVan.Shared.Storage;

namespace BridaVan.Cli;

public static class Program
{
  public static Task<int> Main(string[] args)
  {
    // The user folder is migrated before anything else reads it; a non-null reason means the
    // folder stayed where it was.
    WarnWhenTheFolderStays(UserFolderMigration.Run(), Console.Error);
    PlaywrightDriverLocation.UseAppDriverWhenBundled();
    return MainCoreAsync(args, null, readConfiguration: true);
  }

  internal static void WarnWhenTheFolderStays(string? reason, TextWriter error)
  {
    if (reason != null)
      error.WriteLine("Warning: " + reason);
  }

  /// <summary>
  /// The setupFactory and readConfiguration parameters let a caller run the command line without
  /// reading the machine's settings.
  /// </summary>
  internal static async Task<int> MainCoreAsync(string[] args, RunSetupFactory? setupFactory, bool readConfiguration)
  {
    // Stdout and stderr are streams; with a redirected pipe the default ASCII encoding turns
    // every unicode character into a '?' before it reaches that stream.
    Console.OutputEncoding = Encoding.UTF8;

    // Ctrl+C stops the pending run rather than killing the process outright.
    using CancellationTokenSource cts = new();
    Console.CancelKeyPress += (_, e) =>
    {
      // Cancelling the event keeps the process alive, so the run sees the token and can finish its
      // own cleanup.
      e.Cancel = true;
      cts.Cancel();
    };
    // Without configuration reading, no analytics are collected and CliAnalytics.None stands in.
    CliAnalytics analytics = readConfiguration
      ? CliAnalytics.ForMachine(CliAppSettings.Find(AppContext.BaseDirectory, Environment.GetEnvironmentVariable), local => new ConfigService(CliConfig.Catalog, [new UserConfigStore(CliConfig.Catalog, local, EmptyStore.Instance, SettingsLock.InAppData())]))
      : CliAnalytics.None;
    try
    {
      CliCommandLine commandLine = new(
        run: (options, cancellationToken) => HeadlessRun.RunAsync(options, setupFactory, readConfiguration, analytics, cancellationToken),
        account: new AccountHandlers(LoginCommand.ExecuteAsync, LogoutCommand.ExecuteAsync, StatusCommand.ExecuteAsync),
        config: new ConfigHandlers(ConfigCommand.ExecuteAsync, ConfigureCommand.ExecuteAsync),
        mcp: McpCommand.ExecuteAsync);
      // Elapsed time covers only the command invocation, not the analytics setup above.
      long started = Stopwatch.GetTimestamp();
      int exitCode = await commandLine.InvokeAsync(args, Console.Out, Console.Error, cts.Token).ConfigureAwait(false);
      // When no mode was invoked explicitly, the default mode is what gets reported.
      await analytics.FinishAsync(args, commandLine.InvokedMode ?? commandLine.DefaultMode, exitCode, Stopwatch.GetElapsedTime(started)).ConfigureAwait(false);
      return exitCode;
    }
    finally
    {
      // Disposal also runs when the command throws, so pending analytics are released on every
      // path.
      if (analytics != null)
        await analytics.DisposeAsync();
    }
  }
}
