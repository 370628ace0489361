namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>
/// Optional run-placement options for the queue. Strategy picks a queue policy;
/// group decisions are applied by the queue itself against active runs.
/// </summary>
public sealed record QueueOptions(
    QueueStrategy Strategy = QueueStrategy.Queue,
    string? Group = null,
    string? AgentWorkspace = null,
    string? ProjectRoot = null,
    string? RunId = null) {
    /// <summary>
    /// One shared instance is enough because the record's properties are init-only.
    /// </summary>
    public static QueueOptions Default { get; } = new();
}

/// <summary>Queue policy stable names, shared by callers that expose queue options.</summary>
public static class QueueStrategies {
    public const string Queue = "queue";
    public const string CancelRunning = "cancel-running";
    public const string CancelQueued = "cancel-queued";

    public static IReadOnlyList<string> Names { get; } = [
        Queue, CancelRunning, CancelQueued
    ];

    /// <summary>
    /// Matching is exact and case-sensitive. Null, unknown or differently cased names fall back to
    /// Queue instead of failing.
    /// </summary>
    public static QueueStrategy Parse(string? name) => name switch {
        CancelRunning => QueueStrategy.CancelRunning,
        CancelQueued => QueueStrategy.CancelQueued,
        _ => QueueStrategy.Queue
    };
}
