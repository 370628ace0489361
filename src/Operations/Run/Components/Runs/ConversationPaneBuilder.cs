using BridaVan.Devices.Services;
using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.Operations.Run.Services.Runs;
using Microsoft.AspNetCore.Components;

namespace BridaVan.Operations.Run.Components.Runs;

/// <summary>
/// Builds a <see cref="ConversationPaneModel">model</see> for the conversation pane, either for a run
/// watched live or for one revisited from the history. A run without messages still gets a notice text.
/// </summary>
public sealed class ConversationPaneBuilder
{
    /// <summary>Key used when no history entry is selected.</summary>
    private const string NoRunKey = "none";

    /// <summary>
    /// Supplies the devices a target needs and the last connection error for each.
    /// </summary>
    private readonly DriverService _drivers;

    private readonly DeviceStateResolver _deviceStates;

    public ConversationPaneBuilder(DriverService drivers, DeviceStateResolver deviceStates)
    {
        _drivers = drivers;
        _deviceStates = deviceStates;
    }

    /// <summary>Model for a run watched live, including one that has since ended.</summary>
    public ConversationPaneModel Live(
        Services.Runs.Run act,
        IReadOnlyList<BridaVan.Operations.Run.Models.ConversationMessage> messages,
        RunProgress progress,
        EventCallback onStop
    )
    {
        // Key is the run id, so a different run remounts the pane while updates to the same run
        // keep it.
        return new ConversationPaneModel
        {
            Key = act.RunId,
            Messages = messages,
            ProjectRoot = act.ProjectRoot,
            IsRunning = !act.IsEnded,
            Headline = ConversationHeadline.ForLive(act, progress),
            OnStop = onStop,
            StopPending = act.CancelRequested && !act.IsEnded,
            EmptyMessage = ActiveEmptyText(act)
        };
    }

    /// <summary>Model for a finished run revisited from the history.</summary>
    public static ConversationPaneModel History(
        RunSummary? selectedRun,
        IReadOnlyList<BridaVan.Operations.Run.Models.ConversationMessage> messages
    )
    {
        return new ConversationPaneModel
        {
            Key = selectedRun?.FullPath ?? NoRunKey,
            Messages = messages,
            ProjectRoot = selectedRun?.FullPath,
            IsRunning = false,
            Headline = selectedRun is null ? ConversationHeadline.None : ConversationHeadline.ForHistory(selectedRun),
            EmptyMessage = "No conversation was recorded for this run."
        };
    }

    /// <summary>
    /// One line describing how a run ended — including why it never executed, rather than a bare “FAILED”
    /// with no cause.
    /// </summary>
    public static string? Outcome(Services.Runs.Run run)
    {
        // A run with no ResultMessage gets a generic line. Statuses outside the three failure
        // kinds get null, so callers show no outcome line for them.
        return run.Status switch
        {
            RunStatus.Rejected=>run.ResultMessage ?? "This run didn't start.",
            RunStatus.Failed=>run.ResultMessage ?? "This run failed.",
            RunStatus.Canceled=>run.ResultMessage ?? "This run was canceled.",
            _=>null
        };
    }

    /// <summary>
    /// While a run is Running, the empty-pane text is a device wait notice with one line per
    /// device, joined with newlines. Any status other than Queued or Running uses the no-output
    /// text.
    /// </summary>
    private string ActiveEmptyText(Services.Runs.Run run)
    {
        switch (run.Status)
        {
            case RunStatus.Queued:
                return "Waiting for the agent to start…";
            case RunStatus.Running:
                return string.Join('\n', WaitLines(run.Request.Surface.Device));
            default:
                return "No execution output was captured.";
        }
    }

    /// <summary>
    /// One line per device the agent still has to reach: companions first, the target last.
    /// </summary>
    private IEnumerable<string> WaitLines(BridaVan.Devices.Declarations.Profile device)
    {
        // The target is filtered out of its own device list by Id and then appended, so it appears
        // exactly once and always last. For a target with two companions, the lines are companion,
        // companion, target.
        foreach (BridaVan.Devices.Declarations.Profile member in _drivers.DevicesOf(device).Where(member => member.Id != device.Id).Append(device))
        {
            // The state is resolved again each time the sequence is enumerated, so the text
            // reflects device state at the moment the notice is built. The connect error is passed
            // only when one was recorded.
            yield return DeviceDisplay.RunWaitText(member.Name, _deviceStates.Resolve(member), _drivers.LastConnectError(member.Id)?.Message);
        }
    }
}

/// <summary>Everything <c>RunConversation</c> renders for one watched run.</summary>
public sealed record ConversationPaneModel
{
    /// <summary>Rendered oldest-first.</summary>
    public required IReadOnlyList<BridaVan.Operations.Run.Models.ConversationMessage> Messages { get; init; }

    /// <summary>Root of the watched run; for a history entry, the run's own path.</summary>
    public string? ProjectRoot { get; init; }

    public bool IsRunning { get; init; }

    public required ConversationHeadline Headline { get; init; }

    /// <summary>Left unset for a run revisited from the history.</summary>
    public EventCallback OnStop { get; init; }

    /// <summary>True while a stop has been requested but the run has not ended yet.</summary>
    public bool StopPending { get; init; }

    /// <summary>Shown while <see cref="Messages">there is nothing to render yet</see>.</summary>
    public string EmptyMessage { get; init; } = string.Empty;

    /// <summary>
    /// Identifies the watched run, so the whole pane remounts when it changes.
    /// </summary>
    public required string Key { get; init; }
}

/// <summary>What the headline names itself, independent of how it is laid out.</summary>
public sealed record RunIdentity(string? Name = null, string? KindIcon = null, string? KindTooltip = null, string? Trigger = null, string? TriggerDetail = null);

/// <summary>A run's start and end times.</summary>
public sealed record RunClock(DateTimeOffset? StartedAt = null, DateTimeOffset? EndedAt = null);

/// <summary>An outcome and how many results had it.</summary>
public sealed record OutcomeTally(Engine.Results.TestOutcome Outcome, int Count);

/// <summary>A plain headline fact with an optional <see cref="Class"/> for styling.</summary>
public sealed record HeadlineFact(string Text, string? Class = null);
