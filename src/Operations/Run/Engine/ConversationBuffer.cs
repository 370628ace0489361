using BridaVan.Messages;
using BridaVan.Operations.Run.Engine;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// The run's persistent conversation — append-only rows, each stamped with
/// the local time it was appended unless it already carries one.
///
/// Thread-safe — guarded by an internal lock.
/// </summary>
public sealed class ConversationBuffer
{
    private readonly System.TimeProvider _clock;

    public ConversationBuffer(System.TimeProvider? clock = null)
    {
        _clock = clock ?? System.TimeProvider.System;
    }

    private readonly List<ChatMessage> _rows = new();
    private readonly object _gate = new();

    /// <summary>
    /// Fired after every appended row.
    /// </summary>
    public event Action? Changed;

    public int Count { get { lock (_gate) return _rows.Count; } }

    /// <summary>
    /// Point-in-time copy of every accumulated row, oldest→newest.
    /// </summary>
    public IReadOnlyList<ChatMessage> Snapshot()
        { lock (_gate) return [.. _rows]; }

    /// <summary>Append a row, stamping it with the current local time when it carries none.</summary>
    public void Append(ChatMessage row)
    {
        var stamped = row.At.HasValue ? row : row with { At = _clock.GetLocalNow() };
        lock (_gate) _rows.Add(stamped);
        Changed?.Invoke();
    }

    /// <summary>
    /// Append a user turn for an act goal, rendered as <c>act: "goal"</c>.
    /// </summary>
    public void AddUserAct(string goal)
    {
        Append(new ChatMessage("User", System.Text.Json.JsonSerializer.SerializeToElement("act: \"" + goal + "\""), null, null));
    }

    /// <summary>Append a persisted <see cref="Message"/> as its own AgentSpeaker row (opaque JSON content).</summary>
    public void AddAgentMessage(BridaVan.Messages.Message message)
    {
        Append(new ChatMessage("AgentSpeaker",
            System.Text.Json.JsonSerializer.SerializeToElement(message, BridaVan.Messages.BridaVanJsonContext.Default.Message), null, null));
    }

    /// <summary>
    /// Append the truncation summary for the last act pass (opaque
    /// JSON content).
    /// </summary>
    public void AddTruncationSummary(BridaVan.Messages.Message summary)
    {
        Append(new ChatMessage("truncation",
            System.Text.Json.JsonSerializer.SerializeToElement(summary, BridaVan.Messages.BridaVanJsonContext.Default.Message), null, null));
    }

    /// <summary>A phase began; `file` may be null.</summary>
    public void AddPhase(string kind, string? file)
    {
        var content = new Dictionary<string, string?> { ["kind"] = kind, ["file"] = file };
        Append(new ChatMessage("phase", System.Text.Json.JsonSerializer.SerializeToElement(content), null, null));
    }

    /// <summary>Key of the optional `reason` entry on a failed `phase_end` row's content.</summary>
    public const string PhaseEndReasonKey = "reason";

    /// <summary>
    /// A phase that began (a <c>phase</c> row) ended; `status` tells how, and the
    /// row also carries a `reason` entry when one is given.
    /// </summary>
    public void AddPhaseEnd(string kind, string? file, string status, string? reason = null)
    {
        var content = new Dictionary<string, string?> { ["kind"] = kind, ["file"] = file, ["status"] = status };
        if (reason is not null) content[PhaseEndReasonKey] = reason;
        Append(new ChatMessage("phase_end", System.Text.Json.JsonSerializer.SerializeToElement(content), null, null));
    }

    /// <summary>
    /// The human-readable "what happened" line for a failed phase.
    /// </summary>
    public static string PhaseFailure(string kind, string reason) => $"The {kind} could not run: {reason}";

    /// <summary>
    /// The system prompt the run spawned or resumed with, persisted as its own
    /// conversation row.
    /// </summary>
    public void AddSystemPrompt(string prompt)
    {
        Append(new ChatMessage("system_prompt", System.Text.Json.JsonSerializer.SerializeToElement(prompt), null, null));
    }

    /// <summary>
    /// Append an error row.
    /// </summary>
    public void AddError(string text)
    {
        Append(new ChatMessage("error", System.Text.Json.JsonSerializer.SerializeToElement(text), null, null));
    }

    /// <summary>Append an informational notice row.</summary>
    public void AddNotice(string text)
    {
        Append(new ChatMessage("notice", System.Text.Json.JsonSerializer.SerializeToElement(text), null, null));
    }

    /// <summary>
    /// Append an in-flight guidance row as opaque JSON content: the step, the
    /// verdict's fields, any error, and the pass's API usage when reported.
    /// </summary>
    public void AddGuidanceCheck(BridaVan.Operations.Run.Engine.InFlightGuidance.GuidanceCheck check)
    {
        var content = new Dictionary<string, object?>
        {
            ["step"] = check.Step,
            ["onTrack"] = check.Verdict?.OnTrack,
            ["message"] = check.Verdict?.Message,
            ["rationale"] = check.Verdict?.Rationale,
            ["error"] = check.Error,
            ["usage"] = check.Usage is null ? null : new Dictionary<string, object?>
            {
                ["input_tokens"] = check.Usage.InputTokens,
                ["output_tokens"] = check.Usage.OutputTokens,
                ["cache_creation_input_tokens"] = check.Usage.CacheCreationInputTokens,
                ["cache_read_input_tokens"] = check.Usage.CacheReadInputTokens,
            },
        };
        Append(new ChatMessage("guidance", System.Text.Json.JsonSerializer.SerializeToElement(content), null, null));
    }
}
