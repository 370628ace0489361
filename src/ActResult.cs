using BridaVan.Messages;

namespace BridaVan;

/// <summary>
/// Result of an <see cref="BridaVanClient.ActAsync"/> call.
/// </summary>
public sealed record ActResult
{
    /// <summary>
    /// Why the act loop stopped.
    /// </summary>
    public required ActStopReason StopReason { get; init; }

    /// <summary>
    /// All conversation messages from the act loop.
    /// </summary>
    public required IReadOnlyList<Message> Messages { get; init; }

    /// <summary>
    /// Token usage summed across all model steps in this act.
    /// </summary>
    public required Usage TotalUsage { get; init; }

    /// <summary>
    /// Number of model steps that ran in this act.
    /// </summary>
    public required int Steps { get; init; }

    /// <summary>
    /// Text from the trailing assistant message, or <see langword="null"/>
    /// when there is none.
    /// </summary>
    public string? FinalText { get; init; }
}
