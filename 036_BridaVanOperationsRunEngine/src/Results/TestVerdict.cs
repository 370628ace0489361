using System.Text.Json;
using System.Text.Json.Serialization;

namespace BridaVan.Operations.Run.Engine.Results;

// Status words, following the ReportPortal set (PASSED, FAILED, WARNING, BROKEN, SKIPPED,
// DISCARDED) plus DEPRECATED.
public static class TestResultStatus
{
    public const string Passed = "PASSED";
    public const string Failed = "FAILED";
    public const string Warning = "WARNING";
    public const string Broken = "BROKEN";
    public const string Skipped = "SKIPPED";
    public const string Discarded = "DISCARDED";

    // A unit that was retired in favor of a newer one.
    public const string Deprecated = "DEPRECATED";

    /// <summary>Every status word this type knows, in declaration order. Read-only on purpose:
    /// a caller must not be able to change the roster.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        Passed, Failed, Warning, Broken, Skipped, Discarded, Deprecated,
    ];

    // Derived from All so the roster and the matching cannot drift apart.
    private static readonly string[] Known = All.ToArray();

    /// Maps a raw status word (any case) to the canonical upper-case word, or null when the word
    /// isn't one this type knows. WARN is the lone synonym and maps to WARNING.
    public static string? Normalize(string? raw)
    {
        // Null input stays null through the trim and upper-casing, so Normalize returns null.
        // Whitespace around the word is ignored, and so is case, for example " warn " becomes
        // WARNING.
        var upper = raw?.Trim().ToUpperInvariant();
        // WARN is checked before the Known lookup because it isn't in the roster, so the lookup
        // alone would reject it.
        if (upper == "WARN") return Warning;
        // The comparison is ordinal and exact after upper-casing, so an empty or blank string
        // gives null.
        return upper is not null && Known.Contains(upper) ? upper : null;
    }

    /// A failed or broken test counts as a failure.
    public static bool IsFailure(string status) => status is Failed or Broken;

    /// A test that counts as having passed: an outright PASSED, or a WARNING.
    public static bool IsPassing(string status) => status is Passed or Warning;
}

/// <summary>
/// One completed unit's verdict.
/// </summary>
/// <param name="SchemaVersion">The file's schema version. A verdict whose version differs from
/// <see cref="CurrentSchemaVersion"/> is new enough that this build must not trust it.</param>
/// <param name="Test">The test's name.</param>
/// <param name="File">Absolute path of the file the unit ran.</param>
/// <param name="Status">One of the <see cref="TestResultStatus"/> words.</param>
/// <param name="Reason">The failure text, or null.</param>
public sealed record TestVerdict(
    int SchemaVersion,
    string Test,
    string File,
    string Status,
    string? Reason,
    DateTimeOffset StartedAt,
    DateTimeOffset EndedAt)
{
    /// <summary>
    /// Bump this only with a schema change, since a verdict carrying any other number is to be
    /// distrusted.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    // CamelCase property names, indented output.
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    /// <summary>Wall time the verdict covers.</summary>
    [JsonIgnore]
    public TimeSpan Duration => EndedAt - StartedAt;
}
