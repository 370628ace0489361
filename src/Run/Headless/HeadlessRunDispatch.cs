using System.Collections.Concurrent;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Services.Runs;

namespace BridaVan.Run.Headless;

using Run = BridaVan.Operations.Run.Services.Runs.Run;

/// <summary>
/// Executes the runs headless triggers fire, each on its own task.
/// </summary>
/// <remarks>
/// <para>
/// One entry per run threads the run's job to its task: the claim fixes which side owns it at a race between the queue's worker and a removal, the job arrives once it is attached, and the cancellation crosses the threads.
/// </para>
/// <para>
/// The exit codes are a contract: 0 when the run passed, 1 when it failed by its own account, 3 when it could not start.
/// A user cancellation ends with 130, and a run that broke off by an unexpected exception with 5.
/// </para>
/// </remarks>
internal sealed class HeadlessRunDispatch(ITriggeredRunSteps steps, CliConsole console) : IRunDispatch
{
    /// <summary>
    /// Ordinal keys: run ids are compared exactly, with no culture or case folding.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.Ordinal);

    /// <summary>
    /// Hands the run its job and returns the task that completes with its exit code.
    /// </summary>
    /// <param name="run">The run the trigger started.</param>
    /// <param name="job">The job that drives the run.</param>
    /// <param name="stop">Cancels the run once it is asked for.</param>
    /// <returns>The run's exit code.</returns>
    public Task<int> AddAsync(Run run, HeadlessRunJob job, CancellationToken stop)
    {
        // The entry may already exist if DispatchAsync reached it first; either side creates it
        // and both share the same one.
        Entry entry = EntryOf(run);
        entry.Attach(job, stop);
        // The adapter waits on Exit, which only End completes, whether from a drive or from
        // TryForget.
        return entry.Exit.Task;
    }

    /// <summary>
    /// Releases a removed run's entry while it has no driver.
    /// </summary>
    /// <remarks>
    /// The entry is forgotten only while no drive has claimed it; the waiting adapter then gets the given exit code.
    /// </remarks>
    public bool TryForget(Run run, int exitCode)
    {
        // Losing the claim means the worker already drives the run, and its own End answers the
        // adapter.
        if (!_entries.TryGetValue(run.RunId, out Entry? entry) || !entry.TryClaimForget())
        {
            return false; // Unknown or claimed by the worker: the drive ends the entry.
        }

        // Remove before End so a later EntryOf does not pick up the ended entry with its disposed
        // token source.
        _entries.TryRemove(run.RunId, out _);
        entry.End(exitCode);
        return true;
    }

    /// <summary>
    /// Waits for the run's job, drives it and settles the run with its outcome.
    /// </summary>
    public async Task DispatchAsync(Run run)
    {
        Entry entry = EntryOf(run);
        // The claim must come before waiting for the job: a removal that wins it has already ended
        // the entry, and waiting then would never finish.
        if (!entry.TryClaimDrive())
        {
            return; // A removal claimed the slot first: the waiting adapter already finished with its exit code.
        }

        // The worker may get here before AddAsync attaches the job; this await bridges that race.
        HeadlessRunJob job = await entry.Job.Task.ConfigureAwait(false);
        // A run ended before its drive began counts as cancelled, so it gets 130 without being
        // driven.
        int exitCode = run.IsEnded ? 130 : await DriveAsync(entry, job, run).ConfigureAwait(false);
        // Settle before End, so the run's outcome is recorded by the time the waiting adapter sees
        // the exit code.
        Settle(run, exitCode);
        _entries.TryRemove(run.RunId, out _);
        entry.End(exitCode);
    }

    /// <summary>
    /// Stops one run in place: a user cancellation, or stopping the command alongside all others.
    /// </summary>
    public Task CancelAsync(Run run)
    {
        // An unknown run has already ended or never started; cancelling it does nothing.
        if (_entries.TryGetValue(run.RunId, out Entry? entry))
        {
            entry.RequestCancel();
        }

        return Task.CompletedTask;
    }

    private Entry EntryOf(Run run) => _entries.GetOrAdd(run.RunId, static _ => new Entry());

