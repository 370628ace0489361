using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.Configuration;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Services.Runs;
using BridaVan.TestCenter.Services;

namespace BridaVan.Run.Headless;

using Run = BridaVan.Operations.Run.Services.Runs.Run;

/// <summary>
/// Runs the firings a trigger store delivers, while the command listens: the runs are queued under the queue strategy
/// and the command's parallel limit, each firing counting against <c>--count</c> while it runs. A firing the command
/// cannot take any longer is not run; when the count is reached and no firing is left, the command is done; a stop
/// cancels the runs that are still queued.
/// </summary>
internal sealed class HeadlessTriggerRuns : ITriggerRunStarter, IDisposable
{
    private const string CountReachedOutcome = "skipped — the trigger count of the CLI was reached";
    private const string ReplacedOutcome = "canceled — a newer firing replaced it";
    private const string StoppedOutcome = "canceled — the CLI was stopped";

    private readonly RunArgs _options;
    private readonly TriggerArgs _mode;
    private readonly ITriggeredRunSteps _steps;
    private readonly CliConsole _console;
    private readonly CancellationToken _stop;
    private readonly HeadlessRunDispatch _dispatch;
    private readonly RunQueue _queue;
    private readonly CancellationTokenRegistration _onStop;

    /// <summary>
    /// The firings this command has taken: counted against <c>--count</c> until done, and replaced in a queue. A
    /// firing ends when its runs are finished; the command ends when the count is reached and no firing is left.
    /// </summary>
    private readonly List<Firing> _firings = [];

    private readonly TaskCompletionSource<int> _done = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private int _finished;
    private int _notPassed;
    private readonly object _gate = new();

    /// <summary>
    /// The command's queue and dispatch; <paramref name="stop"/> is the pool's own: the queued firings are cancelled
    /// with it.
    /// </summary>
    public HeadlessTriggerRuns(RunArgs options, TriggerArgs mode, ITriggeredRunSteps steps, CliConsole console, CancellationToken stop)
    {
        this._options = options;
        this._mode = mode;
        this._steps = steps;
        this._console = console;
        this._stop = stop;
        this._dispatch = new(steps, console);
        this._queue = new(this._dispatch, new HeadlessTriggerProject(options.ProjectRoot));
        this._onStop = stop.Register(this.OnStop);
    }

    /// <inheritdoc cref="ITriggerRunStarter.Queues"/>
    public bool Queues => true;

    /// <summary>
    /// Whether the command takes another firing: the pool is not stopping and, with <c>--count</c>, the command
    /// would not run more than its count once the runs of the firings under way are done.
    /// </summary>
    public bool Serving
    {
        get { lock (this._gate) return this.HasRoomLocked(replacing: null); }
    }

    /// <inheritdoc cref="ITriggerRunStarter.ParallelLimit"/>
    public int ParallelLimit
    {
        get => this._queue.ParallelLimit;
        set => this._queue.ParallelLimit = value;
    }

    /// <summary>
    /// Whether the command can take another firing of <paramref name="trigger"/>, i.e. it would run no more than
    /// its count once the runs of the firings under way are done. A firing that would replace one of its own
    /// trigger's queued firings fits in their place: the replacement frees that much room.
    /// </summary>
    public bool CanRun(Trigger trigger)
    {
        lock (this._gate) return this.HasRoomLocked(trigger);
    }

    private bool HasRoomLocked(Trigger? replacing)
    {
        // Once the command is done or stopping, no firing is taken, whatever the count says.
        if (this._stop.IsCancellationRequested || this._done.Task.IsCompleted)
            return false;

        if (this._mode.Count is not { } count)
            return true;

        // Firings already replaced have no runs left to wait for, so they no longer hold room
        // under the count.
        var underWay = this._firings.Count(static f => !f.Replaced);
        // With "replacing" given, the queued firings of that trigger that the strategy would
        // replace give their room to the new firing, so a replacement is still taken once the
        // count is full.
        var replaced = replacing is null ? 0 : this._firings.Count(f => !f.Replaced && f.Trigger.Id == replacing.Id && this.WouldReplace(f));
        // Example: count 3, one finished and two under way, one of which would be replaced: 1 + 2
        // - 1 = 2 < 3, so the firing is taken.
        return this._finished + underWay - replaced < count;
    }

