using BridaVan.Messages;

namespace BridaVan.Caching;

/// <summary>
/// The textual hints exposed to the model when a test case has to be described in natural language:
/// either a cached trajectory is available to replay, or none exists yet.
/// </summary>
public static class CacheHints
{
    /// <summary>The hint used when no cached trajectory exists for a test case.</summary>
    public const string NoTrajectory = """
        <NO_CACHED_TRAJECTORY>
        No cached trajectory exists for this test case yet, so there is nothing to replay. Accomplish the goal normally; your actions are being recorded so they can be replayed on future runs.
        </NO_CACHED_TRAJECTORY>
        """;

    /// <summary>
    /// The hint to replay the cached trajectory at <paramref name="trajectoryPath"/> (as configured, i.e.
    /// without the .json extension), including the parameters to supply and the invalidation warning.
    /// </summary>
    public static string ForTrajectory(string trajectoryPath, CacheFile cacheFile)
    {
        var parameters = cacheFile.CacheParameters;
        string paramsHint;
        string switchExample;
        if (parameters.Count > 0)
        {
            // One indented "key: value" line per parameter under the requirement sentence.
            var paramsList = string.Join("\n", parameters.Select(p => $"  - {p.Key}: {p.Value}"));
            paramsHint =
                $"This trajectory requires the following parameters (provide values for ALL of them):\n{paramsList}";
            // Every parameter gets a '<value>' placeholder so the example call shows all required
            // keys.
            var exampleParams = string.Join(", ", parameters.Keys.Select(name => $"'{name}': '<value>'"));
            switchExample =
                $"switch_speaker(speaker_name='CacheExecutor', speaker_context={{'trajectory_file': '{trajectoryPath}', 'parameter_values': {{{exampleParams}}}}})";
        }
        else
        {
            paramsHint = "This trajectory requires no parameters.";
            switchExample =
                $"switch_speaker(speaker_name='CacheExecutor', speaker_context={{'trajectory_file': '{trajectoryPath}'}})";
        }

        // Invalid caches are still offered, with the stored reason appended as a caution.
        var invalidationHint = cacheFile.Metadata.IsValid
            ? ""
            : $"\nNOTE: This cached trajectory is currently marked INVALID (reason: {cacheFile.Metadata.InvalidationReason}). It may not replay correctly; execute with caution and verify the result carefully.";

        // Raw literal: indentation up to the closing quotes is stripped, and inserted values
        // appear as given.
        return $"""
            <CACHED_TRAJECTORY_AVAILABLE>
            A cached trajectory for this test case is available and should be used to fast-forward execution instead of performing the steps manually.
            - trajectory_file: {trajectoryPath}
            {paramsHint}
            Before taking any other action, switch to the CacheExecutor speaker using the switch_speaker tool, for example:
            {switchExample}{invalidationHint}
            </CACHED_TRAJECTORY_AVAILABLE>
            """;
    }

    /// <summary>Appends <paramref name="hint"/> as a text block on the first user message. Messages without a user message are returned unchanged.</summary>
    public static IReadOnlyList<Message> AppendToFirstUserMessage(IReadOnlyList<Message> messages, string hint)
    {
        var firstUser = -1;
        for (var i = 0; i < messages.Count; i++)
        {
            if (messages[i].Role == MessageRole.User)
            {
                firstUser = i;
                break;
            }
        }

        // Without a user message there is nowhere to attach the hint, so the same list instance is
        // returned.
        if (firstUser < 0) return messages;

        // The input list is left untouched; only the copy receives the rebuilt message.
        var result = messages.ToList();
        var target = messages[firstUser];
        // The hint is added after the message's existing content blocks.
        var content = target.Content.Concat(new ContentBlock[] { new TextBlock { Text = hint } }).ToArray();
        result[firstUser] = target with { Content = content };
        return result;
    }
}