    /// <summary>
    /// Drives one run's task and maps what could not happen to the exit code the contract gives it.
    /// </summary>
    /// <remarks>
    /// A run whose files cannot be written or whose configuration is broken is an invalid invocation: 3 instead of 1, so a pipeline can tell a run that failed from one that never ran.
    /// Anything else that made the run break off by an unexpected exception is an operational failure: 5, apart from 1, by the same rule.
    /// </remarks>
    private async Task<int> DriveAsync(Entry entry, HeadlessRunJob job, Run run)
    {
        try
        {
            // Cancellation arrives through the entry's token, which both the caller's stop and
            // CancelAsync trip.
            return await steps.DriveAsync(job, run, entry.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // 130 follows the shell convention for an interrupt, so a pipeline treats it as
            // stopped, not failed.
            return 130;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            console.Error($"Cannot write the run's files: {exception.Message}");
            return 3;
        }
        catch (Exception exception) when (exception is CliConfigException or BridaVan.Configuration.ConfigException)
        {
            console.Error(exception.Message);
            return 3;
        }
        catch (Exception exception) when (Boundary.Tolerates(exception))
        {
            console.Error($"The run broke off: {exception.Message}");
            return 5;
        }
    }

    /// <summary>
    /// Ends the run with the outcome of its exit code, unless it has already ended.
    /// </summary>
    private static void Settle(Run run, int exitCode)
    {
        if (run.IsEnded)
        {
            return; // Already ended.
        }

        // 130 is the only code mapped to a cancellation; every other code completes the run,
        // passing only on 0.
        if (exitCode == 130)
        {
            run.MarkCanceled("Stopped by the operator.");
            return;
        }

        run.Complete(exitCode == 0, HeadlessTriggerRuns.OutcomeOf(exitCode), exitCode != 0);
    }

    /// <summary>
    /// One run's link between the queue's worker and its waiting adapter.
    /// </summary>
    private sealed class Entry
    {
        private readonly object _gate = new();
        private readonly CancellationTokenSource _cancel = new();
        private CancellationTokenRegistration _onStop;
        private Phase _phase;

        /// <summary>Completed once the job is attached.</summary>
        public TaskCompletionSource<HeadlessRunJob> Job { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>Completed with the run's exit code once the entry ends.</summary>
        public TaskCompletionSource<int> Exit { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>Asked for by the run's stop or a user cancellation.</summary>
        public CancellationToken Token => _cancel.Token;

        /// <summary>Registers the stop to cancel the run and hands over the job.</summary>
        public void Attach(HeadlessRunJob job, CancellationToken stop)
        {
            lock (_gate)
            {
                // Registered under the gate so End cannot dispose the source between the check and
                // the registration.
                _onStop = stop.Register(RequestCancel);
            }

            // Set outside the lock: continuations run asynchronously, and TrySetResult tolerates a
            // second attach.
            Job.TrySetResult(job);
        }

        /// <summary>Claims the run for the worker: once the claim is won, only <see cref="End" /> answers the waiting adapter.</summary>
        public bool TryClaimDrive() => Claim(Phase.Driven);

        /// <summary>Claims the run for a removal while no drive has begun.</summary>
        public bool TryClaimForget() => Claim(Phase.Forgotten);

        private bool Claim(Phase next)
        {
            lock (_gate)
            {
                // Only the first claim from Waiting wins; drive and forget are mutually exclusive,
                // and an ended entry refuses both.
                if (_phase != Phase.Waiting)
                {
                    return false;
                }

                _phase = next;
                return true;
            }
        }

        /// <summary>Asks the run to break off; a no-op once the entry has ended, so a disposed source is never cancelled.</summary>
        public void RequestCancel()
        {
            lock (_gate)
            {
                if (_phase != Phase.Ended)
                {
                    _cancel.Cancel();
                }
            }
        }

        /// <summary>Releases the entry once its exit code is known and hands that code to the waiting adapter.</summary>
        public void End(int exitCode)
        {
            lock (_gate)
            {
                // Ended is set before disposing, under the same gate that RequestCancel checks, so
                // no cancel reaches a disposed source.
                _phase = Phase.Ended;
                _onStop.Dispose();
                _cancel.Dispose();
            }

            // Completed outside the lock so the adapter's continuation never runs while the gate
            // is held.
            Exit.TrySetResult(exitCode);
        }

        private enum Phase
        {
            Waiting,
            Driven,
            Forgotten,
            Ended,
        }
    }
}
