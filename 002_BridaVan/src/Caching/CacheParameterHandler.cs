using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using BridaVan.Messages;
using BridaVan.Models;
using Microsoft.Extensions.Logging;

namespace BridaVan.Caching;

/// <summary>
///     Turns a concrete tool trajectory into one safe to replay: identifies the values that must be
///     supplied fresh on each run using the VLM and replaces them with <c>{{name}}</c> placeholders.
/// </summary>
public static partial class CacheParameterHandler
{
    /// <summary>
    ///     A parameter identified in a trajectory.
    /// </summary>
    /// <param name="Name">Snake-case parameter name.</param>
    /// <param name="Value">Most recent concrete value observed in the trajectory.</param>
    /// <param name="Description">Human-readable description and why it varies between runs.</param>
    public sealed record CacheParameterDefinition(
        string Name,
        string Value,
        string Description);

    /// <summary>
    ///     <c>{{parameter_name}}</c> placeholders.
    /// </summary>
    [GeneratedRegex("\\{\\{([a-zA-Z_][a-zA-Z0-9_]*)\\}\\}")]
    private static partial Regex CacheParameterPattern();

    /// <summary>
    ///     A valid parameter name: a letter or underscore followed by letters, digits or underscores.
    /// </summary>
    [GeneratedRegex("^[a-zA-Z_][a-zA-Z0-9_]*$")]
    private static partial Regex ParameterNamePattern();

