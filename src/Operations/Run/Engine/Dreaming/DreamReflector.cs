using System.Text;
using System.Text.Json;

using BridaVan.Messages;
using BridaVan.Models;

namespace BridaVan.Operations.Run.Engine.Dreaming;

/// <summary>
/// The reflection stage: reads one recorded run — its transcript, outcome,
/// and issues — and labels its worth-remembering moments. The observations it returns
/// are what the dream proposal step mines.
/// </summary>
public sealed class DreamReflector
{
    public const string SystemPrompt = """
        You are the Reflection stage of a Dreaming pipeline for an agentic UI-testing tool. You read ONE test run (its conversation and pass/fail outcome) and extract a few concrete observations that might matter later — you do NOT propose changes here.
        Label each observation with a kind:
        - "worked": a decision or approach that clearly worked
        - "loop": a loop or repetition that wasted time
        - "obstacle": an obstacle or failure that got in the way
        - "recovery": a recovery that got the run back on track
        Ground every observation in what actually happened and give it a short receipt (the step, phase, or moment it came from). Note only things that genuinely mattered; an empty list is fine for an unremarkable run.
        Respond with ONLY a JSON array of objects, each: {"kind":"worked"|"loop"|"obstacle"|"recovery","text":string,"receipt":string}.
        """;

    /// <summary>
    /// Caps the reply; a reply truncated mid-array fails to parse and yields no observations.
    /// </summary>
    private const int MaxOutputTokens = 2048;

    public async Task<RunReflection> ReflectAsync(
        string testName,
        DreamRunEvidence evidence,
        IVlmProvider provider,
        CancellationToken cancellationToken = default)
    {
        var request = new CreateMessageRequest
        {
            Messages = [Message.User(BuildPrompt(testName, evidence))],
            System = new SystemPrompt { Prompt = SystemPrompt },
            MaxTokens = MaxOutputTokens,
        };

        var response = await provider.CreateMessageAsync(request, cancellationToken).ConfigureAwait(false);
        // Only text blocks are joined; any other content block types are ignored.
        var text = string.Concat(response.Content.OfType<TextBlock>().Select(b => b.Text));
        return new RunReflection(testName, evidence.RunFolder, Parse(text, evidence.RunFolder));
    }

    internal static string BuildPrompt(string testName, DreamRunEvidence evidence)
    {
        var prompt = new StringBuilder();
        prompt.Append("# Test: ").AppendLine(testName);
        prompt.Append("# Run ").Append(evidence.RunFolder).Append(" outcome: ").AppendLine(evidence.Status);
        if (!string.IsNullOrWhiteSpace(evidence.Issues))
        {
            prompt.AppendLine();
            prompt.AppendLine("## Issues");
            prompt.AppendLine(evidence.Issues.Trim());
        }

        prompt.AppendLine();
        prompt.AppendLine("## Conversation");
        prompt.AppendLine(evidence.Transcript.Trim());
        return prompt.ToString();
    }

    private static List<Observation> Parse(string text, string runFolder)
    {
        var observations = new List<Observation>();
        var json = ExtractJsonArray(text);
        if (json is null)
            return observations;

        JsonElement root;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Cloned so the element stays valid after the document is disposed at the end of the
            // try block.
            root = doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            // Unparseable JSON yields an empty list, the same result as an unremarkable run.
            return observations;
        }

        if (root.ValueKind != JsonValueKind.Array)
            return observations;

        foreach (var element in root.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Object)
                continue;
            var observationText = GetString(element, "text");
            // Entries without usable text are skipped rather than failing the whole reply.
            if (string.IsNullOrWhiteSpace(observationText))
                continue;
            observations.Add(new Observation(
                ParseKind(GetString(element, "kind")),
                observationText.Trim(),
                GetString(element, "receipt")?.Trim() ?? runFolder,
                runFolder));
        }

        return observations;
    }

    /// <summary>
    /// Any unknown or missing kind falls back to Obstacle, so a malformed label still keeps the
    /// observation.
    /// </summary>
    private static ObservationKind ParseKind(string? wire) => wire switch
    {
        "worked" => ObservationKind.Worked,
        "loop" => ObservationKind.Loop,
        "recovery" => ObservationKind.Recovery,
        _ => ObservationKind.Obstacle,
    };

    private static string? GetString(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Takes the first '[' through the last ']', so prose or code fences around the array are
    /// dropped; nested arrays stay whole because the outer brackets bound the slice.
    /// </summary>
    private static string? ExtractJsonArray(string text)
    {
        var start = text.IndexOf('[');
        var end = text.LastIndexOf(']');
        // Returns null when either bracket is missing or ']' precedes '[', for example a reply
        // with no array.
        return start >= 0 && end > start ? text[start..(end + 1)] : null;
    }
}
