using System.Collections.Generic;
using System.Linq;
using BridaVan.Operations.Run.Engine;

namespace BridaVan.Operations.Run.Engine.Runs;

/// <summary>
/// The verdict of a finished run: whether it passed and the one-line summary a human reads first.
/// Built only from the run's own outcome (counts and the logged error), so it is deterministic.
/// </summary>
/// <param name="Success">Whether every expected test was executed and the run was green.</param>
/// <param name="Message">The one-line summary, or the logged error when there are no results at all.</param>
public sealed record RunConclusion(bool Success, string Message);

public static class RunVerdict
{
    /// <summary>The summary line when no test ran and no error was logged.</summary>
    public const string NoVerdictMessage = "No tests ran — the selection matched no test. See the execution log.";

    /// <summary>How much of the trailing logged error is carried into the summary line — a full
    /// provider message can be several hundred characters and would swallow the whole verdict.</summary>
    private const int MaxErrorLength = 200;

    /// <param name="stats">The run's counts, or <c>null</c> when there are no results at all.</param>
    /// <param name="messages">The run's messages; the logged error is taken from the last <c>error</c> one.</param>
    public static RunConclusion Conclude(RunStats stats, IReadOnlyList<ChatMessage> messages)
    {
        // Only the last error row counts, so an earlier error that a later one supersedes never
        // reaches the summary; null when no error row exists.
        var loggedError = messages.LastOrDefault(m => m.Role == "error")?.AsText();

        // A zero or negative total is treated like missing stats: the run fails and the logged
        // error, or the fixed message, becomes the whole summary.
        if (stats is null || stats.Total <= 0)
        {
            return new RunConclusion(false, loggedError ?? NoVerdictMessage);
        }

        var notReached = stats.NotReached > 0 ? $" · {stats.NotReached} not executed" : "";
        var problem = loggedError is not null ? $" · error logged: {FirstLine(loggedError)}" : "";

        // A run that is all green still fails when any test was not reached, so skipped tests can
        // never pass silently.
        return new RunConclusion(stats.AllGreen && stats.NotReached == 0, $"{stats.ToText()}{notReached}{problem}");
    }

    private static string FirstLine(string text)
    {
        // Split with a limit of two stops after the first newline, so a long multi-line error is
        // not fully split.
        var firstLine = text.Split('\n', 2)[0].Trim();
        // A line of exactly 200 characters is kept whole; longer ones become 200 characters plus
        // an ellipsis.
        return firstLine.Length <= MaxErrorLength ? firstLine : firstLine[..MaxErrorLength] + "…";
    }
}