    /// <summary>
    /// Whether the command's strategy would replace <paramref name="firing"/> with a new one: `series` replaces a
    /// firing whose runs have all left the queue, `replace` a firing whose runs are all still queued, `parallel` never.
    /// </summary>
    private bool WouldReplace(Firing firing) => firing.Runs.Count > 0 && this._mode.Strategy switch
    {
        QueueStrategy.CancelRunning => firing.Runs.TrueForAll(static r => r.Status is not RunStatus.Queued),
        QueueStrategy.CancelQueued => firing.Runs.TrueForAll(static r => r.Status is RunStatus.Queued),
        _ => false,
    };

    /// <inheritdoc cref="ITriggerRunStarter.RunAsync(Trigger, IReadOnlyList{TriggeredRun})"/>
    public async Task<string> RunAsync(Trigger trigger, IReadOnlyList<TriggeredRun> runs)
    {
        Firing firing;
        lock (this._gate)
        {
            // A firing the command cannot take is not run.
            if (!this.HasRoomLocked(trigger))
            {
                this._console.Warning($"{HeadlessTriggerMode.Describe(trigger)} fired, but the command takes no more runs: not run.");
                // Both outcomes come without running anything; the stop check decides which
                // wording the caller gets.
                return this._stop.IsCancellationRequested ? StoppedOutcome : CountReachedOutcome;
            }

            // The firing is counted until it is done, like a run of the command: it counts against `--count`, and the
            // command waits for it even when every run it delivered has been replaced.
            firing = new(trigger);
            this._firings.Add(firing);
        }

        // RunAsync reads runs[0], so the caller has to deliver at least one run per firing.
        var detail = runs[0].Origin.Detail is { } d ? $" ({d})" : "";
        var count = runs.Count == 1 ? "" : $" on {runs.Count.ToString(CultureInfo.InvariantCulture)} devices";
        this._console.Info($"Triggered: {HeadlessTriggerMode.Describe(trigger)}{detail}{count}.");

        int exit;
        try
        {
            exit = await this.RunAllAsync(firing, runs).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // 130 is the exit code for a cancelled run; OutcomeOf reports it as "canceled".
            exit = 130;
        }

        // End runs on every path once the firing is taken, so it always gives back the firing's
        // room and can complete the command.
        return this.End(firing, exit);
    }

    /// <summary>
    /// Queues every run of the firing — the first under the command's strategy, the others in parallel to it — and
    /// waits for them; returns the first exit code other than 0 of the runs that were not replaced, or 0.
    /// </summary>
    private async Task<int> RunAllAsync(Firing firing, IReadOnlyList<TriggeredRun> runs)
    {
        var queued = new List<(Run? Run, Task<int> Exit)>();
        for (var i = 0; i < runs.Count; i++)
            queued.Add(await this.QueueAsync(firing, runs[i], i == 0 ? this._mode.Strategy : QueueStrategy.Queue).ConfigureAwait(false));

        var codes = await Task.WhenAll(queued.Select(static q => q.Exit)).ConfigureAwait(false);
        // Replaced runs are left out, so their code 4 never turns a firing's outcome into
        // "skipped". With no failing code this yields 0, the default of int.
        return queued.Zip(codes).Where(static q => q.First.Run is not { Status: RunStatus.Canceled }).Select(static q => q.Second).FirstOrDefault(static c => c != 0);
    }

    /// <summary>
    /// Prepares a triggered run, queues it and hands it to the dispatch; a run that cannot be prepared gets its exit
    /// code instead.
    /// </summary>
    private async Task<(Run? Run, Task<int> Exit)> QueueAsync(Firing firing, TriggeredRun triggered, QueueStrategy strategy)
    {
        // A run that cannot be prepared is never queued, and its code stands for the run's exit.
        var (job, badSetup) = await this.PrepareAsync(this.ArgsFor(triggered)).ConfigureAwait(false);
        if (job is null)
            return (null, Task.FromResult(badSetup));

        var run = this._queue.Enqueue(job.Request, new(strategy, firing.Trigger.Id, job.AgentWorkspace));
        var exit = this._dispatch.AddAsync(run, job, this._stop);
        lock (this._gate)
            firing.Runs.Add(run);
        return (run, this.ExitOfAsync(run, exit));
    }