    /// <summary>
    ///     Keys (compared case-insensitively) whose values are deterministic input-control settings rather than free
    ///     text worth parameterizing.
    /// </summary>
    private static readonly HashSet<string> InputControlKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "action",
        "button",
        "clicks",
        "coordinate",
        "coordinates",
        "count",
        "direction",
        "duration",
        "key",
        "keys",
        "scroll_amount",
        "scroll_direction",
        "start_coordinate",
        "tool",
        "type",
        "x",
        "y"
    };

    /// <summary>
    /// Strings with fewer than two non-space characters are never offered to the model. This avoids
    /// very short values that would match inside unrelated text during replacement.
    /// </summary>
    private const int MinCandidateLength = 2;
    private const int ParameterIdentificationMaxTokens = 4096;

    /// <summary>
    ///     Identifies the parameters of a trajectory and replaces their values with placeholders.
    /// </summary>
    /// <param name="trajectory">Tool invocations of the recorded execution.</param>
    /// <param name="goal">The goal the trajectory performed, if known; placeholders are substituted into it too.</param>
    /// <param name="strategy">How to identify parameters.</param>
    /// <param name="provider">The provider used with <see cref="ParameterIdentificationStrategy.Dynamic" />; if absent, parameters are only extracted, not replaced.</param>
    /// <param name="logger">Optional logger for the identification step.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>
    ///     The analyzed trajectory, the (possibly rewritten) goal, and the identified parameters with their
    ///     descriptions (empty when nothing was identified or the static strategy is used).
    /// </returns>
    public static async Task<(string? Goal, IReadOnlyList<ToolUseBlock> Trajectory,
        Dictionary<string, string> Parameters)> IdentifyAndParameterizeAsync(
            IReadOnlyList<ToolUseBlock> trajectory,
            string? goal,
            ParameterIdentificationStrategy strategy,
            IVlmProvider? provider = null,
            ILogger? logger = null,
            CancellationToken cancellationToken = default)
    {
        var log = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;

        // The model is consulted only with the dynamic strategy, a non-empty trajectory and a
        // provider. In every other case the trajectory and goal are returned untouched.
        if (strategy == ParameterIdentificationStrategy.Dynamic
            && trajectory.Count > 0 && provider is not null)
        {
            var identified = await IdentifyWithModelAsync(trajectory, provider, log, cancellationToken)
                .ConfigureAwait(false);
            if (identified.Count == 0)
            {
                log.LogInformation("No parameters identified in the trajectory");
                return (goal, trajectory, new Dictionary<string, string>());
            }

            var parameterized = ReplaceValuesWithParameters(trajectory, identified);
            // The goal receives the same value-to-placeholder rewriting as the steps, so it stays
            // consistent with the parameterized trajectory.
            var parameterizedGoal = goal is null ? null : ApplyParametersToText(goal, identified);
            log.LogInformation("Replaced {Count} parameter value(s) in the trajectory", identified.Count);

            return (
                parameterizedGoal,
                parameterized,
                identified.ToDictionary(p => p.Name, p => p.Description, StringComparer.Ordinal)
            );
        }

        // Fallback path: no values are replaced. Only placeholders already present in the input
        // are reported, each with a generic description.
        var parameters = ExtractParameters(trajectory)
            .ToDictionary(name => name, name => $"Parameter for {name}");

        return (goal, trajectory, parameters);
    }

    /// <summary>
    ///     Asks the VLM which free-text values in the trajectory are run-specific and must therefore be supplied fresh on
    ///     each run. Conservative by design: the caller only parameterizes what comes back.
    /// </summary>
    private static async Task<IReadOnlyList<CacheParameterDefinition>> IdentifyWithModelAsync(
        IReadOnlyList<ToolUseBlock> trajectory,
        IVlmProvider provider,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        var candidates = CollectCandidateValues(trajectory);
        if (candidates.Count == 0)
        {
            logger.LogInformation("No free-text values in the trajectory; skipping parameter identification");
            return [];
        }

        logger.LogInformation(
            "Evaluating {Candidates} candidate value(s) for parameterization ({Steps} step(s))",
            candidates.Count, trajectory.Count);

        // Numbered, single-quoted list such as "1. 'abc'". The numbering and quotes are only for
        // the prompt; the model is told to return the bare value verbatim.
        var valueList = string.Join(
            "\n",
            candidates.Select((value, index) => $"{index + 1}. '{value}'"));

        var userPrompt =
            "The following text values were entered during the recording. For each, decide whether it MUST be "
            + "supplied fresh on every run (see the instructions). Only choose values from this list, verbatim; "
            + "when in doubt, leave a value out.\n\n"
            + $"Candidate values:\n{valueList}\n\n"
            + "Return only the JSON object with the parameters that qualify.";

        const string systemPrompt =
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
            """;

        try
        {
            var response = await provider.CreateMessageAsync(new CreateMessageRequest
                {
                    Messages = [Message.User(userPrompt)],
                    System = new SystemPrompt { Prompt = systemPrompt },
                    MaxTokens = ParameterIdentificationMaxTokens,
                    Temperature = ThinkingDefaults.AcceptsSamplingParams(provider.ModelId) ? 0.0f : null
                }, cancellationToken)
                .ConfigureAwait(false);

            // Only text blocks are concatenated; other content kinds in the response are ignored.
            // A null Content is treated as an empty answer.
            var responseText = string.Concat(
                (response.Content ?? [])
                .OfType<TextBlock>()
                .Select(block => block.Text));

            var json = StripJsonCodeFence(responseText);

            return ParseParameterDefinitions(json, candidates, logger);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Could not identify parameters with the model; recording none");
            return [];
        }
    }

    /// <summary>
    ///     Collects every free-text value in the trajectory, in first-seen order. Only string values that do not sit under
    ///     an input-control key qualify; deterministic input-control values never reach the model, so it cannot suggest
    ///     them.
    /// </summary>
    private static List<string> CollectCandidateValues(IReadOnlyList<ToolUseBlock> trajectory)
    {
        var candidates = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var step in trajectory)
            CollectFromValue(step.Input, candidates, seen, true);

        return candidates;
    }

    private static void CollectFromValue(
        JsonNode? value,
        List<string> candidates,
        HashSet<string> seen,
        bool keyAllowed)
    {
        switch (value)
        {
            // A string becomes a candidate only when no ancestor key is an input-control key, when
            // it has at least two non-whitespace-trimmed characters and contains no "{{". That
            // last rule keeps already-parameterized text from being offered again. seen.Add comes
            // last so rejected strings are never marked as seen. Duplicates are offered once, at
            // their first position.
            case JsonValue scalar
                when scalar.TryGetValue<string>(out var text)
                 && keyAllowed
                 && text.Trim().Length >= MinCandidateLength
                 && !text.Contains("{{", StringComparison.Ordinal)
                 && seen.Add(text):
                candidates.Add(text);
                break;

            case JsonObject obj:
                foreach (var (key, child) in obj)
                    CollectFromValue(child, candidates, seen, keyAllowed && !InputControlKeys.Contains(key));
                break;

            case JsonArray array:
                foreach (var child in array)
                    CollectFromValue(child, candidates, seen, keyAllowed);
                break;
        }
    }

    /// <summary>
    ///     Strips a markdown code fence around a response, if the model added one.
    /// </summary>
    private static string StripJsonCodeFence(string text)
    {
        // Prefers a "```json" fence: the text between it and the next "```" is taken. Otherwise
        // the first generic fenced block is used. With no fence at all the text passes through
        // unchanged. Anything outside the first fence is discarded.
        var jsonFenceParts = text.Split("```json");
        if (jsonFenceParts.Length > 1)
            return jsonFenceParts[1].Split("```")[0].Trim();

        var fenceParts = text.Split("```");
        return fenceParts.Length > 1
            ? fenceParts[1].Split("```")[0].Trim()
            : text;
    }

    /// <summary>
    ///     Turns the model's JSON into parameter definitions, keeping only proposals the trajectory actually supports: the
    ///     value must be one of the <paramref name="allowedValues" />, and dropping the rest keeps the model conservative.
    /// </summary>
    private static List<CacheParameterDefinition> ParseParameterDefinitions(
        string json,
        IReadOnlyCollection<string> allowedValues,
        ILogger logger)
    {
        JsonNode? root;
        try
        {
            root = JsonNode.Parse(json);
        }
        catch (JsonException ex)
        {
            logger.LogWarning(ex, "Could not parse the parameter response as JSON; recording none");
            return [];
        }

        if (root?["parameters"] is not JsonArray declared)
            return [];

        var allowed = new HashSet<string>(allowedValues, StringComparer.Ordinal);
        var parameters = new List<CacheParameterDefinition>();
        var emittedNames = new HashSet<string>(StringComparer.Ordinal);

        // Entries are checked in the order name, empty value, candidate membership, then duplicate
        // name. A duplicate is detected only among entries that passed the earlier checks, so the
        // first valid entry for a name wins. Two names with the same value both survive.
        foreach (var entry in declared.OfType<JsonObject>())
        {
            // GetValue<string> throws if the model sends a non-string here, such as a number. The
            // JsonException catch above does not cover it, so it reaches the general catch in
            // IdentifyWithModelAsync and yields no parameters at all.
            var name = entry["name"]?.GetValue<string>() ?? "";
            var literal = entry["value"]?.GetValue<string>() ?? "";
            var description = entry["description"]?.GetValue<string>() ?? $"Parameter for {name}";

            if (!ParameterNamePattern().IsMatch(name))
            {
                logger.LogDebug("Dropping parameter with an unusable name: {Name}", name);
                continue;
            }

            if (literal.Length == 0)
            {
                logger.LogDebug("Dropping parameter '{Name}' with an empty value", name);
                continue;
            }

            // The model must have picked something that was actually entered; anything else cannot be substituted.
            if (!allowed.Contains(literal))
            {
                logger.LogDebug("Dropping parameter '{Name}': its value was not one of the offered candidates", name);
                continue;
            }

            if (!emittedNames.Add(name))
            {
                logger.LogDebug("Dropping duplicate parameter name '{Name}'", name);
                continue;
            }

            parameters.Add(new CacheParameterDefinition(name, literal, description));
        }

        return parameters;
    }

    /// <summary>
    ///     Returns a copy of the trajectory in which every occurrence of an identified value is replaced by
    ///     <c>{{name}}</c>.
    /// </summary>
    private static List<ToolUseBlock> ReplaceValuesWithParameters(
        IReadOnlyList<ToolUseBlock> trajectory,
        IReadOnlyList<CacheParameterDefinition> parameters)
    {
        // Builds new blocks instead of mutating the inputs, so the caller's recorded trajectory
        // stays intact. An input that does not come back as an object is replaced by an empty
        // object.
        return trajectory.Select(step => new ToolUseBlock { Id = step.Id, Name = step.Name, Input = ReplaceInValue(step.Input, parameters) as JsonObject ?? new JsonObject(), CacheControl = step.CacheControl }).ToList();
    }

    private static JsonNode? ReplaceInValue(JsonNode? value, IReadOnlyList<CacheParameterDefinition> parameters)
    {
        switch (value)
        {
            // Only string scalars are rewritten. Numbers and booleans are deep-cloned unchanged,
            // so a numeric value is never turned into a placeholder.
            case JsonValue scalar when scalar.TryGetValue<string>(out var text):
                return JsonValue.Create(ApplyParametersToText(text, parameters));

            case JsonObject obj:
                var rewritten = new JsonObject();
                foreach (var (key, child) in obj)
                    rewritten[key] = ReplaceInValue(child, parameters);
                return rewritten;

            case JsonArray array:
                var values = new JsonArray();
                foreach (var child in array)
                    values.Add(ReplaceInValue(child, parameters));
                return values;

            default:
                // Cloning keeps the new tree free of nodes owned by the source tree. A JsonNode
                // can have only one parent, so reusing the original node would fail.
                return value?.DeepClone();
        }
    }

    /// <summary>
    ///     Replaces every occurrence of each value in the text with its <c>{{name}}</c> placeholder, longest first so that
    ///     a value which extends another is never left half-replaced.
    /// </summary>
    private static string ApplyParametersToText(string text, IReadOnlyList<CacheParameterDefinition> parameters)
    {
        // Longest value first: with values "2024-01-15" and "2024" and text "2024-01-15", the
        // ten-character value is replaced whole before the four-character one runs. In the other
        // order the text would become "{{year}}-01-15".
        foreach (var parameter in parameters.OrderByDescending(p => p.Value.Length))
        {
            text = text.Replace(
                parameter.Value,
                "{{" + parameter.Name + "}}",
                StringComparison.Ordinal);
        }

        return text;
    }

    /// <summary>
    ///     Extracts the unique parameter names found as <c>{{name}}</c> placeholders in a trajectory.
    /// </summary>
    public static IReadOnlySet<string> ExtractParameters(IEnumerable<ToolUseBlock> trajectory)
    {
        var parameters = new HashSet<string>();
        foreach (var step in trajectory)
            ExtractFromValue(step.Input, parameters);
        return parameters;
    }

    /// <summary>
    ///     Validates that every parameter found in a trajectory has a provided value.
    /// </summary>
    /// <param name="trajectory">The parameterized trajectory.</param>
    /// <param name="providedValues">Parameter values provided at replay time.</param>
    /// <returns>Whether validation passed and the list of missing parameter names.</returns>
    public static (bool IsValid, IReadOnlyList<string> MissingParameters) ValidateParameters(
        IEnumerable<ToolUseBlock> trajectory,
        IReadOnlyDictionary<string, string> providedValues)
    {
        var parameters = ExtractParameters(trajectory);
        // A name present in the dictionary counts as provided, even when its value is empty.
        var missing = parameters.Where(name => !providedValues.ContainsKey(name)).ToList();
        return (missing.Count == 0, missing);
    }

    /// <summary>
    ///     Substitutes parameter values into a tool block, replacing placeholders such as <c>{{currentDate}}</c> with the
    ///     actual runtime values.
    /// </summary>
    public static ToolUseBlock SubstituteParameters(
        ToolUseBlock toolBlock,
        IReadOnlyDictionary<string, string> parameterValues)
    {
        var substitutedInput = SubstituteInValue(toolBlock.Input, parameterValues);
        // "with" keeps Id, Name and CacheControl from the original block and swaps only Input.
        return toolBlock with { Input = substitutedInput as JsonObject ?? [] };
    }

    private static void ExtractFromValue(JsonNode? value, HashSet<string> parameters)
    {
        switch (value)
        {
            case JsonValue scalar when scalar.TryGetValue<string>(out var text):
                // Only names matching the placeholder pattern are collected, meaning a letter or
                // underscore then word characters. Text such as "{{1x}}" or "{{ a }}" is not
                // treated as a parameter.
                foreach (Match match in CacheParameterPattern().Matches(text))
                    parameters.Add(match.Groups[1].Value);
                break;

            case JsonObject obj:
                foreach (var (_, child) in obj)
                    ExtractFromValue(child, parameters);
                break;

            case JsonArray array:
                foreach (var child in array)
                    ExtractFromValue(child, parameters);
                break;
        }
    }

    /// <summary>
    /// Counterpart of ReplaceInValue for replay. Each provided value is substituted by plain
    /// ordinal replacement, so a value that itself contains a "{{other}}" placeholder may or may
    /// not be expanded, depending on dictionary enumeration order. Placeholders with no provided
    /// value stay in the text unchanged.
    /// </summary>
    private static JsonNode? SubstituteInValue(
        JsonNode? value,
        IReadOnlyDictionary<string, string> parameterValues)
    {
        switch (value)
        {
            case JsonValue scalar when scalar.TryGetValue<string>(out var text):
                var substituted = text;
                foreach (var (name, paramValue) in parameterValues)
                    substituted = substituted.Replace("{{" + name + "}}", paramValue, StringComparison.Ordinal);
                return JsonValue.Create(substituted);

            case JsonObject obj:
                var rewritten = new JsonObject();
                foreach (var (key, child) in obj)
                    rewritten[key] = SubstituteInValue(child, parameterValues);
                return rewritten;

            case JsonArray array:
                var values = new JsonArray();
                foreach (var child in array)
                    values.Add(SubstituteInValue(child, parameterValues));
                return values;

            default:
                return value?.DeepClone();
        }
    }
}
