using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using BridaVan.Internal;
using BridaVan.Messages;
using BridaVan.Models;
using Microsoft.Extensions.Logging;

namespace BridaVan.Caching;

/// <summary>
/// Identifies the values in a recorded trajectory that are genuinely dynamic (dates, IDs,
/// credentials, search terms) and turns them into <c>{{parameter}}</c> placeholders, so a
/// cached trajectory can be replayed for different concrete values.
/// </summary>
/// <remarks>
/// Two strategies are offered. <see cref="ParameterIdentificationStrategy.Model"/> runs a
/// single VLM call with a conservative prompt tuned to parameterize only recorded literals the
/// goal identifies as run-specific. <see cref="ParameterIdentificationStrategy.None"/> only
/// reports the placeholders already present. Parameter names use <c>snake_case</c>.
/// </remarks>
public static partial class CacheParameterHandler {
    // Single-character strings are almost always punctuation, quantities, or noise - not a
    // parameter worth naming.
    private const int MinCandidateLength = 2;

    // Ceiling for the identification answer.
    private const int ParameterIdentificationMaxTokens = 4096;
    /// <summary>
    /// Keys whose values drive the input device rather than carry typed text. Offering them to the
    /// model would risk turning button names or key chords into parameters. Lookups ignore case.
    /// </summary>
    private static readonly HashSet<string> InputControlKeys = new(StringComparer.OrdinalIgnoreCase) {
        "action", "button", "clicks", "coordinate", "coordinates", "count", "direction",
        "duration", "key", "keys", "scroll_amount", "scroll_direction", "start_coordinate",
        "tool", "type", "x", "y"
    };

    /// <summary>
    /// Identifies parameters in a trajectory and creates a corresponding goal with placeholders.
    /// </summary>
    /// <param name="trajectory">The tool-use steps of the recorded execution.</param>
    /// <param name="goal">The goal that was executed, if any.</param>
    /// <param name="strategy">How parameters should be identified.</param>
    /// <param name="provider">The VLM provider (required for <see cref="ParameterIdentificationStrategy.Model"/>).</param>
    /// <param name="logger">Optional logger.</param>
    /// <param name="cancellationToken">A token to cancel the model call.</param>
    /// <returns>
    /// The parameterized goal, the parameterized trajectory, and a mapping of parameter name to
    /// a human-readable description.
    /// </returns>
    public static async Task<(string? Goal, IReadOnlyList<ToolUseBlock> ParameterizedTrajectory, Dictionary<string, string> ParameterDefinitions)> IdentifyAndParameterizeAsync(
        IReadOnlyList<ToolUseBlock> trajectory,
        string? goal,
        ParameterIdentificationStrategy strategy,
        IVlmProvider? provider = null,
        ILogger? logger = null,
        CancellationToken cancellationToken = default) {
        var log = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;

        // No identification requested, or nothing to parameterize in: the trajectory passes
        // through verbatim.
        if (strategy != ParameterIdentificationStrategy.Llm ||
            trajectory.Count == 0 ||
            provider is null) {
            // Placeholders that are already present are reported with generic descriptions. This
            // keeps a cache that was parameterized earlier describable without a model call.
            var verbatimDefinitions = ExtractParameters(trajectory).ToDictionary(
                name => name,
                name => $"Parameter for {name}");
            return (goal, trajectory, verbatimDefinitions);
        }

        var definitions = await IdentifyWithModelAsync(
            trajectory, provider, log, cancellationToken).ConfigureAwait(false);

        // An empty result returns the original trajectory instance rather than a copy.
        if (definitions.Count == 0) {
            log.LogInformation("No parameters identified in the trajectory");
            return (goal, trajectory, new Dictionary<string, string>());
        }

        var parameterizedTrajectory = ReplaceValuesWithParameters(trajectory, definitions);
        var parameterizedGoal = goal is null ? null : ApplyParametersToText(goal, definitions);

        log.LogInformation("Replaced {Count} parameter value(s) in the trajectory", definitions.Count);
        return (
            parameterizedGoal,
            parameterizedTrajectory,
            definitions.ToDictionary(p => p.Name, p => p.Description, StringComparer.Ordinal));
    }

