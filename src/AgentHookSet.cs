using BridaVan.Internal;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BridaVan;

/// <summary>
/// The safe, ordered dispatch set an agent raises its events through. A throwing implementation
/// is contained: it never aborts a run (<see cref="Boundary.Tolerates"/>).
/// </summary>
internal sealed class AgentHookSet
{
    /// <summary>An empty set: raising on it does nothing.</summary>
    public static AgentHookSet None { get; } = new();

    private readonly IReadOnlyList<IAgentHooks> _sinks;
    private readonly ILogger _logger;

    /// <param name="sinks">The hook sinks, in registration order. Defaults to empty.</param>
    /// <param name="logger">The logger a tolerated exception is reported to. Defaults to none.</param>
    public AgentHookSet(IReadOnlyList<IAgentHooks>? sinks = null, ILogger? logger = null)
    {
        // A null list becomes empty, so Raise needs no null check and None dispatches to nobody.
        _sinks = sinks ?? [];
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>The registered sinks, in order.</summary>
    public IReadOnlyList<IAgentHooks> Sinks => _sinks;

    /// <summary>Raises one hook dispatch on every sink, containing each sink's exception.</summary>
    /// <param name="raise">The event to raise on a sink.</param>
    public void Raise(Action<IAgentHooks> raise)
    {
        // Sinks receive each event in registration order. A contained throw in one sink still lets
        // the later sinks receive the event.
        foreach (var sink in _sinks)
        {
            try
            {
                // Only tolerated exceptions and cancellations are caught. Any other exception
                // leaves Raise, and the remaining sinks miss the event.
                raise(sink);
            }
            catch (Exception ex) when (Boundary.Tolerates(ex) || ex is OperationCanceledException)
            {
                _logger.LogWarning(ex, "An agent hook of {Sink} threw; the run goes on", sink.GetType().Name);
            }
        }
    }
}
