namespace BridaVan.Operations.Run.Engine;

/// Streams a buffer's rows to a sink as they arrive: attaches to <see cref="ConversationBuffer.Changed"/>, replays
/// whatever the buffer already holds, then forwards
/// each new row in order. Fed by the buffer's events rather than polling
/// on a timer; <see cref="Dispose"/> detaches.
public sealed class ConversationFollower : IDisposable
{
    readonly ConversationBuffer _buffer;
    readonly Action<ChatMessage> _onRow;
    readonly object _gate = new();
    int _seen; // rows already delivered

    /// <param name="buffer">The conversation to follow.</param>
    /// <param name="onRow">Invoked, in order, once per row.</param>
    public ConversationFollower(ConversationBuffer buffer, Action<ChatMessage> onRow)
    {
        _buffer = buffer;
        _onRow = onRow;
        // Subscribing before catching up means no row added in between is missed; the lock and
        // _seen prevent double delivery.
        _buffer.Changed += OnChanged;
        OnChanged(); // catch up with anything already there
    }

    void OnChanged()
    {
        lock (_gate)
        {
            var snapshot = _buffer.Snapshot();
            while (_seen < snapshot.Count)
            {
                _onRow(snapshot[_seen]);
                // Counted after the callback, so a row whose callback throws is retried on the
                // next change.
                _seen++;
            }
        }
    }

    public void Dispose() => _buffer.Changed -= OnChanged;
}
