using BridaVan.Messages;
using BridaVan.Models;

namespace BridaVan.Operations.Run.Engine.Dreaming;

// A proposal's target — which knowledge store a dream edit goes to.
public enum ProposalTarget
{
    Rules,
    Ui,
    Setup,
    Teardown,
    Procedure,
    TestDefinition
}

// What a run left behind for reflection: its test, its folder and what was observed in it.
public sealed record RunReflection(string TestName, string RunFolder, IReadOnlyList<Observation> Observations);

public enum ObservationKind
{
    Worked,
    Loop,
    Obstacle,
    Recovery
}

public enum EditKind
{
    Append,
    Refine
}

public enum EditOutcome
{
    Pending,
    Helped,
    Hurt,
    Inconclusive
}

public enum DreamAdvisoryCategory
{
    Tool,
    Sdk,
    Infrastructure,
    Other
}

public sealed record Observation(ObservationKind Kind, string Text, string Receipt, string SourceRun);

/// <summary>
/// Wraps another provider and totals the usage reported by every completion it passes through, so a
/// consumer can be charged for a whole session.
/// </summary>
public sealed class UsageTrackingVlmProvider(IVlmProvider inner, string consumer) : IVlmProvider
{
    private readonly IVlmProvider _inner = inner;

    /// <summary>
    /// Starts at zero and only grows; nothing here resets it, so one instance totals everything it
    /// has served.
    /// </summary>
    public Usage Total { get; private set; } = Usage.Zero;

    public string Consumer { get; } = consumer;

    public string ModelId => _inner.ModelId;

    /// <summary>
    /// The inner message is returned unchanged; a message with no usage adds nothing to the total.
    /// </summary>
    public async Task<Message> CreateMessageAsync(CreateMessageRequest request, CancellationToken cancellationToken = default)
    {
        var message = await _inner.CreateMessageAsync(request, cancellationToken).ConfigureAwait(false);
        var usage = message.Usage;
        if (usage is not null)
        {
            Total += usage; // a tool-use round is several completions; every one is counted, not just the last
        }
        return message;
    }
}
