using BridaVan.Operations.Run.Services.Runs;

namespace BridaVan.Run.Headless;

/// <summary>
/// Immutable state for the <c>ask triggers</c> long-running mode – watches every
/// enabled trigger, evaluates its folders and queues the runs it receives.
/// </summary>
internal sealed record TriggerArgs
{
    /// <summary>How many runs to take; <c>null</c> when not given.</summary>
    public int? Count { get; init; }

    /// <summary>The allow-list of trigger types; empty means every type.</summary>
    public IReadOnlySet<string> Types { get; init; } =
        new HashSet<string>(StringComparer.Ordinal);

    /// <summary>How received runs are queued.</summary>
    public QueueStrategy Strategy { get; init; }

    /// <summary>Evaluation fallback for connectors that only poll.</summary>
    public TimeSpan PollInterval { get; init; } = DefaultPollInterval;

    /// <summary>The poll interval used when none is given.</summary>
    public static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(30);
}
