using System.IO;
using BridaVan.DesignSystem;
using BridaVan.Operations.Run.Engine.Results;
using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.Operations.Run.Models;
using BridaVan.Operations.Run.Services.Runs;

namespace BridaVan.Operations.Run.Components.Runs;

internal static class RunDisplay
{
    public static string Name(Services.Runs.Run run)
    {
        // Falls back from label to plan to the last path segment of the target; trailing slashes
        // are trimmed first so "suites/login/" yields "login" rather than an empty name, and the
        // raw target is used when no segment remains.
        return !string.IsNullOrEmpty(run.Label)
            ? run.Label!
            : !string.IsNullOrEmpty(run.Plan)
                ? run.Plan!
                : Path.GetFileName(run.Target.TrimEnd('/', '\\')) is { Length: > 0 } file ? file : run.Target;
    }

    public static StatusTone Tone(RunStatus status)
    {
        switch (status)
        {
            case RunStatus.Queued:
                return StatusTone.Muted;
            case RunStatus.Starting:
            case RunStatus.Running:
                return StatusTone.Info;
            case RunStatus.Completed:
                return StatusTone.Success;
            case RunStatus.Failed:
                // A run that finished with failing tests is shown as a warning; only an incomplete
                // run, which did not finish, gets the danger tone.
                return StatusTone.Warning;
            case RunStatus.Rejected:
                return StatusTone.Danger;
            default:
                return StatusTone.Neutral;
        }
    }

    public static StatusTone Tone(RunStatus status, IEnumerable<TestOutcome> outcomes)
    {
        // A passed run only means it completed, so its tone comes from the worst test outcome;
        // other statuses keep their own tone.
        return status == RunStatus.Completed
            ? WorstTone(outcomes.Select(o => TestOutcomeDisplay.Tone(o)))
            : Tone(status);
    }

    public static StatusTone Tone(RunSummary run)
    {
        IReadOnlyList<OutcomeTally> tally = ConversationHeadline.Tally(run);
        // A run with no tallied outcomes is neutral rather than taking the default of WorstTone.
        return tally.Count == 0
            ? StatusTone.Neutral
            : WorstTone(tally.Select(t => TestOutcomeDisplay.Tone(t.Outcome)));
    }

    /// <summary>
    /// Returns the first tone in Severity order that occurs, e.g. {Success, Warning} gives Warning.
    /// Tones missing from Severity are ignored, and empty input yields the enum default.
    /// </summary>
    public static StatusTone WorstTone(IEnumerable<StatusTone> tones) =>
        Severity.FirstOrDefault(tones.ToHashSet().Contains);

    /// <summary>
    /// Order is most to least severe; WorstTone depends on it.
    /// </summary>
    private static readonly StatusTone[] Severity = [
        StatusTone.Danger, StatusTone.Warning, StatusTone.Neutral, StatusTone.Info, StatusTone.Success
    ];

    public static string TriggerLabel(RunSource? source) => source switch
    {
        RunSource.Scheduled => "Triggered by schedule",
        RunSource.Email => "Triggered by email",
        RunSource.FileWatch => "Triggered by a file change",
        RunSource.Telegram => "Triggered via Telegram",
        RunSource.Cli => "Started from the CLI",
        RunSource.Mcp => "Started by an AI agent through BridaVan MCP",
        _ => "Triggered manually"
    };

    public static (string Icon, string Text) TriggerBadge(RunSource? source, string? detail = null) =>
        (source switch
        {
            RunSource.Scheduled => "alarm-clock",
            RunSource.Email => "mail",
            RunSource.FileWatch => "folder-search",
            RunSource.Telegram => "send",
            RunSource.Cli => "terminal",
            RunSource.Mcp => "bot",
            _ => "mouse-pointer-click"
        }, string.IsNullOrWhiteSpace(detail) ? TriggerLabel(source) : TriggerLabel(source) + " · " + detail);

    public static (string Icon, string Text) KindBadge(string? plan) =>
        string.IsNullOrEmpty(plan) ? ("folder-tree", "Test run") : ("list-todo", "Test plan run");
}