    private static async Task<IReadOnlyList<CacheParameterDefinition>> IdentifyWithModelAsync(
        IReadOnlyList<ToolUseBlock> trajectory,
        IVlmProvider provider,
        ILogger logger,
        CancellationToken cancellationToken) {
        var candidates = CollectCandidateValues(trajectory);
        if (candidates.Count == 0) {
            logger.LogInformation("No free-text values in the trajectory; skipping parameter identification");
            return [];
        }

        logger.LogInformation(
            "Evaluating {Candidates} candidate value(s) for parameterization ({Steps} step(s))",
            candidates.Count, trajectory.Count);

        // Candidates are numbered from 1 and wrapped in single quotes. The parsing step checks
        // that any value returned exactly matches one of these strings.
        var numbered = string.Join("\n", candidates.Select((value, index) => $"{index + 1}. '{value}'"));
        var prompt =
            "The following text values were entered during the recording. For each, decide whether it MUST be supplied fresh on every run " +
            "(see the instructions). Only choose values from this list, verbatim; when in doubt, leave a value out.\n\n" +
            $"Candidate values:\n{numbered}\n\n" +
            "Return only the JSON object with the parameters that qualify.";

        try {
            var response = await provider.CreateMessageAsync(new CreateMessageRequest {
                Messages = [Message.User(prompt)],
                System = new SystemPrompt {
                    Prompt =
                        """
                        You are reviewing a short list of text values that a user or agent entered during a UI automation recording. The recording will be REPLAYED VERBATIM on future runs. Your job is to decide which of these values MUST be supplied fresh on each run because replaying the recorded literal would be wrong.

                        Be conservative and precise. Parameterize a value ONLY if replaying the exact recorded literal on a later run would clearly produce a wrong, stale, or invalid result. When in doubt, DO NOT parameterize: a value left alone is replayed literally, which is the desired default. Returning an empty list is a normal and common answer.

                        Parameterize (these are genuinely run-specific / dynamic):
                        - Values relative to "now": today's date, a current timestamp, "tomorrow", etc.
                        - One-time or generated values: session IDs, tokens, OTPs, UUIDs, verification codes, or order/reference numbers created during this run
                        - A per-run identity the caller clearly varies on purpose (e.g. the specific username/email being tested) - and only when it is clearly run-specific

                        Do NOT parameterize (replay the literal):
                        - Stable text that is part of the test itself: search terms, fixed field contents, button/label text, messages, URLs that never change
                        - Values that would be identical every time this test runs
                        - Numbers, quantities, or short tokens unless they are clearly generated/dynamic
                        - Anything you are unsure about

                        For each value you DO parameterize, return:
                        - name: a snake_case identifier (e.g. "current_date", "otp_code")
                        - value: the value EXACTLY as it appears in the provided list, verbatim
                        - description: what it represents AND why it must change on each run

                        Return your analysis as a JSON object with this exact structure:
                        {
                          "parameters": [
                            {
                              "name": "current_date",
                              "value": "2025-12-11",
                              "description": "Today's date; must be the run date, not the recorded date"
                            }
                          ]
                        }

                        If nothing qualifies, return {"parameters": []}.
                        """
                },
                MaxTokens = ParameterIdentificationMaxTokens,
                Temperature = ThinkingDefaults.AcceptsSamplingParams(provider.ModelId) ? 0f : null
            }, cancellationToken).ConfigureAwait(false);

            // Only text blocks are joined, with no separator. A null content list is treated as
            // empty, so the parse step sees "" and finds no parameters.
            var text = string.Concat((response.Content ?? Array.Empty<ContentBlock>()).OfType<TextBlock>().Select(b => b.Text));
            return ParseParameterDefinitions(StripJsonCodeFence(text), candidates, logger);
        } catch (Exception ex) when (Boundary.Tolerates(ex)) {
            logger.LogWarning(ex, "Could not identify parameters with the model; recording none");
            return [];
        }
    }

