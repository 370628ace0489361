using System;
using System.Collections.Generic;
using System.Linq;

namespace BridaVan.Operations.Run.Engine.Results;

/// <summary>
/// The vocabulary every run renders test status with — the five statuses the agent reports
/// (<c>status.json</c>), the two run-level ones (discarded / deprecated), and a lenient parse
/// that maps whatever string a status arrives with onto one of them. The pipeline summary's
/// status table consumes it for both its per-iteration cells and its totals line, so the word a
/// row reads is the word the report's total counts.
/// </summary>
public static class TestResultStatus
{
    /// <summary>
    /// The constant values are the canonical uppercase spellings. Normalize returns the uppercased
    /// input itself, so only an exact match with one of these values counts.
    /// </summary>
    public const string Passed = "PASSED";
    public const string Warning = "WARNING";
    public const string Failed = "FAILED";
    public const string Skipped = "SKIPPED";
    public const string Unclear = "UNCLEAR";
    public const string Broken = "BROKEN";
    public const string Blocked = "BLOCKED";
    public const string Discarded = "DISCARDED";
    public const string Deprecated = "DEPRECATED";

    /// <summary>All statuses rendered anywhere.</summary>
    public static IReadOnlyList<string> All { get; } =
    [
        Passed, Warning, Failed, Skipped, Unclear, Broken, Blocked, Discarded, Deprecated
    ];

    /// <summary>
    /// The statuses the agent may report (everything but the pipeline's own <c>BLOCKED</c> verdict,
    /// which marks a non-iteration cell).
    /// </summary>
    public static IReadOnlyList<string> AgentStatuses { get; } =
        [.. All.Where(s => s != Blocked)];

    /// <summary>
    /// This is an array snapshot of All, used for the membership test in Normalize. It holds the
    /// same nine values as All.
    /// </summary>
    static readonly string[] Known = All.ToArray();

    /// <summary>
    /// Maps a raw status string onto a canonical status, case-insensitively; returns <c>null</c>
    /// when it names none (the caller decides what an unparsable status renders as). <c>WARN</c>
    /// is accepted as an alias for <see cref="Warning"/>.
    /// </summary>
    public static string? Normalize(string? raw)
    {
        // Trimming and invariant uppercasing make " passed ", "Passed" and "PASSED" all resolve
        // alike. A null input stays null here and falls through to the final null return.
        var up = raw?.Trim().ToUpperInvariant();
        // The alias is checked before the membership test because "WARN" is not itself in Known.
        // For example, " warn " becomes "WARN", which maps to Warning.
        if (up == "WARN")
        {
            return Warning;
        }
        // Anything not among the nine canonical words, including an empty or whitespace-only
        // string, yields null. Deciding how that renders is left to the caller.
        return up is not null && Known.Contains(up) ? up : null;
    }

    /// <summary>
    /// Whether an iteration status resolves the test. <c>true</c> — <c>PASSED</c>, <c>FAILED</c>,
    /// <c>WARNING</c> (the test ran to completion and had something to say) and <c>SKIPPED</c>
    /// (the test resolved itself as not applicable, a clean conclusion that drives no run
    /// decision). <c>false</c> — <c>BROKEN</c>, <c>UNCLEAR</c>, <c>BLOCKED</c>: the run ended
    /// before the test could resolve. <c>null</c> — any other status.
    /// </summary>
    public static bool? IsConclusive(string? status)
        => status switch
        {
            Passed => true,
            Failed => true,
            Warning => true,
            Skipped => true,
            Broken => false,
            Unclear => false,
            Blocked => false,
            _ => null
        };

    /// <summary>
    /// Parses a byte-faithful status cell — the backward-compatibility fallback when the structured
    /// <c>status.json</c> sidecar is absent (old runs, runs predating it). Status tokens appear in
    /// several forms inside a cell ("<c>**PASSED**</c> `status.json={...}`", a bare <c>Failed</c>
    /// column), so the match is substring, lowercase and checked in the fixed precedence order the
    /// agent's own status word uses — a cell quoting two statuses resolves to the earlier one.
    ///
    /// The single implementation of that rule: the run assembler reads a fallback run's per-test
    /// row statuses with it, and the artifact store / database search each run's
    /// <c>TEST-REPORT.md</c> there. <c>warn</c> is checked before the leading <c>pass</c> of
    /// "<c>Passed with warnings</c>", so a warned cell keeps its own status.
    /// </summary>
    public static string? FromText(string? raw)
    {
        // A null cell is treated as empty text, which matches no needle and so returns null.
        // Lowercasing lets the ordinal Contains match "**PASSED**" and "Failed" alike.
        var query = (raw ?? "").Trim().ToLowerInvariant();
        // CellWords is scanned in array order, and the first needle found wins. "Passed with
        // warnings" contains "warn", which comes before "passed", so it reads as WARNING. A cell
        // quoting both "failed" and "skipped" reads as FAILED.
        foreach (var (needle, status) in CellWords)
        {
            if (query.Contains(needle, StringComparison.Ordinal))
            {
                return status;
            }
        }
        // No recognised word appears anywhere in the cell.
        return null;
    }

    /// <summary>The test did not work — <c>FAILED</c>, or a status with which the run ended before
    /// the test could resolve (<c>BROKEN</c>, <c>UNCLEAR</c>, <c>BLOCKED</c>).</summary>
    public static bool IsFailure(string status) => status == Failed || IsConclusive(status) == false;

    /// <summary>
    /// Whether a status is anything but <c>SKIPPED</c> or <c>BLOCKED</c>.
    /// The classification that feeds an environment-level guidance line.
    /// </summary>
    public static bool IsExecution(string status) => status is not (Skipped or Blocked);

    /// <summary>A resolving verdict that leaves the suite green — <c>PASSED</c> or
    /// <c>WARNING</c>. Nothing the agent is likely to die of, so it earns no guidance; the
    /// report still counts and renders it.</summary>
    public static bool IsPassing(string status) => status is Passed or Warning;

    /// <summary>
    /// The recognised words a status cell is reduced to, in precedence order: <c>warn</c> before the extremes it prefixes,
    /// the extremes before the softer conclusions, <c>blocked</c> before <c>skipped</c> (older agents spelled ended-early
    /// runs <c>SKIPPED</c>). Everything unrecognised reads as <c>null</c>.
    /// </summary>
    static readonly (string Needle, string Status)[] CellWords =
    [
        ("warn", Warning),
        ("passed", Passed),
        ("failed", Failed),
        ("unclear", Unclear),
        ("broken", Broken),
        ("blocked", Blocked),
        ("skipped", Skipped),
        ("discarded", Discarded),
        ("deprecated", Deprecated)
    ];
}
