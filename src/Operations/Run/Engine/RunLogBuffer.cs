using System.Text.Json;
using BridaVan.Messages;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// Thread-safe, append-only list of log rows; events fire outside the lock, on the appending
/// thread.
/// </summary>
public sealed class RunLogBuffer
{
    public const string PhaseEndReasonKey = "reason";

    private readonly TimeProvider _clock;
    private readonly List<ChatMessage> _rows = new();
    private readonly object _gate = new();

    public RunLogBuffer(TimeProvider? clock = null) => _clock = clock ?? TimeProvider.System;

    public event Action? Changed;

    public event Action<ChatMessage>? RowAppended;

    public int Count
    {
        // Reading Count and then calling Since(count) misses no row, since rows are only added
        // until Release.
        get { lock (_gate) return _rows.Count; }
    }

    public IReadOnlyList<ChatMessage> Snapshot()
    {
        lock (_gate)
            return [.. _rows];
    }

    // Only the rows from a cursor on; `Count` is the next cursor.
    public IReadOnlyList<ChatMessage> Since(int from, int max = int.MaxValue)
    {
        lock (_gate)
        {
            // A negative cursor reads from the start; one past the end gives an empty list.
            var start = Math.Clamp(from, 0, _rows.Count);
            return [.. _rows.Skip(start).Take(max)];
        }
    }

    // Drops every row and the memory that held them.
    public void Release()
    {
        lock (_gate)
        {
            _rows.Clear();
            // TrimExcess returns the backing array; Clear alone would keep its capacity.
            _rows.TrimExcess();
        }
    }

    public void Append(ChatMessage row)
    {
        // A row that already has a time keeps it; only unstamped rows get the clock's local time.
        var stamped = row.At is not null ? row : row with { At = _clock.GetLocalNow() };
        lock (_gate)
            _rows.Add(stamped);
        // Raised after the lock is released, so a handler may read the buffer without deadlocking.
        RowAppended?.Invoke(stamped);
        Changed?.Invoke();
    }

    public void AddUserAct(string goal)
    {
        // The goal is wrapped in quotes as written; quotes inside the goal are not escaped.
        Append(new ChatMessage("User", JsonSerializer.SerializeToElement($"act: \"{goal}\""), Origin: "agent"));
    }

    public void AddAgentMessage(Message message)
    {
        Append(new ChatMessage(
            "AgentSpeaker",
            JsonSerializer.SerializeToElement(message, BridaVanJsonContext.Default.Message),
            Origin: "agent"
        ));
    }

    public void AddTruncationSummary(Message summary)
    {
        Append(new ChatMessage(
            "truncation",
            JsonSerializer.SerializeToElement(summary, BridaVanJsonContext.Default.Message),
            Origin: "agent"
        ));
    }

    public void AddPhase(string kind, string file)
    {
        Append(new ChatMessage(
            "phase",
            JsonSerializer.SerializeToElement(new Dictionary<string, string>
            {
                ["kind"] = kind,
                ["file"] = file,
            }),
            Origin: "run"
        ));
    }

    public void AddPhaseEnd(string kind, string file, string status, string? reason = null)
    {
        var content = new Dictionary<string, string>
        {
            ["kind"] = kind,
            ["file"] = file,
            ["status"] = status,
        };

        // Only a phase that ended with a reason carries the reason key.
        if (reason is not null)
            content[PhaseEndReasonKey] = reason;

        Append(new ChatMessage(
            "phase_end",
            JsonSerializer.SerializeToElement(content),
            Origin: "run"
        ));
    }

    // The line shown when a phase could not run.
    public static string PhaseFailure(string kind, string reason) => $"The {kind} could not run: {reason}";

    public void AddSystemPrompt(string? prompt)
    {
        // A null prompt is still added, as a JSON null content.
        Append(new ChatMessage("system_prompt", JsonSerializer.SerializeToElement(prompt), Origin: "agent"));
    }

    public void AddError(string text)
    {
        Append(new ChatMessage("error", JsonSerializer.SerializeToElement(text), Origin: "run"));
    }

    public void AddNotice(string text)
    {
        Append(new ChatMessage("notice", JsonSerializer.SerializeToElement(text), Origin: "run"));
    }

    // What the run is setting up, under the given role.
    public void AddStage(string role, string text)
    {
        Append(new ChatMessage(role, JsonSerializer.SerializeToElement(text), Origin: "run"));
    }

    public void AddSurfaceTools(string target, IReadOnlyList<string> tools)
    {
        Append(new ChatMessage(
            "surface_tools",
            JsonSerializer.SerializeToElement(tools),
            Origin: "run",
            Target: target
        ));
    }

    public void AddSurfaceRow(string role, string target, object content)
    {
        Append(new ChatMessage(role, JsonSerializer.SerializeToElement(content), Origin: "surface", Target: target));
    }

    public void AddGuidanceCheck(InFlightGuidance.GuidanceCheck check)
    {
        // A check without a verdict writes null for onTrack, message and rationale rather than
        // leaving the keys out.
        Append(new ChatMessage(
            "guidance",
            JsonSerializer.SerializeToElement(new Dictionary<string, object?>
            {
                ["step"] = check.Step,
                ["onTrack"] = check.Verdict?.OnTrack,
                ["message"] = check.Verdict?.Message,
                ["rationale"] = check.Verdict?.Rationale,
                ["error"] = check.Error,
                ["usage"] = check.Usage is null
                    ? (object?)null
                    : new Dictionary<string, object?>
                    {
                        ["input_tokens"] = check.Usage.InputTokens,
                        ["output_tokens"] = check.Usage.OutputTokens,
                        ["cache_creation_input_tokens"] = check.Usage.CacheCreationInputTokens,
                        ["cache_read_input_tokens"] = check.Usage.CacheReadInputTokens,
                    },
            }),
            Origin: "run"
        ));
    }
}
