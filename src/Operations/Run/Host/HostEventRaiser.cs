using System.Collections.Concurrent;

namespace BridaVan.Operations.Run.Host;

using BridaVan.Shared;
using Boundary = BridaVan.Shared.Boundary;

using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Services.Runs;

/// <summary><para>Wires run lifecycle out to <see cref="IRunHostEvents"/>: one notification per change, debounced conversation
/// appends, what was last told about each run (so a no-op change says nothing), and a fault never reaches the queue.</para></summary>
internal sealed class HostEventRaiser : IDisposable
{
    /// <summary><para>How long one run's appends coalesce before a conversation notification goes out.</para></summary>
    public static readonly TimeSpan DefaultConversationInterval = TimeSpan.FromMilliseconds(150);

    /// <summary>
    /// Keyed by run id with ordinal comparison; holds the last state reported per run so a repeated
    /// raise with nothing new stays silent.
    /// </summary>
    readonly ConcurrentDictionary<string, RunState> told = new(StringComparer.Ordinal);
    readonly RunQueue runs;
    readonly IRunHostEvents sink;
    readonly ConversationThrottle conversations;

    public HostEventRaiser(RunQueue runs, IRunHostEvents sink, TimeSpan? conversationInterval = null)
    {
        this.runs = runs;
        this.sink = sink;
        conversations = new ConversationThrottle(sink, conversationInterval ?? DefaultConversationInterval, TimeProvider.System);
        // RunStarted and RunChanged share one handler because both only mean "compare with what
        // was told and report if different".
        runs.RunQueued += OnQueued;
        runs.RunStarted += OnRunChange;
        runs.RunChanged += OnRunChange;
        runs.RunCompleted += OnCompleted;
    }

    /// <summary>Tells the listeners that the status changed.</summary>
    public void StatusChanged() => Tell(() => sink.StatusChanged());

    public void Dispose()
    {
        runs.RunQueued -= OnQueued;
        runs.RunStarted -= OnRunChange;
        runs.RunChanged -= OnRunChange;
        runs.RunCompleted -= OnCompleted;
        conversations.Dispose();
    }

    void OnQueued(Run run)
    {
        // Each append is routed through the throttle, so a burst of rows for one run becomes a
        // single conversation notification per interval.
        run.Log.RowAdded += row => Tell(() => conversations.Appended(run.RunId));
        // Recorded before telling, so a change raised right after queueing compares against the
        // queued state instead of finding nothing.
        told[run.RunId] = RunState.Of(run);
        Tell(() => sink.RunsChanged());
    }

    void OnRunChange(Run run)
    {
        var state = RunState.Of(run);
        // A change that leaves the told state as it was is not an event.
        if (told.TryGetValue(run.RunId, out var heard) && heard == state) return;
        told[run.RunId] = state;
        Tell(() => sink.RunsChanged());
    }

    void OnCompleted(Run run)
    {
        // The final state is reported before the conversation ends, so listeners see the completed
        // status with the last append.
        OnRunChange(run);
        Tell(() => conversations.Ended(run.RunId));
    }

    /// <summary>A fault in a notification must not reach the queue that raised it.</summary>
    static void Tell(Action tell)
    {
        // Only faults that Boundary tolerates are swallowed; any other exception still propagates
        // to the raising queue.
        try { tell(); }
        catch (Exception ex) when (Boundary.Tolerates(ex)) { }
    }

    sealed record RunState(RunStatus Status, DateTimeOffset? ExecutionStartedAt, DateTimeOffset? EndedAt, bool? Success, bool CancelRequested)
    {
        public static RunState Of(Run run) => new(run.Status, run.ExecutionStartedAt, run.EndedAt, run.Success, run.CancelRequested);
    }
}
