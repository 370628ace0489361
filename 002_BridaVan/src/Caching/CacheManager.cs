using System.Text.Json;
using BridaVan.Imaging;
using BridaVan.Messages;
using BridaVan.Models;
using BridaVan.Reporting;
using BridaVan.Tools;
using Microsoft.Extensions.Logging;

namespace BridaVan.Caching;

/// <summary>
/// Creates, reads and updates cache files, and records trajectories from the messages of a conversation.
/// </summary>
public sealed class CacheManager
{
    private readonly CompositeCacheValidator _validators;
    private readonly ILogger _logger;
    private readonly IReporter? _reporter;

    private bool _recording;
    private string _cacheDir = "";
    private string? _goal;
    private ToolCollection _toolbox = null!;
    private List<ToolUseBlock> _toolBlocks = new();
    private string _fileName = "";
    private Usage _accumulatedUsage = Usage.Zero;
    private bool _wasCachedExecution;
    private CacheWritingOptions _writingOptions = new();
    private IVlmProvider? _parameterProvider;

    public CacheManager(
        IReadOnlyList<ICacheValidator>? validators = null,
        ILogger? logger = null,
        IReporter? reporter = null)
    {
        // These defaults apply only when no list is passed; an empty list is kept as is and yields
        // no validators.
        _validators = new CompositeCacheValidator(validators ?? new ICacheValidator[]
        {
            new StepFailureCountValidator(3),
            new TotalFailureRateValidator(10, 0.5),
            new StaleCacheValidator(30),
        });
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        _reporter = reporter;
    }

    public void SetToolbox(ToolCollection toolbox) => _toolbox = toolbox;

    /// <summary>
    /// Attempts and the timestamp are updated even on success; a failure is stored only when
    /// failureInfo is supplied.
    /// </summary>
    public static void RecordExecutionAttempt(CacheFile cacheFile, bool success, CacheFailure? failureInfo = null)
    {
        cacheFile.Metadata.ExecutionAttempts++;
        cacheFile.Metadata.LastExecutedAt = DateTimeOffset.UtcNow;
        if (!success && failureInfo is not null)
        {
            cacheFile.Metadata.Failures.Add(failureInfo);
        }
    }

    public static void RecordStepFailure(CacheFile cacheFile, int stepIndex, string errorMessage)
    {
        // FailureCountAtStep includes this failure, so two earlier failures at step 4 give 3.
        var failureCountAtStep = cacheFile.Metadata.Failures.Count(f => f.StepIndex == stepIndex);
        cacheFile.Metadata.Failures.Add(new CacheFailure
        {
            Timestamp = DateTimeOffset.UtcNow,
            StepIndex = stepIndex,
            ErrorMessage = errorMessage,
            FailureCountAtStep = failureCountAtStep + 1,
        });
    }

    public (bool ShouldInvalidate, string? Reason) ShouldInvalidate(CacheFile cacheFile, int? stepIndex = null)
        => _validators.ShouldInvalidate(cacheFile, stepIndex);

    public void InvalidateCache(CacheFile cacheFile, string reason)
    {
        cacheFile.Metadata.IsValid = false;
        cacheFile.Metadata.InvalidationReason = reason;
        CacheReporting.Report(_reporter, _logger, "Cache invalidated.", LogLevel.Warning, reason);
    }

    public static void MarkCacheValid(CacheFile cacheFile)
    {
        cacheFile.Metadata.IsValid = true;
        cacheFile.Metadata.InvalidationReason = null;
    }

    public static int GetFailureCountForStep(CacheFile cacheFile, int stepIndex)
        => cacheFile.Metadata.Failures.Count(f => f.StepIndex == stepIndex);

    public async Task UpdateMetadataOnFailureAsync(
        CacheFile cacheFile, string cacheFilePath, int stepIndex, string errorMessage,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // No failureInfo here, so the only failure entry added comes from RecordStepFailure
            // and is not counted twice.
            RecordExecutionAttempt(cacheFile, false);
            RecordStepFailure(cacheFile, stepIndex, errorMessage);
            // Validators run after the new failure is appended so it counts toward the limits.
            var (shouldInvalidate, reason) = ShouldInvalidate(cacheFile, stepIndex);
            if (shouldInvalidate && reason is not null) InvalidateCache(cacheFile, reason);
            // Written even when not invalidated, so the attempt and failure persist.
            await WriteCacheFileAsync(cacheFile, cacheFilePath, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update cache metadata");
        }
    }

