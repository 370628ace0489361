using System.Collections.Concurrent;
using StreamJsonRpc;

namespace BridaVan.Operations.Run.Host;

/// <summary>The desktop sheets currently connected to the run host. Tells all of them, none of them by name, and a caller whose
/// connection is gone stops being one.</summary>
public sealed class RunHostCallers : IRunHostEvents
{
    readonly Lock _gate = new();
    readonly List<Caller> _callers = [];

    public int Count
    {
        get
        {
            lock (_gate) return _callers.Count;
        }
    }

    public void RunsChanged() => Post("RunsChanged", null);

    public void ConversationChanged(string runId) => Post("ConversationChanged", runId);

    public void StatusChanged() => Post("StatusChanged", null);

    internal object Add(JsonRpc rpc)
    {
        var caller = new Caller(rpc, this);
        lock (_gate)
        {
            _callers.Add(caller);
        }

        return caller;
    }

    internal void Remove(object caller)
    {
        lock (_gate)
        {
            _callers.Remove((Caller)caller);
        }
    }

    /// <summary>Hands the notification to each caller's own outbox.</summary>
    void Post(string method, string? runId)
    {
        Caller[] callers;
        lock (_gate)
        {
            // Copied under the lock so posting happens outside it and a caller removed mid-send
            // does not disturb the loop.
            callers = [.. _callers];
        }

        foreach (var caller in callers)
        {
            caller.Post(method, runId);
        }
    }

    /// <summary>One desktop's outbox: a change notification worth nothing once an identical one is already waiting, so it does
    /// not stack behind a client that is slower than the runs. Per caller rather than shared, so one slow desktop does not
    /// hold back another — and two tells to the same caller may arrive in either order.</summary>
    sealed class Caller(JsonRpc rpc, RunHostCallers owner)
    {
        readonly Lock _gate = new();
        /// <summary>
        /// A set, so an identical method and run id pair already waiting is not added again; order
        /// among waiting items is not kept.
        /// </summary>
        readonly HashSet<(string Method, string? RunId)> _waiting = [];
        bool _sending;

        public void Post(string method, string? runId)
        {
            lock (_gate)
            {
                _waiting.Add((method, runId));
                // Only one send loop per caller; a running loop will pick this item up.
                if (_sending) return;
                _sending = true;
            }

            _ = SendAsync();
        }

        bool TryTake(out (string Method, string? RunId) next)
        {
            lock (_gate)
            {
                if (_waiting.Count == 0)
                {
                    // Cleared while holding the lock, so a Post after the set empties starts a
                    // fresh loop.
                    _sending = false;
                    next = default;
                    return false;
                }

                next = _waiting.First();
                _waiting.Remove(next);
                return true;
            }
        }

        async Task SendAsync()
        {
            while (TryTake(out var next))
            {
                // A notification without a run id goes out with no arguments; with one, the run id
                // is the single argument.
                try { await rpc.NotifyAsync(next.Method, next.RunId == null ? Array.Empty<object?>() : new object?[] { next.RunId }).ConfigureAwait(false); }
                catch (Exception ex) when (ex is ConnectionLostException or ObjectDisposedException or IOException or OperationCanceledException)
                {
                    // A lost connection ends this caller: it leaves the owner and drops what it
                    // still had waiting. Other exceptions are not caught here.
                    owner.Remove(this);
                    lock (_gate)
                    {
                        _waiting.Clear();
                        _sending = false;
                        return;
                    }
                }
            }
        }
    }
}
