using System.Globalization;
using System.Runtime.CompilerServices;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Host;
using BridaVan.Operations.Run.Services.Runs;
using BridaVan.Shared;
using BridaVan.TestCenter.Services;

namespace BridaVan.Run.Headless;

/// <summary>
/// Serves the project's triggers in the foreground.
/// </summary>
/// <remarks>
/// <para>
/// This mode stays: it arms the schedule clock, watches email and files, and runs the resulting runs through the queue, at most its parallel limit at a time, until a count of runs has ended or it is stopped.
/// </para>
/// <para>
/// Nothing here syncs with BridaVan Desktop: the same triggers fire in a run host that watches the project, and each writes the other's trigger state.
/// </para>
/// </remarks>
internal static class HeadlessTriggerMode
{
    public static async Task<int> ExecuteAsync(
        RunArgs options,
        TriggerArgs mode,
        ITriggeredRunSteps steps,
        CliConsole console,
        CancellationToken cancellationToken,
        Func<string, CancellationToken, Task<bool>>? runHostWatches = null)
    {
        // 3 marks an invocation that never ran, unlike 1 for a run that failed.
        if (!Directory.Exists(options.ProjectRoot))
        {
            console.Error($"Project root not found: {options.ProjectRoot}");
            return 3;
        }

        using ProjectTriggers binder = new(new HeadlessTriggerProject(options.ProjectRoot), new TriggerLease(TriggerHolder.Headless));
        // A store that cannot be read is refused before anything is armed, so no run starts from
        // state that cannot be saved.
        if (binder.State == TriggerStoreState.ReadOnly)
        {
            console.Error(binder.ReadOnlyReason ?? "The project's triggers cannot be read.");
            return 3;
        }

        TriggerSelection selection = HeadlessTriggerSelection.From(options);
        List<Trigger> served = Served(binder, selection);
        if (served.Count == 0)
        {
            console.Error(NothingToServe(options, binder.Triggers.Count));
            return 3;
        }

        Announce(served, mode, console);
        // An unreachable host gives false, so this check never stops the command; it only warns.
        if (await (runHostWatches ?? RunHostWatchesAsync)(options.ProjectRoot, cancellationToken).ConfigureAwait(false) is true)
        {
            console.Warning(
                "This user's run host watches this project and fires its triggers too: a firing runs in both, and each overwrites the other's trigger state. " +
                "Stop watching the project in BridaVan Desktop (Settings, Run service), or do not run this command.");
        }

        // Arming is saved before the runs and the firer exist, so the saved state reflects the
        // triggers as armed.
        await SaveArmingAsync(binder, console).ConfigureAwait(false);
        using HeadlessTriggerRuns runs = new(
            options,
            mode,
            steps,
            console,
            cancellationToken) { ParallelLimit = await ParallelLimitAsync(options, console).ConfigureAwait(false) };
        // The firer is handed the selection, so a reread is filtered by the same --plan, target
        // and type options.
        TriggerFirer firer = new(binder, runs, selection)
        {
            Log = line =>
            {
                if (console.IsVerbose)
                {
                    console.Info(line);
                }
            },
            LogFailure = console.Warning,
        };
        try
        {
            return await ServeAsync(options, mode, binder, firer, runs, console, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            console.Error("Trigger mode stopped.");
            return 130;
        }
        finally
        {
            // Runs on every exit path, including a stop, so firings already begun have their state
            // recorded before the binder is disposed.
            await firer.WhenRecordedAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Polls the schedule, the inbox and the watched files; a run starts each due or arriving trigger, and the command ends with the runs once its count is settled.
    /// </summary>
    private static async Task<int> ServeAsync(
        RunArgs options,
        TriggerArgs mode,
        ProjectTriggers binder,
        TriggerFirer firer,
        HeadlessTriggerRuns runs,
        CliConsole console,
        CancellationToken cancellationToken)
    {
        ITriggerPoller[] pollers =
        [
            new ClockTriggerPoller(binder, firer),
            new EmailTriggerPoller(binder, firer, async () => (await options.Configuration.SecretsAsync(options.ProjectRoot).ConfigureAwait(false)).Values),
            new FileWatchTriggerPoller(binder, firer),
        ];
        // The serving task completes once the run count is reached; its result is the command's
        // exit code.
        Task<int> serving = runs.ServeAsync();

        // A triggers file edited while serving changes which triggers this command serves, and the operator hears about it.
        Task stopped = Task.Delay(Timeout.InfiniteTimeSpan, cancellationToken);
        // Remembers the last unreadable-file reason, so the same warning is not repeated on every
        // poll.
        string? unreadable = null;
        while (!serving.IsCompleted && !cancellationToken.IsCancellationRequested)
        {
            if (binder.ConfigurationChanged())
            {
                Reread(binder, firer.Selection, console, ref unreadable);
            }

            // The pollers run only while the runs still take new ones; the end of serving or a stop ends the wait for a poll pass.
            if (runs.Serving)
            {
                // A poll pass is not cancelled; the wait only stops watching it once serving ends
                // or a stop arrives.
                await Task.WhenAny(PollAsync(pollers, options.ProjectRoot, console), serving, stopped).ConfigureAwait(false);
            }

            // A stop ends the delay early by throwing OperationCanceledException, which
            // ExecuteAsync maps to 130.
            await Task.WhenAny(serving, Task.Delay(mode.PollInterval, cancellationToken)).ConfigureAwait(false);
        }

        // Reached only if cancellation did not throw from the delay; awaiting serving surfaces its
        // code or its exception.
        return await serving.ConfigureAwait(false);
    }

    /// <summary>
    /// How many triggered runs run at the same time, read from the run queue's settings once when the command arms.
    /// </summary>
    /// <remarks>
    /// The limit is fixed when the command arms: a change to the project's settings while it serves is not picked up.
    /// </remarks>
    private static async Task<int> ParallelLimitAsync(RunArgs options, CliConsole console)
    {
        try
        {
            return (await options.Configuration.PartAsync<RunQueueConfig>(options.ProjectRoot).ConfigureAwait(false)).ParallelLimit;
        }
        catch (BridaVan.Configuration.ConfigException exception)
        {
            console.Warning(
                $"The run queue's settings could not be read, so 2 runs run at the same time: {exception.Message}");
            // 2 is used only as the fallback when the settings cannot be read.
            return 2;
        }
    }

    /// <summary>Saves the trigger state once the triggers are armed.</summary>
    /// <remarks>
    /// A state that cannot be saved changes nothing in this command: it is only warned about.
    /// </remarks>
    private static async Task SaveArmingAsync(ProjectTriggers binder, CliConsole console)
    {
        try
        {
            await binder.SaveStateAsync().ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            console.Warning($"The trigger state could not be saved: {exception.Message}");
        }
    }

    /// <summary>
    /// Disabled triggers are never served, even when the selection matches them.
    /// </summary>
    private static List<Trigger> Served(ProjectTriggers binder, TriggerSelection selection) =>
        binder.Triggers.Where(trigger => trigger.Enabled && selection.Serves(trigger)).ToList();

    /// <summary>
    /// Rereads the project's triggers and lets the operator know what the file now says: the command serves it from the next poll on.
    /// </summary>
    private static void Reread(ProjectTriggers binder, TriggerSelection selection, CliConsole console, ref string? unreadable)
    {
        binder.ReloadConfiguration();
        if (binder.State == TriggerStoreState.ReadOnly)
        {
            // The reason is compared with the previous one, so each distinct reason is warned
            // about once.
            if (binder.ReadOnlyReason != unreadable)
            {
                console.Warning($"{binder.ReadOnlyReason} The command serves no trigger until the file can be read.");
            }

            unreadable = binder.ReadOnlyReason;
            return;
        }

        // Clearing it lets the same unreadable reason warn again if the file breaks again later.
        unreadable = null;
        int serving = Served(binder, selection).Count;
        if (serving == 0)
        {
            console.Warning("triggers.json changed: no enabled trigger matches the selection now. The command waits for one.");
        }
        else
        {
            console.Info($"triggers.json changed: the command now waits for {serving.ToString(CultureInfo.InvariantCulture)} of its triggers.");
        }
    }

    /// <summary>
    /// One pass of the pollers, one at a time: a failing poller does not hold back the others.
    /// </summary>
    private static async Task PollAsync(IReadOnlyList<ITriggerPoller> pollers, string projectRoot, CliConsole console)
    {
        foreach (ITriggerPoller poller in pollers)
        {
            try
            {
                await poller.PollAsync(projectRoot).ConfigureAwait(false);
            }
            catch (Exception exception) when (Boundary.Tolerates(exception))
            {
                // The poller type's name tells which source failed: the clock, the mailbox or the
                // watched files.
                console.Warning($"Checking the triggers failed ({poller.GetType().Name}): {exception.Message}");
            }
        }
    }

    /// <summary>
    /// Whether a run host of this user is up and watching this project. Never throws: an unreachable or older host is "no".
    /// </summary>
    private static async Task<bool> RunHostWatchesAsync(string projectRoot, CancellationToken cancellationToken)
    {
        try
        {
            using RunHostClient? client = await RunHostPipe.ConnectAsync(TimeSpan.FromMilliseconds(300), cancellationToken).ConfigureAwait(false);
            if (client is null)
            {
                return false;
            }

            // Paths are compared through the store's own rule, so differently written roots of the
            // same project still match.
            return (await client.Host.GetStatusAsync(cancellationToken).ConfigureAwait(false)).Projects
                .Any(project => WatchedProjectStore.Same(project.Root, projectRoot));
        }
        catch (Exception exception) when (Boundary.Tolerates(exception))
        {
            return false;
        }
    }

    internal static string Describe(Trigger trigger) => $"{TriggerStore.TypeOf(trigger)} {trigger.Kind} {trigger.TargetPath}";

    private static void Announce(IReadOnlyList<Trigger> served, TriggerArgs mode, CliConsole console)
    {
        string noun = served.Count == 1 ? "trigger" : "triggers";
        console.Info($"Trigger mode: waiting for {served.Count.ToString(CultureInfo.InvariantCulture)} {noun}.");
        foreach (Trigger trigger in served)
        {
            console.Info($"  {Describe(trigger)}");
        }

        console.Info(Ending(mode.Count));
        console.Warning(
            "Nothing syncs this command with BridaVan Desktop: with this project open in the app, a firing runs in both, and each overwrites the other's trigger state.");
    }

    /// <summary>
    /// How long the command serves, as a sentence for the console: until a count of triggered runs has ended, or until it is stopped.
    /// </summary>
    private static string Ending(int? count)
    {
        if (count is not { } runs)
        {
            return "The command serves until it is stopped with Ctrl+C.";
        }

        string noun = runs == 1 ? "run" : "runs";
        return $"The command ends after {runs.ToString(CultureInfo.InvariantCulture)} triggered {noun}. Ctrl+C stops it before.";
    }

    private static string NothingToServe(RunArgs options, int inProject)
    {
        if (inProject == 0)
        {
            return $"The project has no triggers ({Path.Combine(options.ProjectRoot, "triggers.json")}). Add one to a plan or a test in BridaVan Desktop.";
        }

        return "No enabled trigger matches the selection (--plan, the target, --trigger-type). Enable one in BridaVan Desktop, or widen the selection.";
    }
}
