using System.Linq;
using BridaVan.Messages;

namespace BridaVan.Caching;

internal static class CacheHints
{
    public const string NoTrajectory =
        """
        <NO_CACHED_TRAJECTORY>
        No cached trajectory exists for this test case yet, so there is nothing to replay. Accomplish the goal normally; your actions are being recorded so they can be replayed on future runs.
        </NO_CACHED_TRAJECTORY>
        """;

    public static string ForTrajectory(string trajectoryPath, CacheFile cacheFile)
    {
        var parameters = cacheFile.CacheParameters;
        string parameterSection;
        string exampleCall;

        if (parameters.Count > 0)
        {
            var list = string.Join("\n", parameters.Select(p => $"  - {p.Key}: {p.Value}"));
            parameterSection = $"This trajectory requires the following parameters (provide values for ALL of them):\n{list}";

            var namesAsSpeakerContext = string.Join(", ", parameters.Keys.Select(name => $"'{name}': '<value>'"));
            // Doubled braces print literal braces, so with keys a and b the dict reads {'a':
            // '<value>', 'b': '<value>'}.
            exampleCall = $"switch_speaker(speaker_name='CacheExecutor', speaker_context={{'trajectory_file': '{trajectoryPath}', 'parameter_values': {{{namesAsSpeakerContext}}}}})";
        }
        else
        {
            parameterSection = "This trajectory requires no parameters.";
            exampleCall = $"switch_speaker(speaker_name='CacheExecutor', speaker_context={{'trajectory_file': '{trajectoryPath}'}})";
        }

        // An invalid trajectory is still offered, and the note with its reason follows the example
        // call.
        var invalidNote = cacheFile.Metadata.IsValid
            ? string.Empty
            : $"\nNOTE: This cached trajectory is currently marked INVALID (reason: {cacheFile.Metadata.InvalidationReason}). It may not replay correctly; execute with caution and verify the result carefully.";

        return $"""
        <CACHED_TRAJECTORY_AVAILABLE>
        A cached trajectory for this test case is available and should be used to fast-forward execution instead of performing the steps manually.
        - trajectory_file: {trajectoryPath}
        {parameterSection}
        Before taking any other action, switch to the CacheExecutor speaker using the switch_speaker tool, for example:
        {exampleCall}{invalidNote}
        </CACHED_TRAJECTORY_AVAILABLE>
        """;
    }

    /// <summary>
    /// Only the first user message gets the hint. With no user message the input is returned as is.
    /// Otherwise a new list is returned and the input list is left unmodified.
    /// </summary>
    public static IReadOnlyList<Message> AppendToFirstUserMessage(IReadOnlyList<Message> messages, string hint)
    {
        var index = -1;
        for (var i = 0; i < messages.Count; i++)
        {
            if (messages[i].Role == MessageRole.User)
            {
                index = i;
                break;
            }
        }

        if (index < 0)
            return messages;

        var original = messages[index];
        // The hint is added as the last text block, after the existing content.
        var updated = original with
        {
            Content =
            [
                .. original.Content,
                new TextBlock { Text = hint },
            ],
        };

        var list = messages.ToList();
        list[index] = updated;
        return list;
    }
}