    /// <summary>Prepares one job, or returns the exit code of what kept it from being prepared.</summary>
    private async Task<(HeadlessRunJob? Job, int BadSetup)> PrepareAsync(RunArgs args)
    {
        try
        {
            return await this._steps.PrepareAsync(args, this._stop).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return (null, 130);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CliConfigException or ConfigException)
        {
            this._console.Error(e.Message);
            return (null, 3);
        }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
            this._console.Error($"The run could not be prepared: {e.Message}");
            return (null, 5);
        }
    }

    /// <summary>
    /// The run's exit code, forgetting the drive when the queue replaced or cancelled the run first: a run that was
    /// replaced or cancelled ends that way. When the dispatch can no longer forget the drive, the drive's own exit
    /// code is returned.
    /// </summary>
    private async Task<int> ExitOfAsync(Run run, Task<int> exit)
    {
        // Whichever ends first, the drive or the run's completion in the queue, decides which path
        // follows.
        await Task.WhenAny(exit, run.Completion).ConfigureAwait(false);
        if (!exit.IsCompleted && run.Status is RunStatus.Canceled)
        {
            // A cancelled run reports 130 and a replaced one reports 4, "no tests ran". The queue cancels a run it
            // replaces; a cancel the command did not ask for is such a replacement.
            var code = this._stop.IsCancellationRequested ? 130 : 4;

            // When TryForget fails, the drive has already taken the run, so its real exit code is
            // awaited instead.
            if (!this._dispatch.TryForget(run, code))
                return await exit.ConfigureAwait(false);

            if (code == 4)
                this._console.Warning(run.ResultMessage ?? "");

            return code;
        }

        return await exit.ConfigureAwait(false);
    }

    /// <summary>
    /// Ends the firing: frees its room under the count, picks the outcome, and prints it and what is left of the
    /// count. A firing that was replaced leaves its count with what replaced it.
    /// </summary>
    private string End(Firing firing, int exitCode)
    {
        var (stopped, remaining) = this.Count(firing, exitCode);
        if (stopped)
            return StoppedOutcome;

        if (firing.Replaced)
        {
            this._console.Info($"Canceled: {HeadlessTriggerMode.Describe(firing.Trigger)}, a newer firing replaced it.");
            return ReplacedOutcome;
        }

        this._console.Info($"Run ended: {HeadlessTriggerMode.Describe(firing.Trigger)}, {OutcomeOf(exitCode)}. {remaining}");
        return OutcomeOf(exitCode);
    }

    /// <summary>
    /// Ends the firing by counting — it is ended and its room given back — and, when the command's count is reached
    /// and no firing is left, the command is done: code 0 when nothing of it failed, 1 when anything did. A firing a
    /// stop cut short or that was replaced is not counted; once stopped, the command is cancelled when no firing is
    /// left. Returns whether a stop ended the firing, and what is left of the count.
    /// </summary>
    private (bool Stopped, string Remaining) Count(Firing firing, int exitCode)
    {
        lock (this._gate)
        {
            // The firing is removed before the checks below, so "no firing left" already counts
            // this one as ended.
            this._firings.Remove(firing);
            var stopped = this._stop.IsCancellationRequested;
            // Replaced is settled only here, under the lock, so HasRoomLocked never sees a firing
            // change its state half-way.
            firing.SettleReplaced();

            // Replaced or stopped firings neither use up the count nor count as failures.
            if (!stopped && !firing.Replaced)
            {
                this._finished++;
                if (exitCode != 0)
                    this._notPassed++;
            }

            // The command completes only when the last firing has ended, even if the count was
            // reached earlier.
            if (this._mode.Count is { } count && this._finished >= count && this._firings.Count == 0)
                this._done.TrySetResult(this._notPassed == 0 ? 0 : 1);

            // After a stop, the last firing to end cancels the command's task; TrySet leaves a
            // result that was set first unchanged.
            if (stopped && this._firings.Count == 0)
                this._done.TrySetCanceled(this._stop);

            return (stopped, this.Remaining());
        }
    }

    /// <summary>What is left of the trigger count, counting the firings this command has run so far.</summary>
    private string Remaining() => this._mode.Count is { } count
        ? (count - this._finished is var left and > 0 ? $"Waiting for the next trigger, {left.ToString(CultureInfo.InvariantCulture)} to go." : "The trigger count is reached.")
        : "Waiting for the next trigger.";

    /// <inheritdoc cref="ITriggerRunStarter.ServeAsync"/>
    public Task<int> ServeAsync() => this._done.Task;

    /// <summary>Cancels the runs of the firings that have not ended.</summary>
    private void OnStop()
    {
        List<Run> queued;
        lock (this._gate)
        {
            // The runs are collected under the lock but cancelled outside it, because Cancel can
            // complete runs and run code that takes the lock again.
            queued = [.. this._firings.SelectMany(static f => f.Runs).Where(static r => !r.IsEnded)];

            // With no firing under way, the command is done right away.
            if (this._firings.Count == 0)
                this._done.TrySetCanceled(this._stop);
        }

        foreach (var run in queued)
            this._queue.Cancel(run.RunId);
    }

    /// <summary>A firing as the command counts it: the trigger that fired and the runs delivered for it.</summary>
    private sealed class Firing(Trigger trigger)
    {
        public Trigger Trigger { get; } = trigger;
        public List<Run> Runs { get; } = [];

        /// <summary>
        /// Whether the firing was replaced: the queue replacing its runs instead of driving them. Set when the firing
        /// ends, by every run of the firing being a replacement.
        /// </summary>
        public bool Replaced { get; private set; }

        /// <summary>
        /// A firing with no runs is never marked replaced, so it still counts when it ends.
        /// </summary>
        public void SettleReplaced() => this.Replaced = this.Runs.Count > 0 && this.Runs.TrueForAll(static r => r.Status == RunStatus.Canceled);
    }

    /// <summary>Derives the run's settings from the CLI's, with the trigger's target and plan.</summary>
    private RunArgs ArgsFor(TriggeredRun triggered)
    {
        // Each triggered run writes below its own folder of the output folder, so the folders of parallel runs never collide.
        var options = this._options.Copy();
        // The trigger, device and workspace settings are cleared, so a copied run never starts
        // listening for triggers itself and never picks up the command's own device.
        options.Trigger = null;
        options.Source = triggered.Origin.Source;
        options.SourceDetail = triggered.Origin.Detail;
        options.SelectedDevice = null;
        options.DeviceProfiles = [];
        options.AgentWorkspace = null;
        options.Output = this._options.Output is { } outputFolder
            ? Path.Combine(outputFolder, string.Create(CultureInfo.InvariantCulture, $"{DateTimeOffset.Now:yyyy-MM-dd_HH-mm-ss-fff}-{Guid.NewGuid():N}"))
            : null;

        // The trigger's target and plan are what the trigger watches, and its profile the device it was fired for.
        options.Plan = triggered.Plan;
        if (triggered.TargetPath is { } path)
            options.Target = path;

        options.Device = triggered.ProfileId;
        return options;
    }

    /// <summary>The outcome of a firing for a process exit code.</summary>
    internal static string OutcomeOf(int exitCode) => exitCode switch
    {
        0 => "ran — nothing failed",
        1 => "ran — a test failed",
        4 => "skipped — no tests ran",
        5 => "not conclusive",
        3 => "skipped — configuration error, see the CLI's output",
        130 => "canceled",
        _ => $"ended with exit code {exitCode.ToString(CultureInfo.InvariantCulture)}",
    };

    /// <inheritdoc />
    public void Dispose()
    {
        // The stop registration is disposed first, so OnStop cannot reach a queue that has already
        // been disposed.
        this._onStop.Dispose();
        this._queue.Dispose();
    }
}
