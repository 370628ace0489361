namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// Owns the buffer's append event and forwards each row to RowAdded subscribers.
/// </summary>
public sealed class RunLogger
{
    // Uses the given buffer, or a fresh one when none is given.
    public RunLogger(RunLogBuffer? buffer = null)
    {
        Buffer = buffer ?? new RunLogBuffer();
        // Subscribed for the logger's lifetime and never removed, so a shared buffer keeps this
        // logger reachable.
        Buffer.RowAppended += TellSubscribers;
    }

    public RunLogBuffer Buffer { get; }

    private Action<ChatMessage>? _subscribers;
    private readonly Lock _subscribersGate = new();

    public void Notice(string text) => Buffer.AddNotice(text);

    public void Error(string text) => Buffer.AddError(text);

    public event Action<ChatMessage> RowAdded
    {
        add { using (_subscribersGate.EnterScope()) _subscribers += value; }
        remove { using (_subscribersGate.EnterScope()) _subscribers -= value; }
    }

    private void TellSubscribers(ChatMessage row)
    {
        // Reads the delegate once; subscribers added or removed during delivery take effect on the
        // next row.
        var subs = _subscribers;
        if (subs is null)
            return;
        // Each subscriber is called on its own so one throwing a tolerated exception does not hide
        // the row from the rest.
        foreach (Action<ChatMessage> subscriber in subs.GetInvocationList())
        {
            try
            {
                subscriber(row);
            }
            catch (Exception ex) when (Boundary.Tolerates(ex) || ex is OperationCanceledException)
            {
            }
        }
    }
}
