using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.Tools;

namespace BridaVan.Caching;

/// <summary>
///     Records the agent's verification result for the cache file being executed. Only shown to the
///     caching agent.
/// </summary>
public sealed class VerifyCacheExecution : Tool
{
    private readonly CacheExecutor _executor;

    /// <inheritdoc />
    public override async ValueTask<ToolResult> InvokeAsync(
        JsonObject input, CancellationToken cancellationToken = default)
    {
        // A missing success counts as false. A value that is present but not a JSON bool throws.
        var success = input["success"]?.GetValue<bool>() ?? false;
        var verificationNotes = input["verification_notes"]?.GetValue<string>() ?? "";
        await _executor.RecordVerificationAsync(success, verificationNotes, cancellationToken)
            .ConfigureAwait(false);
        return ToolResult.FromText(
            $"Cache verification reported: success={(success ? "True" : "False")}, " +
            $"notes={verificationNotes}");
    }
}

/// <summary>
///     Returns the metadata of a cache file. Only shown to the caching agent.
/// </summary>
public sealed class InspectCacheMetadata : Tool
{
    /// <inheritdoc />
    public override async ValueTask<ToolResult> InvokeAsync(
        JsonObject input, CancellationToken cancellationToken = default)
    {
        var trajectoryFile = input["trajectory_file"]?.GetValue<string>() ?? "";
        // A missing or empty trajectory_file fails this check and gets the not-found message.
        if (!File.Exists(trajectoryFile))
        {
            return ToolResult.FromText(
                $"Trajectory file not found: {trajectoryFile}\n" +
                "Use retrieve_available_trajectories_tool to see available files.");
        }

        CacheFile cacheFile;
        try
        {
            cacheFile = await CacheManager.ReadCacheFileAsync(trajectoryFile, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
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
            $"Is Valid: {(metadata.IsValid ? "True" : "False")}",
        };
        // The invalidation reason is listed only for invalid files.
        if (!metadata.IsValid)
        {
            lines.Add($"Invalidation Reason: {metadata.InvalidationReason}");
        }
        lines.Add("");
        lines.Add("--- Trajectory Info ---");
        lines.Add($"Total Steps: {cacheFile.Trajectory.Count}");
        lines.Add($"Parameters: {cacheFile.CacheParameters.Count}");
        if (cacheFile.CacheParameters.Count > 0)
        {
            lines.Add($"Parameter Names: {string.Join(", ", cacheFile.CacheParameters.Keys)}");
        }

        if (metadata.Failures.Count > 0)
        {
            lines.Add("");
            lines.Add("--- Failure History ---");
            // Failures are numbered from 1. StepIndex is printed as stored.
            for (var i = 0; i < metadata.Failures.Count; i++)
            {
                var failure = metadata.Failures[i];
                lines.Add($"Failure {i + 1}:");
                lines.Add($"  Timestamp: {FormatPythonDateTime(failure.Timestamp)}");
                lines.Add($"  Step Index: {failure.StepIndex}");
                lines.Add($"  Failure Count at Step: {failure.FailureCountAtStep}");
                lines.Add($"  Error: {failure.ErrorMessage}");
            }
        }

        return ToolResult.FromText(string.Join("\n", lines));
    }

    private static string FormatPythonDateTime(DateTimeOffset value)
    {
        // The whole-second test uses clock ticks in the value's own offset. Offsets are whole
        // minutes, so the seconds fraction matches the UTC one. The output uses a space separator
        // plus an offset, such as 09:16:30.884901+00:00 or 20:58:17+00:00.
        var format = value.Ticks % TimeSpan.TicksPerSecond == 0
            ? "yyyy-MM-dd HH:mm:sszzz"
            : "yyyy-MM-dd HH:mm:ss.ffffffzzz";
        return value.ToString(format, CultureInfo.InvariantCulture);
    }
}

/// <summary>
///     A placeholder tool that records which speaker is being used during agent loop execution. Mirrors
///     the Python SDK's <c>SwitchSpeakerTool</c>.
/// </summary>
public sealed class SwitchSpeakerTool : Tool
{
    /// <inheritdoc />
    public override ValueTask<ToolResult> InvokeAsync(
        JsonObject input, CancellationToken cancellationToken = default)
    {
        // A missing speaker_name is reported as empty quotes rather than rejected.
        var speakerName = input["speaker_name"]?.GetValue<string>() ?? "";
        return ValueTask.FromResult(ToolResult.FromText($"Switching to speaker '{speakerName}'"));
    }
}
