namespace BridaVan.Operations.Run.Host;

/// <summary>
/// Turns a run's conversation appends into at most one <see cref="IRunHostEvents.ConversationChanged"/> per interval:
/// the first append of a quiet run schedules the notification, the appends until it goes out ride along. A run's end
/// sends what is still waiting at once.
/// </summary>
internal sealed class ConversationThrottle(IRunHostEvents sink, TimeSpan interval, TimeProvider time) : IDisposable
{
    private readonly Lock _gate = new();
    private readonly Dictionary<string, ITimer> _waiting = new(StringComparer.Ordinal);
    private bool _disposed;

    public void Appended(string runId)
    {
        using (_gate.EnterScope())
        {
            if (_disposed || _waiting.ContainsKey(runId)) return;
            _waiting[runId] = time.CreateTimer(_ => Send(runId), null, interval, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>The run ended: what waits goes out now.</summary>
    public void Ended(string runId) => Send(runId);

    public void Dispose()
    {
        using (_gate.EnterScope())
        {
            _disposed = true;
            foreach (var timer in _waiting.Values) timer.Dispose();
            _waiting.Clear();
        }
    }

    private void Send(string runId)
    {
        using (_gate.EnterScope())
        {
            if (!_waiting.Remove(runId, out var timer)) return;
            timer.Dispose();
        }

        sink.ConversationChanged(runId);
    }
}
