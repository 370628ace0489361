using BridaVan.Operations.Run.Engine;

namespace BridaVan.Run.Headless;

/// <summary>
/// Streams an operation's chat messages to a headless run's output, one line per message.
/// </summary>
/// <remarks>
/// Messages arrive from other threads, so the cursor is only moved under the gate. Whatever is
/// already there is flushed when subscribing, and the tail once more when 'Dispose' runs.
/// </remarks>
internal sealed class ConversationRowStream : IDisposable
{
    private readonly RunLogBuffer _buffer;
    private readonly TextWriter _output;
    private readonly object _gate = new();
    /// <summary>
    /// Count of messages already written; it only grows, so each message prints once.
    /// </summary>
    private int _sent;
    private bool _stopped;

    public ConversationRowStream(RunLogBuffer buffer, TextWriter output)
    {
        _buffer = buffer;
        _output = output;
        // Subscribing before the first flush means no message that arrives in between is lost; the
        // cursor stops any line being printed twice.
        _buffer.Changed += Flush;
        Flush();
    }

    private void Flush()
    {
        lock (_gate)
        {
            if (_stopped)
                return;

            foreach (var message in _buffer.Since(_sent))
            {
                _output.WriteLine(ConversationRowLine.ToLine(message));
                _sent++;
            }
        }
    }

    public void Dispose()
    {
        // Unsubscribing before the final flush means no new event starts while the tail is
        // written.
        _buffer.Changed -= Flush;
        Flush();

        // Flush is entered under the gate, so the flag is set under the gate too: once it is set,
        // no flush that started earlier can write after this point.
        lock (_gate)
        {
            _stopped = true;
        }
    }
}
