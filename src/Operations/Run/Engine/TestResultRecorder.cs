namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// Holds what the agent recorded through <c>record_test_result</c> for the phase that is running: the engine calls
/// <see cref="Begin"/> when a phase starts and <see cref="Take"/> when it ends; the tool calls <see cref="Record"/>.
/// </summary>
public sealed class TestResultRecorder
{
    private readonly object _gate = new();
    private (string Status, string Reason)? _recorded;

    /// <summary>The name of the test or phase that is running.</summary>
    public string? Current { get; private set; }

    public void Begin(string name)
    {
        lock (_gate)
        {
            Current = name;
            _recorded = null;
        }
    }

    public void Record(string status, string reason)
    {
        lock (_gate)
            _recorded = (status, reason);
    }

    /// <summary>The recorded result, or null when none was recorded; the recorder is empty afterwards.</summary>
    public (string Status, string Reason)? Take()
    {
        lock (_gate)
        {
            var recorded = _recorded;
            _recorded = null;
            return recorded;
        }
    }
}