    public async Task UpdateMetadataOnCompletionAsync(
        CacheFile cacheFile, string cacheFilePath, bool success, CancellationToken cancellationToken = default)
    {
        try
        {
            RecordExecutionAttempt(cacheFile, success);
            await WriteCacheFileAsync(cacheFile, cacheFilePath, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update cache metadata");
        }
    }

    public static async Task<CacheFile> ReadCacheFileAsync(
        string cacheFilePath, CancellationToken cancellationToken = default)
    {
        var json = await File.ReadAllTextAsync(cacheFilePath, cancellationToken).ConfigureAwait(false);

        // Legacy / hand-written fallback: a bare JSON array is a trajectory with no metadata.
        if (json.TrimStart().StartsWith('['))
        {
            var trajectory = JsonSerializer.Deserialize(json, CachingJsonContext.Default.ListToolUseBlock)
                             ?? throw new JsonException($"Cache file '{cacheFilePath}' contains no trajectory.");
            return new CacheFile { Metadata = new CacheMetadata { Version = "0.0", CreatedAt = DateTimeOffset.UtcNow }, Trajectory = trajectory };
        }

        // JSON null deserializes to null and is turned into an exception.
        return JsonSerializer.Deserialize(json, CachingJsonContext.Default.CacheFile)
               ?? throw new JsonException($"Cache file '{cacheFilePath}' is empty.");
    }

    public static Task WriteCacheFileAsync(CacheFile cacheFile, string cacheFilePath, CancellationToken cancellationToken = default)
    {
        var json = JsonSerializer.Serialize(cacheFile, CachingJsonContext.Default.CacheFile);
        // Overwrites any existing file at the path.
        return File.WriteAllTextAsync(cacheFilePath, json, cancellationToken);
    }

    /// <summary>
    /// Starts recording into <paramref name="cacheDir"/>. The trajectory is collected from the messages
    /// passed to <see cref="FinishRecordingAsync"/>, which writes the cache file.
    /// </summary>
    public void StartRecording(
        string cacheDir, string fileName = "", string? goal = null, ToolCollection? toolbox = null,
        CacheWritingOptions? writingOptions = null, IVlmProvider? parameterProvider = null)
    {
        _recording = true;
        _toolBlocks = new List<ToolUseBlock>();
        _cacheDir = cacheDir;
        // The directory is created up front, before anything is recorded.
        Directory.CreateDirectory(cacheDir);
        // Same rule as CacheFilenames.WithJsonExtension: empty stays empty, otherwise ".json" is
        // ensured.
        _fileName = fileName.EndsWith(".json", StringComparison.Ordinal) || fileName.Length == 0
            ? fileName
            : fileName + ".json";
        if (_fileName.Length > 0)
        {
            // Result discarded; called so a name escaping the directory throws before recording
            // starts.
            ResolveCachePath(cacheDir, _fileName);
        }

        _goal = goal;
        // A null toolbox keeps the one set earlier, while the parameter provider is always
        // replaced.
        if (toolbox is not null) _toolbox = toolbox;
        _accumulatedUsage = Usage.Zero;
        _wasCachedExecution = false;
        _writingOptions = writingOptions ?? new CacheWritingOptions();
        _parameterProvider = parameterProvider;
        _logger.LogInformation("Started recording trajectory to {Path}", Path.Combine(cacheDir, _fileName.Length == 0 ? "[auto-generated]" : _fileName));
    }

    /// <summary>Stops recording and writes the cache file.</summary>
    public async Task<string?> FinishRecordingAsync(
        IReadOnlyList<Message> messages, CancellationToken cancellationToken = default)
    {
        // Returns a message rather than null when StartRecording was not called.
        if (!_recording) return "No recording in progress";
        ExtractFromMessages(messages);

        // A run that replayed a cache is not recorded again, but its blocks were still extracted
        // to detect that.
        if (_wasCachedExecution)
        {
            CacheReporting.Report(_reporter, _logger, "Skipped recording: this run was itself replayed from cache.", LogLevel.Information);
            ResetRecordingState();
            return "Skipped writing cache (was cached execution)";
        }

        // _toolbox is null until SetToolbox or StartRecording supplies one.
        if (_toolbox is not null)
        {
            _toolBlocks = BlankNonCacheableToolInputs(_toolBlocks);
        }
        else
        {
            _logger.LogInformation("No toolbox set, skipping non-cacheable tool input blanking");
        }

        if (_fileName.Length == 0)
        {
            // Invariant formatting gives ASCII digits; the stamp is 20 digits, year through
            // microseconds.
            _fileName = FormattableString.Invariant($"cached_trajectory_{DateTimeOffset.UtcNow:yyyyMMddHHmmssffffff}.json");
        }
        // Resolved before the empty check, so an invalid name throws even when nothing was
        // recorded.
        var cacheFilePath = ResolveCachePath(_cacheDir, _fileName);

        if (_toolBlocks.Count == 0)
        {
            CacheReporting.Report(_reporter, _logger, "Nothing was recorded, so no cache file was written.", LogLevel.Information);
            ResetRecordingState();
            return "Skipped writing cache (nothing was recorded)";
        }

        // The file name may include subdirectories below the cache directory.
        Directory.CreateDirectory(Path.GetDirectoryName(cacheFilePath)!);

        // Parameterization may rewrite both the goal and the trajectory blocks.
        var (goal, trajectory, parameters) = await CacheParameterHandler.IdentifyAndParameterizeAsync(
            _toolBlocks, _goal, _writingOptions.ParameterIdentificationStrategy,
            _parameterProvider, _logger, cancellationToken).ConfigureAwait(false);

        // Materialized as a list because visual hashes are written back by index.
        var trajectoryToSave = AddVisualValidationToTrajectory(trajectory.ToList(), messages);

        await GenerateCacheFileAsync(goal, trajectoryToSave, parameters, cacheFilePath, cancellationToken).ConfigureAwait(false);

        CacheReporting.Report(_reporter, _logger, $"Recorded {trajectoryToSave.Count} step(s) and {parameters.Count} parameter(s) to " +
                    $"'{Path.GetFileName(cacheFilePath)}'.", LogLevel.Information);
        ResetRecordingState();
        return $"Cache file written: {cacheFilePath}";
    }

    /// <summary>
    /// Combines <paramref name="cacheDir"/> with the configured file name, rejecting names that
    /// would resolve outside the cache directory (e.g. traversal or an absolute file name).
    /// </summary>
    internal static string ResolveCachePath(string cacheDir, string fileName)
    {
        // Both paths are made absolute so ".." segments and rooted names are normalized before
        // comparing.
        var directory = Path.GetFullPath(cacheDir);
        var resolved = Path.GetFullPath(Path.Combine(directory, fileName));
        // The trailing separator stops a sibling like "/tmp/cache2" matching "/tmp/cache".
        var directoryPrefix = directory.EndsWith(Path.DirectorySeparatorChar)
            ? directory
            : directory + Path.DirectorySeparatorChar;
        // Ordinal, so case differences count; a name resolving to the directory itself lacks the
        // separator and is rejected.
        if (!resolved.StartsWith(directoryPrefix, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                $"Cache file name '{fileName}' resolves outside the cache directory '{cacheDir}'.", nameof(fileName));
        }
        return resolved;
    }

    /// <summary>
    /// Goal, directory, writing options and provider stay set; StartRecording overwrites them.
    /// </summary>
    private void ResetRecordingState()
    {
        _recording = false;
        _toolBlocks = new List<ToolUseBlock>();
        _fileName = "";
        _wasCachedExecution = false;
        _accumulatedUsage = Usage.Zero;
    }

    /// <summary>
    /// Appends to _toolBlocks; usage is summed from assistant messages only.
    /// </summary>
    private void ExtractFromMessages(IReadOnlyList<Message> messages)
    {
        foreach (var msg in messages)
        {
            if (msg.Role != MessageRole.Assistant) continue;
            foreach (var toolUse in msg.Content.OfType<ToolUseBlock>())
            {
                _toolBlocks.Add(toolUse);
                // A single replay call marks the whole run as cached.
                if (IsCachedExecutionCall(toolUse))
                {
                    _wasCachedExecution = true;
                }
            }

            if (msg.Usage is { } usage) _accumulatedUsage += usage;
        }
    }

    private static bool IsCachedExecutionCall(ToolUseBlock toolUse)
    {
        if (toolUse.Name == "execute_cached_executions_tool") return true;
        // A missing speaker_name yields null and no match.
        return toolUse.Name.StartsWith("switch_speaker", StringComparison.Ordinal) &&
               toolUse.Input["speaker_name"]?.GetValue<string>() == "CacheExecutor";
    }

    // Non-cacheable tools keep their slot in the trajectory, but their inputs are blanked.
    private List<ToolUseBlock> BlankNonCacheableToolInputs(List<ToolUseBlock> trajectory)
    {
        var blanked = new List<ToolUseBlock>();
        var count = 0;
        foreach (var toolUse in trajectory)
        {
            // Tools not found in the toolbox keep their inputs.
            var tool = _toolbox.Find(toolUse.Name);
            if (tool is not null && !tool.IsCacheable)
            {
                count++;
                // Id and name are kept so the step stays in place and can still be matched by id.
                blanked.Add(new ToolUseBlock
                {
                    Id = toolUse.Id,
                    Name = toolUse.Name,
                    Input = new System.Text.Json.Nodes.JsonObject(),
                    CacheControl = toolUse.CacheControl,
                });
            }
            else
            {
                blanked.Add(toolUse);
            }
        }

        if (count > 0)
        {
            _logger.LogInformation("Blanked inputs for {Count} non-cacheable tool(s) to save space", count);
        }
        return blanked;
    }

    private List<ToolUseBlock> AddVisualValidationToTrajectory(List<ToolUseBlock> trajectory, IReadOnlyList<Message> messages)
    {
        if (_writingOptions.VisualVerificationMethod == VisualValidationMethod.None)
        {
            _logger.LogInformation("Visual validation disabled, skipping hash computation");
            return trajectory;
        }

        // With duplicate ids the last trajectory index wins.
        var toolIdToIndex = new Dictionary<string, int>();
        for (var i = 0; i < trajectory.Count; i++)
        {
            toolIdToIndex[trajectory[i].Id] = i;
        }

        // Messages are walked, not the trajectory, because the screenshot must come from earlier
        // messages.
        for (var i = 0; i < messages.Count; i++)
        {
            var msg = messages[i];
            if (msg.Role != MessageRole.Assistant) continue;
            foreach (var toolUse in msg.Content.OfType<ToolUseBlock>())
            {
                // Tool uses that did not reach the trajectory are skipped.
                if (!toolIdToIndex.TryGetValue(toolUse.Id, out var trajIdx)) continue;

                var coord = VisualValidation.GetValidationCoordinate(toolUse.Input);
                if (coord is not var (x, y)) continue;

                // The search starts at the message before the call, so the hash reflects the
                // screen the action was chosen on.
                var screenshot = VisualValidation.FindRecentScreenshot(messages, i - 1);
                if (screenshot is null)
                {
                    _logger.LogWarning("No screenshot found before tool_id={ToolId}, skipping visual validation", toolUse.Id);
                    continue;
                }

                try
                {
                    var region = VisualValidation.ExtractRegion(screenshot, x, y, _writingOptions.VisualValidationRegionSize);
                    var hash = VisualValidation.ComputeVisualHash(region, _writingOptions.VisualVerificationMethod);
                    // A failure below leaves this step without a VisualRepresentation; the rest
                    // continue.
                    trajectory[trajIdx] = trajectory[trajIdx] with { VisualRepresentation = hash };
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to compute visual hash for tool_id={ToolId}", toolUse.Id);
                }
            }
        }

        return trajectory;
    }

    private async Task GenerateCacheFileAsync(
        string goalToSave, List<ToolUseBlock> trajectoryToSave,
        Dictionary<string, string> parameters, string cacheFilePath, CancellationToken cancellationToken)
    {
        // Metadata is written only when a verification method is set.
        VisualValidationMetadata? visualMetadata = null;
        if (_writingOptions.VisualVerificationMethod != VisualValidationMethod.None)
        {
            visualMetadata = new VisualValidationMetadata
            {
                Enabled = true,
                Method = _writingOptions.VisualVerificationMethod,
                RegionSize = _writingOptions.VisualValidationRegionSize,
            };
        }

        var cacheFile = new CacheFile
        {
            Metadata = new CacheMetadata
            {
                Version = "0.3",
                CreatedAt = DateTimeOffset.UtcNow,
                Goal = goalToSave,
                TokenUsage = new CacheTokenUsage
                {
                    InputTokens = _accumulatedUsage.InputTokens,
                    OutputTokens = _accumulatedUsage.OutputTokens,
                    CacheCreationInputTokens = _accumulatedUsage.CacheCreationInputTokens,
                    CacheReadInputTokens = _accumulatedUsage.CacheReadInputTokens,
                },
                VisualValidation = visualMetadata,
            },
            Trajectory = trajectoryToSave,
            CacheParameters = parameters,
        };

        await WriteCacheFileAsync(cacheFile, cacheFilePath, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Cache file successfully written: {Path}", cacheFilePath);
    }
}
