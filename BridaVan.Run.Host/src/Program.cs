using System.CommandLine;
using BridaVan.AppData.Storage;
using BridaVan.Configuration;
using BridaVan.Operations.Run.Host;
using BridaVan.Run.Headless;

namespace BridaVan.Run.Host;

/// <summary>
///     The BridaVan run host program.
///     Headless.
/// </summary>
public static class Program
{
    /// <summary>Moves the user folder when needed, uses a bundled Playwright driver, then runs the command line.</summary>
    public static Task<int> Main(string[] args)
    {
        // Folder moves and driver choice run before any command, so every mode sees the same user
        // folder and driver.
        UserFolderMigration.Run();
        PlaywrightDriverLocation.UseAppDriverWhenBundled();
        return MainCoreAsync(args, null, readConfiguration: true);
    }

    /// <summary>Runs the command line.</summary>
    /// <param name="args">The command line.</param>
    /// <param name="setupFactory">
    ///     The provisioned setup a run uses instead of walking the target file to find it.
    /// </param>
    /// <param name="readConfiguration">A run finds its workspace and project by the target file.</param>
    internal static async Task<int> MainCoreAsync(string[] args, RunSetupFactory? setupFactory, bool readConfiguration)
    {
        using var cts = new CancellationTokenSource();
        // Cancelling the key press keeps the process alive, so commands can finish through the
        // token instead of being killed.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); }; // Ctrl+C ends the runner cleanly
        var command = new RunHostCommandLine(
            host: (interval, idleEnd, cancellationToken) =>
                RunHostCommand.ExecuteAsync(interval, idleEnd, cancellationToken),
            worker: cancellationToken =>
                RunWorker.ExecuteAsync(Console.In, setupFactory, readConfiguration, cancellationToken),
            login: cancellationToken =>
                LoginCommand.ExecuteAsync(
                    new LoginArgs(Workspace: null, UseDeviceCode: false, new GlobalArgs { Mode = CliMode.Ci }),
                    cancellationToken));
        return await command.InvokeAsync(args, Console.Out, Console.Error, cts.Token).ConfigureAwait(false);
    }
}

/// <summary>
///     The worker the run host starts &#x2014; it reads a run order from its input and runs it headless.
/// </summary>
internal static class RunWorker
{
    public static async Task<int> ExecuteAsync(TextReader input, RunSetupFactory? setupFactory, bool readConfiguration, CancellationToken cancellationToken)
    {
        RunOrder? order;
        try
        {
            // Only the first line holds the order; the rest of the input stays with the run.
            var firstLine = await input.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            order = RunOrder.FromLine(firstLine);
        }
        catch (InvalidDataException exception)
        {
            // a malformed order line &#x2014; report it and end
            await Console.Error.WriteLineAsync(exception.Message).ConfigureAwait(false);
            return 2;
        }
        // Each order field maps straight to one run argument; the mode is always headless.
        var options = OptionsOf(order);
        // no analytics from the worker
        return await HeadlessRun.RunAsync(options, setupFactory, readConfiguration,
            CliAnalytics.None, cancellationToken, input).ConfigureAwait(false);
    }

    /// <summary>The run parameters of one order.</summary>
    internal static RunArgs OptionsOf(RunOrder order) => new()
    {
        Target = order.Target,
        Plan = order.Plan,
        ProjectRoot = order.ProjectRoot,
        Output = order.Output,
        Device = order.DeviceId,
        Global = new GlobalArgs { Mode = CliMode.Ci },
        Source = order.Origin,
        SourceDetail = order.OriginDetail,
        Label = order.Label,
        TestFiles = order.TestFiles,
        StopOnInputEnd = true,
        StreamConversation = true
    };
}