    private static List<string> CollectCandidateValues(IReadOnlyList<ToolUseBlock> trajectory) {
        var candidates = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var step in trajectory) {
            CollectFromValue(step.Input, candidates, seen, keyAllowed: true);
        }

        return candidates;
    }
    private static void CollectFromValue(
        JsonNode? value,
        List<string> candidates,
        HashSet<string> seen,
        bool keyAllowed) {
        switch (value) {
            case JsonValue scalar when scalar.TryGetValue<string>(out var text):
                // Trim is used only to measure length, but the untrimmed text is what gets stored.
                // Whitespace-only or single-character strings are skipped, while " ab " is kept
                // with its spaces.
                if (keyAllowed &&
                    text.Trim().Length >= MinCandidateLength &&
                    !text.Contains("{{", StringComparison.Ordinal) && // already a parameter
                    seen.Add(text)) {
                    candidates.Add(text);
                }
                break;
            case JsonObject obj:
                foreach (var (key, child) in obj) {
                    // Once a key is excluded, everything under it stays excluded. The flag is only
                    // ANDed downward, so children of "coordinate" or "action" are never
                    // candidates, even when they are strings.
                    CollectFromValue(child, candidates, seen,
                        keyAllowed && !InputControlKeys.Contains(key));
                }

                break;
            case JsonArray array:
                foreach (var item in array) {
                    CollectFromValue(item, candidates, seen, keyAllowed);
                }

                break;
        }
    }

    private static string StripJsonCodeFence(string text) {
        // When a ```json fence is present, the first fenced block is taken. Without one, the first
        // generic ``` block is used. If the text has no fence, it is returned unchanged, so bare
        // JSON passes through.
        var blocks = text.Split("```json");
        if (blocks.Length > 1) {
            return blocks[1].Split("```")[0].Trim();
        }

        var generic = text.Split("```");
        return generic.Length > 1 ? generic[1].Split("```")[0].Trim() : text;
    }

    private static List<CacheParameterDefinition> ParseParameterDefinitions(
        string json,
        IReadOnlyCollection<string> allowedValues,
        ILogger logger) {
        if (ParseParameterArray(json, logger) is not { } entries)
            return [];

        var allowed = new HashSet<string>(allowedValues, StringComparer.Ordinal);
        var definitions = new List<CacheParameterDefinition>();
        var takenNames = new HashSet<string>(StringComparer.Ordinal);

        foreach (var definition in entries.OfType<JsonObject>().Select(ReadDefinition)) {
            if (IsUsableDefinition(definition, allowed, takenNames, logger))
                definitions.Add(definition);
        }

        return definitions;
    }

    /// <summary>
    /// Unparseable (or truncated) output records zero parameters - the caller keeps the
    /// recorded literals, which replay correctly.
    /// </summary>
    private static JsonArray? ParseParameterArray(string json, ILogger logger) {
        try {
            // Valid JSON without a "parameters" array also gives null. That means an empty object,
            // or a value that is not an array, records no parameters.
            return JsonNode.Parse(json)?["parameters"] as JsonArray;
        } catch (JsonException ex) {
            logger.LogWarning(ex, "Could not parse the parameter response as JSON; recording none");
            return null;
        }
    }

    private static CacheParameterDefinition ReadDefinition(JsonObject entry) {
        // GetValue<string> throws when "name" or "value" is not a JSON string, for example a
        // number. JsonException is caught only around parsing, not here.
        var name = entry["name"]?.GetValue<string>() ?? "";
        var value = entry["value"]?.GetValue<string>() ?? "";
        // A missing description falls back to the same wording used for verbatim definitions.
        var description = entry["description"]?.GetValue<string>() ?? $"Parameter for {name}";
        return new CacheParameterDefinition(name, value, description);
    }

    private static bool IsUsableDefinition(
        CacheParameterDefinition definition,
        HashSet<string> allowed,
        HashSet<string> takenNames,
        ILogger logger) {
        var name = definition.Name;

        if (!ParameterNamePattern().IsMatch(name)) {
            logger.LogDebug("Dropping parameter with an unusable name: {Name}", name);
            return false;
        }

        // An empty value would be replaced everywhere it matches, which is between every
        // character, so such a value is rejected before that can happen.
        if (definition.Value.Length == 0) {
            logger.LogDebug("Dropping parameter '{Name}' with an empty value", name);
            return false;
        }

        // Only values that were actually offered become parameters. This is what stops a
        // hallucinated value from silently matching nothing at replay time - the worst kind
        // of failure, because it looks like success.
        if (!allowed.Contains(definition.Value)) {
            logger.LogDebug(
                "Dropping parameter '{Name}': its value was not one of the offered candidates", name);
            return false;
        }

        // The first entry with a given name wins. Two different names with the same value both
        // survive, and the longer-first replacement then applies only the earlier-ordered one of
        // them.
        if (!takenNames.Add(name)) {
            logger.LogDebug("Dropping duplicate parameter name '{Name}'", name);
            return false;
        }

        return true;
    }

    private static List<ToolUseBlock> ReplaceValuesWithParameters(
        IReadOnlyList<ToolUseBlock> trajectory,
        IReadOnlyList<CacheParameterDefinition> parameters) =>
        trajectory.Select(step => new ToolUseBlock {
            Id = step.Id,
            Name = step.Name,
            Input = ReplaceInValue(step.Input, parameters) as JsonObject ?? [],
            CacheControl = step.CacheControl
        }).ToList();

    private static JsonNode? ReplaceInValue(
        JsonNode? value,
        IReadOnlyList<CacheParameterDefinition> parameters) {
        switch (value) {
            case JsonValue scalar when scalar.TryGetValue<string>(out var text):
                // Each string is rebuilt from scratch, even when nothing in it was replaced.
                return JsonValue.Create(ApplyParametersToText(text, parameters));
            case JsonObject obj:
                var replaced = new JsonObject();
                foreach (var (key, child) in obj) {
                    replaced[key] = ReplaceInValue(child, parameters);
                }

                return replaced;
            case JsonArray array:
                var replacedArray = new JsonArray();
                foreach (var item in array) {
                    replacedArray.Add(ReplaceInValue(item, parameters));
                }

                return replacedArray;
            default:
                // This branch covers non-string scalars, such as numbers and booleans, and null.
                // They are cloned so the copy shares no nodes with the input tree, because a
                // JsonNode can have only one parent.
                return value?.DeepClone();
        }
    }

    /// <summary>
    /// Longest value first, so no replacement of a short value corrupts a longer one that
    /// contains it.
    /// </summary>
    private static string ApplyParametersToText(
        string text,
        IReadOnlyList<CacheParameterDefinition> parameters) {
        // Sorting by length matters because values can nest: with "2025" and "2025-12-11" both
        // parameters, replacing "2025" first would leave "{{year}}-12-11", and the longer value
        // would then never match. Equal-length values keep their model order, since
        // OrderByDescending is a stable sort.
        foreach (var parameter in parameters.OrderByDescending(p => p.Value.Length)) {
            // The interpolated string "{{{{{parameter.Name}}}}}" produces "{{name}}", with one
            // brace pair escaped twice and the name in the middle. Every occurrence in the text is
            // replaced, including one inside a larger word, so a short value can also rewrite
            // unrelated text that happens to contain it.
            text = text.Replace(parameter.Value, $"{{{{{parameter.Name}}}}}", StringComparison.Ordinal);
        }

        return text;
    }

    /// <summary>
    /// Gets a list of parameters found in the trajectory's input values.
    /// </summary>
    /// <param name="trajectory">The tool-use steps to scan.</param>
    /// <returns>A set of unique parameter names.</returns>
    public static IReadOnlySet<string> ExtractParameters(IEnumerable<ToolUseBlock> trajectory) {
        var parameters = new HashSet<string>();

        foreach (var step in trajectory) {
            ExtractFromValue(step.Input, parameters);
        }

        return parameters;
    }

    /// <summary>
    /// Validates that all provided parameters are used in the trajectory.
    /// </summary>
    /// <param name="trajectory">The tool-use steps to check.</param>
    /// <param name="providedValues">The supplied parameter values, keyed by name.</param>
    /// <returns>Whether all parameters are present, plus the missing ones.</returns>
    public static (bool IsValid, IReadOnlyList<string> MissingParameters) ValidateParameters(
        IEnumerable<ToolUseBlock> trajectory,
        IReadOnlyDictionary<string, string> providedValues) {
        // Provided names that the trajectory never uses are ignored. Only placeholders with no
        // value count as missing.
        var missing = ExtractParameters(trajectory)
            .Where(name => !providedValues.ContainsKey(name))
            .ToList();

        return (missing.Count == 0, missing);
    }

    /// <summary>
    /// Substitutes parameter placeholders with concrete values in a tool use block's input.
    /// Parameters missing from <paramref name="parameterValues"/> are left as
    /// <c>{{name}}</c>.
    /// </summary>
    /// <param name="toolBlock">The step to substitute into.</param>
    /// <param name="parameterValues">Parameter name to concrete value.</param>
    /// <returns>A substituted copy; the original is untouched.</returns>
    public static ToolUseBlock SubstituteParameters(
        ToolUseBlock toolBlock,
        IReadOnlyDictionary<string, string> parameterValues) {
        // A null or non-object input becomes an empty object, so the returned block always has an
        // Input.
        if (SubstituteInValue(toolBlock.Input, parameterValues) is not JsonObject substitutedInput) {
            substitutedInput = [];
        }

        // The with-expression copies every other member of the block. Input is a newly built tree,
        // so the original block is left untouched.
        return toolBlock with {
            Input = substitutedInput
        };
    }

    private static void ExtractFromValue(JsonNode? value, HashSet<string> parameters) {
        switch (value) {
            case JsonValue scalar when scalar.TryGetValue<string>(out var text):
                foreach (Match match in CacheParameterPattern().Matches(text)) {
                    parameters.Add(match.Groups[1].Value);
                }

                break;
            case JsonObject obj:
                foreach (var (_, child) in obj) {
                    ExtractFromValue(child, parameters);
                }

                break;
            case JsonArray array:
                foreach (var item in array) {
                    ExtractFromValue(item, parameters);
                }

                break;
        }
    }

    private static JsonNode? SubstituteInValue(
        JsonNode? value,
        IReadOnlyDictionary<string, string> parameterValues) {
        switch (value) {
            case JsonValue scalar when scalar.TryGetValue<string>(out var text):
                foreach (var (name, substituted) in parameterValues) {
                    // Placeholders are rewritten in dictionary order, and a substituted value is
                    // itself searched for later names. If an earlier value contains the text
                    // "{{other}}", it can be expanded again. Names absent from the dictionary stay
                    // as "{{name}}".
                    text = text.Replace($"{{{{{name}}}}}", substituted, StringComparison.Ordinal);
                }

                return JsonValue.Create(text);
            case JsonObject obj:
                var substitutedObj = new JsonObject();
                foreach (var (key, child) in obj) {
                    substitutedObj[key] = SubstituteInValue(child, parameterValues);
                }

                return substitutedObj;
            case JsonArray array:
                var substitutedArray = new JsonArray();
                foreach (var item in array) {
                    substitutedArray.Add(SubstituteInValue(item, parameterValues));
                }

                return substitutedArray;
            default:
                return value?.DeepClone();
        }
    }

    /// <summary>
    /// This matches only names made of identifier characters inside exactly two braces, such as
    /// "{{otp_code}}". Group 1 holds the bare name.
    /// </summary>
    [GeneratedRegex(@"\{\{([a-zA-Z_][a-zA-Z0-9_]*)\}\}")]
    private static partial Regex CacheParameterPattern();

    /// <summary>
    /// Names are anchored whole-string identifiers, matching the character set the placeholder
    /// regex accepts. Any name that passes is therefore found again by ExtractParameters.
    /// </summary>
    [GeneratedRegex(@"^[a-zA-Z_][a-zA-Z0-9_]*$")]
    private static partial Regex ParameterNamePattern();

    /// <summary>
    /// One parameter the model chose to create: its name, the exact value inside the
    /// recorded literal, and a description.
    /// </summary>
    public sealed record CacheParameterDefinition(string Name, string Value, string Description);
}
