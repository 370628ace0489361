using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.Shared;
using BridaVan.TestCenter.Services;

namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>
///     Commits trigger state while holding the trigger lease, fires triggers and records what
///     each fire produced.
/// </summary>
public sealed class TriggerFirer(ProjectTriggers binder, ITriggerRunStarter starter,
    TriggerSelection? selection = null)
{
    public TriggerSelection Selection { get; } = selection ?? TriggerSelection.All;

    public const string PersistFailedOutcome =
        "skipped — trigger state could not be saved, so it did not fire; retrying next tick";

    /// <summary>
    /// Returns true only when the replacement is in memory and saved. Fails without change when the
    /// lease isn't held here, the starter can't run the trigger, or the snapshot is no longer
    /// current.
    /// </summary>
    public async Task<bool> CommitAsync(Trigger snapshot, Trigger observed)
    {
        if (!binder.Lease.HeldHere || !starter.CanRun(snapshot))
        {
            return false;
        }

        if (!binder.TryReplace(snapshot, observed))
        {
            return false;
        }

        if (await SaveQuietAsync())
        {
            return true;
        }

        // Not durable, so it didn't happen: put the snapshot back and let the next tick fire
        // afresh.
        binder.TryReplace(observed, snapshot);
        // The failed save is recorded against the restored snapshot so the skip is visible.
        binder.RecordOutcome(snapshot.Id, PersistFailedOutcome);
        return false;
    }

    private readonly object _recordingGate = new();
    private Task _recording = Task.CompletedTask;

    public Action<string> Log { get; init; } = Console.WriteLine;
    public Action<string> LogFailure { get; init; } = Console.WriteLine;

    /// <summary>
    ///     Runs a trigger's fires and records what happened. When the starter queues runs, the
    ///     caller is not held waiting for them; the pending record is tracked instead, so
    ///     WhenRecordedAsync can await it.
    /// </summary>
    public Task FireAsync(Trigger trigger, string? projectRoot, string? provenance)
    {
        if (!starter.Queues)
        {
            return RunAndRecordAsync(trigger, projectRoot, provenance);
        }

        Task recording = RecordQueuedAsync(trigger, projectRoot, provenance);
        lock (_recordingGate)
        {
            // Chained under the gate so concurrent fires all fold into the one task
            // WhenRecordedAsync returns.
            _recording = Task.WhenAll(_recording, recording);
        }

        // Queued fires return at once; a failure surfaces only as a recorded outcome, never to the
        // poller.
        return Task.CompletedTask;
    }

    /// <summary>Completes once every queued record has landed. Callers about to end a context
    /// await this; nothing on a tick path should.</summary>
    public Task WhenRecordedAsync()
    {
        lock (_recordingGate)
        {
            return _recording;
        }
    }

    private async Task RunAndRecordAsync(Trigger trigger, string? projectRoot, string? provenance)
    {
        // Only the non-null project root passed by pollers is expected here.
        var fan = TriggeredRuns.Of(trigger, projectRoot!, provenance);
        var outcome = fan.Problem is { } problem
            ? $"skipped — {problem}"
            : await starter.RunAsync(trigger, fan.Runs);
        // If the lease moved away while the run was starting, the new holder owns the state, so
        // nothing is recorded.
        if (!binder.Lease.HeldHere)
        {
            return;
        }

        // Provenance, when there is one, leads the recorded outcome.
        binder.RecordOutcome(trigger.Id, provenance is null ? outcome : provenance + " → " + outcome);
        await SaveQuietAsync();
    }

    private async Task RecordQueuedAsync(Trigger trigger, string? projectRoot, string? provenance)
    {
        try
        {
            await RunAndRecordAsync(trigger, projectRoot, provenance);
        }
        catch (Exception exception) when (Boundary.Tolerates(exception))
        {
            // Queued recording has no caller to throw to, so a tolerated failure is recorded as a
            // skip instead.
            binder.RecordOutcome(trigger.Id, "skipped — the run could not be started: " + exception.Message);
            await SaveQuietAsync();
        }
    }

    /// <summary>Records an outcome only when it differs from the trigger's last one.</summary>
    public async Task RecordIfChangedAsync(Trigger trigger, string outcome)
    {
        // Skipping an unchanged outcome avoids a save on every tick that repeats it.
        if (!binder.Lease.HeldHere || string.Equals(trigger.LastOutcome, outcome, StringComparison.Ordinal))
        {
            return;
        }

        binder.RecordOutcome(trigger.Id, outcome);
        await SaveQuietAsync();
    }

    /// <returns>true when the state was written out — the commit's durability fact.</returns>
    private async Task<bool> SaveQuietAsync()
    {
        try
        {
            await binder.SaveStateAsync();
            return true;
        }
        catch (Exception exception) when (Boundary.Tolerates(exception))
        {
            LogFailure($"[Triggers] Couldn't persist triggers: {exception.Message}");
            return false;
        }
    }
}
