using System;
using System.Collections.Generic;
using System.Text.Json;

namespace BridaVan.Operations.Run.Engine.Runs;

/// <summary>
/// One test's execution inside a run: its rows, its outcome, and when it ran. The segmentation is
/// read once, deterministically, straight from the persisted messages.
/// </summary>
/// <param name="File">The feature file this test ran from as logged on its <c>phase</c> row, or
/// <c>null</c> when the phase row carried no readable file name.</param>
/// <param name="Status">The <c>phase_end</c> status, or <c>null</c> when the test never finished.</param>
/// <param name="StartedAt">When the test started — the <c>phase</c> row's <c>at</c>.</param>
/// <param name="EndedAt">When the test ended, or <c>null</c> when it never finished.</param>
public sealed class TestExecutionSegment
{
    public string? File { get; init; }
    public string? Status { get; set; }
    public DateTimeOffset? StartedAt { get; init; }
    public DateTimeOffset? EndedAt { get; set; }

    public List<ChatMessage> Rows { get; } = new();
}

/// <summary>
/// Splits a run's persisted messages into one <see cref="TestExecutionSegment"/> per executed test,
/// using the <c>phase</c>/<c>phase_end</c> markers emitted around every test (kind <c>"test"</c>).
/// The marker rows themselves are consumed and never added to a segment's rows.
/// </summary>
public static class TestExecutionSegmenter
{
    /// <summary>Splits in one pass. Rows before the first test marker are folded into the first
    /// test's segment; later rows go to the segment currently open.</summary>
    public static IReadOnlyList<TestExecutionSegment> Segment(IReadOnlyList<ChatMessage> messages)
    {
        var segments = new List<TestExecutionSegment>();
        var preamble = new List<ChatMessage>();
        TestExecutionSegment? current = null;

        foreach (var message in messages)
        {
            if (IsRole(message, "phase"))
            {
                // A phase row of a non-test kind returns null, so the open segment stays current
                // and keeps collecting rows.
                current = StartSegment(message, segments, preamble) ?? current;
            }
            else if (IsRole(message, "phase_end"))
            {
                // A phase_end that arrives before any test opened has no segment to stamp and is
                // dropped.
                ApplyPhaseEnd(message, current);
            }
            else
            {
                (current?.Rows ?? preamble).Add(message);
            }
        }

        // When no test marker ever appears, the preamble rows are discarded and the result is
        // empty.
        return segments;
    }

    private static bool IsRole(ChatMessage message, string role)
    {
        return message.Role.Equals(role, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Opens a test's segment from its <c>phase</c> marker when it marks a test, folding the
    /// rows that preceded the first marker into it; returns <c>null</c> for non-test kinds.</summary>
    private static TestExecutionSegment? StartSegment(
        ChatMessage message, List<TestExecutionSegment> segments, List<ChatMessage> preamble)
    {
        var (kind, file, _) = ReadPhase(message);
        if (!IsTestPhase(kind))
        {
            return null;
        }

        var segment = new TestExecutionSegment { File = file, StartedAt = message.At };
        // Only the first segment takes the preamble, because after it opens current is never null
        // again and later rows go straight into a segment.
        if (segments.Count == 0 && preamble.Count > 0)
        {
            segment.Rows.AddRange(preamble);
        }

        // Cleared unconditionally so preamble rows can never be copied into a second segment.
        preamble.Clear();
        segments.Add(segment);
        return segment;
    }

    /// <summary>Stamps the current segment with the <c>phase_end</c> marker's verdict and end time,
    /// when it ends a test.</summary>
    private static void ApplyPhaseEnd(ChatMessage message, TestExecutionSegment? current)
    {
        var (kind, _, status) = ReadPhase(message);
        if (!IsTestPhase(kind) || current is null)
        {
            return;
        }

        // A repeated phase_end for the same test overwrites the earlier status and end time; a
        // status of null stays null.
        current.Status = status;
        current.EndedAt = message.At;
    }

    private static bool IsTestPhase(string? kind)
    {
        return string.Equals(kind, "test", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Reads a phase marker's content: <c>kind</c>, <c>file</c> and <c>status</c>, each
    /// <c>null</c> when absent.</summary>
    private static (string? Kind, string? File, string? Status) ReadPhase(ChatMessage message)
    {
        var content = message.Content;
        // A marker whose content is not a JSON object, such as a plain string, yields no kind and
        // is therefore ignored.
        if (content.ValueKind != JsonValueKind.Object)
        {
            return (null, null, null);
        }

        return (ReadString(content, "kind"), ReadString(content, "file"), ReadString(content, "status"));
    }

    private static string? ReadString(JsonElement content, string key)
    {
        // Non-string values such as numbers or null read as absent rather than throwing.
        return content.TryGetProperty(key, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;
    }
}
