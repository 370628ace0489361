using System.Globalization;
using System.Text.Json.Nodes;
using BridaVan.Messages;
using BridaVan.Tools;

namespace BridaVan.Caching;

/// <summary>
/// Records an LLM judgment whether a cached trajectory execution achieved its result, and the notes justifying it.
/// </summary>
public sealed class VerifyCacheExecution : Tool
{
    readonly CacheExecutor _executor;

    public VerifyCacheExecution(CacheExecutor executor) : base(
        "verify_cache_execution",
        "Reports whether the cached trajectory just executed achieved the task, with the notes that justify the judgment.",
        new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["success"] = new JsonObject { ["type"] = "boolean", ["description"] = "Whether the cached execution achieved its result." },
                ["verification_notes"] = new JsonObject { ["type"] = "string", ["description"] = "What was checked and why the judgment holds." },
            },
            ["required"] = new JsonArray("success", "verification_notes"),
        }) => _executor = executor;

    /// <inheritdoc/>
    public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
    {
        // A missing success counts as false and missing notes as empty. A present value of another
        // JSON type throws.
        var success = input["success"]?.GetValue<bool>() ?? false;
        var verificationNotes = input["verification_notes"]?.GetValue<string>() ?? "";
        await _executor.RecordVerificationAsync(success, verificationNotes, cancellationToken).ConfigureAwait(false);
        return ToolResult.FromText($"Cache verification reported: success={success}, notes={verificationNotes}");
    }
}

/// <summary>
/// Returns the metadata of a cache file: versions, timestamps, execution statistics and recorded failures.
/// </summary>
public sealed class InspectCacheMetadata : Tool
{
    public InspectCacheMetadata() : base(
        "inspect_cache_metadata",
        "Returns the metadata of a cached trajectory file: versions, timestamps, execution statistics and recorded failures.",
        new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["trajectory_file"] = new JsonObject { ["type"] = "string", ["description"] = "Path of the trajectory file." },
            },
            ["required"] = new JsonArray("trajectory_file"),
        })
    {
    }

    /// <inheritdoc/>
    public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
    {
        // A missing path becomes empty, which File.Exists rejects, so it gets the not-found reply.
        var trajectoryFile = input["trajectory_file"]?.GetValue<string>() ?? "";
        if (!File.Exists(trajectoryFile))
            return ToolResult.FromText($"Trajectory file not found: {trajectoryFile}" +
                "\nUse retrieve_available_trajectories_tool to see available files.");

        CacheFile cacheFile;
        try
        {
            // Read errors that Internal.Boundary.Tolerates accepts become a text reply. Any other
            // exception propagates.
            cacheFile = await CacheManager.ReadCacheFileAsync(trajectoryFile, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (Internal.Boundary.Tolerates(ex))
        {
            return ToolResult.FromText($"Failed to read cache file {Path.GetFileName(trajectoryFile)}");
        }

        var metadata = cacheFile.Metadata;
        var lines = new List<string>
        {
            "=== Cache Metadata ===",
            $"File: {trajectoryFile}",
            "",
            "--- Basic Info ---",
            $"Version: {metadata.Version}",
            $"Created: {FormatPythonDateTime(metadata.CreatedAt)}",
            $"Last Executed: {(metadata.LastExecutedAt is { } lastExecuted ? FormatPythonDateTime(lastExecuted) : "Never")}",
            "",
            "--- Execution Statistics ---",
            $"Total Execution Attempts: {metadata.ExecutionAttempts}",
            $"Total Failures: {metadata.Failures.Count}",
            "",
            "--- Validity Status ---",
            $"Is Valid: {(metadata.IsValid ? "True" : "False")}"
        };
        // The reason line appears only for invalid caches.
        if (!metadata.IsValid)
            lines.Add($"Invalidation Reason: {metadata.InvalidationReason}");

        lines.Add("");
        lines.Add("--- Trajectory Info ---");
        lines.Add($"Total Steps: {cacheFile.Trajectory.Count}");
        lines.Add($"Parameters: {cacheFile.CacheParameters.Count}");
        if (cacheFile.CacheParameters.Count > 0)
            lines.Add($"Parameter Names: {string.Join(", ", cacheFile.CacheParameters.Keys)}");

        if (metadata.Failures.Count > 0)
        {
            lines.Add("");
            lines.Add("--- Failure History ---");
            for (var i = 0; i < metadata.Failures.Count; i++)
            {
                var failure = metadata.Failures[i];
                // Failures are numbered from 1 in the listing.
                lines.Add($"Failure {i + 1}:");
                lines.Add($"  Timestamp: {FormatPythonDateTime(failure.Timestamp)}");
                lines.Add($"  Step Index: {failure.StepIndex}");
                lines.Add($"  Failure Count at Step: {failure.FailureCountAtStep}");
                lines.Add($"  Error: {failure.ErrorMessage}");
            }
        }

        // Lines are joined with \n on every platform.
        return ToolResult.FromText(string.Join("\n", lines));
    }

    // renders timestamps in Python's datetime string shape (space separator, +00:00 offset)
    static string FormatPythonDateTime(DateTimeOffset value)
    {
        // Unlike the converter, this keeps the value's own offset instead of converting to UTC,
        // and zzz renders offset zero as +00:00. A time of 10:15:30.25 at offset zero prints as
        // 10:15:30.250000+00:00. A whole second drops the fraction.
        var format = value.Ticks % TimeSpan.TicksPerSecond == 0
            ? "yyyy-MM-dd HH:mm:sszzz"
            : "yyyy-MM-dd HH:mm:ss.ffffffzzz";
        return value.ToString(format, CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// Switches the agent conversation execution to another named speaker.
/// </summary>
public sealed class SwitchSpeakerTool : Tool
{
    readonly IReadOnlyList<string> _speakerNames;

    public SwitchSpeakerTool(IReadOnlyList<string> speakerNames) : base(
        "switch_speaker",
        "Hands the conversation to another speaker, for example CacheExecutor to replay a cached trajectory.",
        new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["speaker_name"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray([.. speakerNames.Select(name => (JsonNode?)name)]) },
                ["speaker_context"] = new JsonObject
                {
                    ["type"] = "object",
                    ["description"] = "What the speaker needs, e.g. {\"trajectory_file\": \"<path>\", \"parameter_values\": {...}, \"start_from_step_index\": 0}.",
                },
            },
            ["required"] = new JsonArray("speaker_name"),
        }) => _speakerNames = speakerNames;

    /// <inheritdoc/>
    public override ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
    {
        // A non-null problem becomes an error result in place of the switch message.
        var problem = Conversations.SpeakerSwitch.Problem(input, _speakerNames);
        return ValueTask.FromResult(
            problem != null
                ? ToolResult.Error(problem)
                : ToolResult.FromText($"Switching to speaker '{Conversations.SpeakerSwitch.Name(input)}'"));
    }
}
