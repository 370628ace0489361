using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using BridaVan.Conversations;
using BridaVan.Imaging;
using BridaVan.Internal;
using BridaVan.Messages;
using BridaVan.Models;
using BridaVan.Tools;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BridaVan.Caching;

/// <summary>
/// Manages cache recording, validation, and execution.
/// </summary>
public sealed class CacheManager
{
    private readonly CompositeCacheValidator _validators;
    private readonly ILogger _logger;
    private bool _recording;
    private string _cacheDir = "";
    private string _fileName = "";
    private string? _goal;
    private ToolCollection? _toolbox;
    private List<ToolUseBlock> _toolBlocks = [];
    private IVlmProvider? _parameterProvider;
    private CacheWritingOptions _writingOptions = new CacheWritingOptions();
    private bool _wasCachedExecution;
    private Usage _accumulatedUsage = Usage.Zero;

    /// <summary>
    /// Initializes a new instance of CacheManager.
    /// </summary>
    /// <param name="validators">A read-only list of cache validators.</param>
    /// <param name="logger">The logger instance.</param>
    public CacheManager(IReadOnlyList<ICacheValidator>? validators = null, ILogger? logger = null)
    {
        // Defaults apply only when no list is passed; an empty list disables all invalidation.
        // Meanings of the numbers are defined by the validator types.
        _validators = new CompositeCacheValidator(validators ?? new List<ICacheValidator>
        {
            new StepFailureCountValidator(3),
            new TotalFailureRateValidator(10, 0.5),
            new StaleCacheValidator(30)
        });
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>
    /// Configures the toolbox used to look up tools for non-cacheable tool blanking.
    /// </summary>
    /// <param name="toolbox">The toolbox containing available tools.</param>
    public void SetToolbox(ToolCollection toolbox)
    {
        _toolbox = toolbox;
    }

    /// <summary>
    /// Starts recording tool calls for a cached trajectory.
    /// </summary>
    /// <param name="cacheDir">The cache directory where the file will be written.</param>
    /// <param name="fileName">The cache file name, or empty to generate a name on finish.</param>
    /// <param name="goal">The goal description for the cache.</param>
    /// <param name="toolbox">The toolbox containing available tools.</param>
    /// <param name="writingOptions">Options controlling parameter identification and visual validation.</param>
    /// <param name="parameterProvider">The provider asked to identify generalizable parameters.</param>
    public void StartRecording(
        string cacheDir,
        string fileName = "",
        string? goal = null,
        ToolCollection? toolbox = null,
        CacheWritingOptions? writingOptions = null,
        IVlmProvider? parameterProvider = null)
    {
        _recording = true;
        _toolBlocks = [];
        _cacheDir = cacheDir;
        Directory.CreateDirectory(cacheDir);

        // Store the requested name, appending .json if missing.
        _fileName = fileName.EndsWith(".json", StringComparison.Ordinal) || fileName.Length == 0
            ? fileName
            : fileName + ".json";

        // When an explicit name was passed, reject it now if it can't
        // possibly stay inside the directory.
        if (_fileName.Length > 0)
        {
            // Called only for its throw; validating here makes a bad name fail at start rather
            // than after the whole run has been recorded.
            ResolveCachePath(cacheDir, _fileName);
        }

        _goal = goal;
        // A previously set toolbox survives when none is passed, unlike the parameter provider,
        // which is replaced even with null.
        _toolbox = toolbox ?? _toolbox;
        _accumulatedUsage = Usage.Zero;
        _wasCachedExecution = false;
        _writingOptions = writingOptions ?? new CacheWritingOptions();
        _parameterProvider = parameterProvider;
        _logger.LogInformation(
            "Started recording trajectory to {Path}",
            Path.Combine(cacheDir, _fileName.Length == 0 ? "[auto-generated]" : _fileName));
    }

    /// <summary>
    /// Finalizes recording and writes the cache file to disk.
    /// </summary>
    /// <param name="messages">The conversation messages containing tool calls.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A message describing whether and where the cache file was written.</returns>
    public async Task<string> FinishRecordingAsync(
        IReadOnlyList<Message> messages,
        CancellationToken cancellationToken = default)
    {
        if (!_recording)
        {
            return "No recording in progress";
        }

        ExtractFromMessages(messages);

        // Extraction must run before this check, because the flag is set only while walking the
        // messages. A run that contained a cache-executor call would otherwise record the replay
        // tool itself as a new trajectory.
        if (_wasCachedExecution)
        {
            // A replay never writes a cache file.
            CacheReporting.Report(_logger, "Skipped recording: this run was itself replayed from cache.");
            ResetRecordingState();
            return "Skipped writing cache (was cached execution)";
        }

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
            // Timestamp down to ten-millionths of a second in UTC with invariant culture, for
            // example "cached_trajectory_20240101120000123456.json"; two recordings finished in
            // the same instant would share a name and the later write would overwrite the earlier.
            _fileName = $"cached_trajectory_{DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmssffffff", System.Globalization.CultureInfo.InvariantCulture)}.json";
        }

        var newCacheFilePath = ResolveCachePath(_cacheDir, _fileName);

        // Checked after blanking, which replaces inputs but never drops blocks, so the count here
        // equals the count extracted.
        if (_toolBlocks.Count == 0)
        {
            CacheReporting.Report(_logger, "Nothing was recorded, so no cache file was written.");
            ResetRecordingState();
            return "Skipped writing cache (nothing was recorded)";
        }

        Directory.CreateDirectory(Path.GetDirectoryName(newCacheFilePath)!);

        var (goalToSave, trajectoryToSave, parameters) = await CacheParameterHandler.IdentifyAndParameterizeAsync(
            _toolBlocks, _goal, _writingOptions.ParameterIdentificationStrategy, _parameterProvider, _logger,
            cancellationToken).ConfigureAwait(false);

        // Visual hashes are attached after parameterization, and matched to messages by tool id,
        // so parameterization must keep each block's Id for its hash to be found.
        var trajectoryWithVisualValidation = AddVisualValidationToTrajectory(trajectoryToSave.ToList(), messages);

        await GenerateCacheFileAsync(goalToSave, trajectoryWithVisualValidation, parameters, newCacheFilePath,
            cancellationToken).ConfigureAwait(false);

        CacheReporting.Report(_logger,
            $"Recorded {trajectoryWithVisualValidation.Count} step(s) and {parameters.Count} parameter(s) to " +
            $"'{Path.GetFileName(newCacheFilePath)}'.");

        ResetRecordingState();
        return $"Cache file written: {newCacheFilePath}";
    }

    /// <summary>
    /// Resolves <paramref name="fileName"/> against <paramref name="cacheDir"/>
    /// and makes sure the result stays inside the directory. A name like
    /// <c>../../x.json</c> would otherwise write wherever the process may.
    /// </summary>
    internal static string ResolveCachePath(string cacheDir, string fileName)
    {
        var directory = Path.GetFullPath(cacheDir);
        var resolved = Path.GetFullPath(Path.Combine(directory, fileName));
        // Path.GetFullPath keeps the trailing separator on a root such as "C:\" or "/", so one is
        // added only when missing to avoid a doubled separator.
        var withSeparator = directory.EndsWith(Path.DirectorySeparatorChar)
            ? directory
            : directory + Path.DirectorySeparatorChar;

        // The trailing separator matters: without it a sibling directory such as "cache2" would
        // pass a prefix check against "cache". The comparison is ordinal and case-sensitive, so on
        // a case-insensitive file system a path differing only in case is rejected rather than
        // accepted.
        if (!resolved.StartsWith(withSeparator, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                $"Cache file name '{fileName}' resolves outside the cache directory '{cacheDir}'.",
                nameof(fileName));
        }

        return resolved;
    }

    /// <summary>
    /// Records a single tool execution attempt.
    /// </summary>
    /// <param name="cacheFile">The cache file to update.</param>
    /// <param name="success">Whether the execution succeeded.</param>
    /// <param name="failureInfo">Failure details if execution failed.</param>
    public static void RecordExecutionAttempt(
        CacheFile cacheFile,
        bool success,
        CacheFailure? failureInfo = null)
    {
        cacheFile.Metadata.ExecutionAttempts++;
        cacheFile.Metadata.LastExecutedAt = DateTimeOffset.UtcNow;

        // A failure without details still counts as an attempt but adds no entry to the failure
        // list.
        if (!success && failureInfo is not null)
        {
            cacheFile.Metadata.Failures.Add(failureInfo);
        }
    }

    /// <summary>
    /// Records a failure at a specific step.
    /// </summary>
    /// <param name="cacheFile">The cache file to update.</param>
    /// <param name="stepIndex">The index of the failed step.</param>
    /// <param name="errorMessage">Description of the error.</param>
    public static void RecordStepFailure(CacheFile cacheFile, int stepIndex, string errorMessage)
    {
        // The new failure counts itself, so the first failure at a step stores 1 and the third
        // stores 3.
        var failureCount = cacheFile.Metadata.Failures.Count(f => f.StepIndex == stepIndex);
        cacheFile.Metadata.Failures.Add(new CacheFailure
        {
            Timestamp = DateTimeOffset.UtcNow,
            StepIndex = stepIndex,
            ErrorMessage = errorMessage,
            FailureCountAtStep = failureCount + 1
        });
    }

    /// <summary>
    /// Determines if the cache should be invalidated based on configured validators.
    /// </summary>
    /// <param name="cacheFile">The cache file to validate.</param>
    /// <param name="stepIndex">Optional step index for step-specific validation.</param>
    /// <returns>A tuple of (shouldInvalidate, reason).</returns>
    public (bool shouldInvalidate, string? reason) ShouldInvalidate(CacheFile cacheFile, int? stepIndex = null)
    {
        return _validators.ShouldInvalidate(cacheFile, stepIndex);
    }

    /// <summary>
    /// Marks a cache as invalid with a reason.
    /// </summary>
    public void InvalidateCache(CacheFile cacheFile, string reason)
    {
        cacheFile.Metadata.IsValid = false;
        cacheFile.Metadata.InvalidationReason = reason;
        CacheReporting.Report(_logger, "Cache invalidated.", LogLevel.Warning, reason);
    }

    /// <summary>
    /// Marks a cache as valid.
    /// </summary>
    public static void MarkCacheValid(CacheFile cacheFile)
    {
        cacheFile.Metadata.IsValid = true;
        cacheFile.Metadata.InvalidationReason = null;
    }

    /// <summary>
    /// Gets the count of failures at a specific step.
    /// </summary>
    public static int GetFailureCountForStep(CacheFile cacheFile, int stepIndex)
    {
        return cacheFile.Metadata.Failures.Count(f => f.StepIndex == stepIndex);
    }

    /// <summary>
    /// Records a failed execution attempt and persists the cache file.
    /// </summary>
    public async Task UpdateMetadataOnFailureAsync(
        CacheFile cacheFile,
        string cacheFilePath,
        int stepIndex,
        string errorMessage,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // No failure info is passed here, so the attempt only increments counters and the step
            // failure below adds the single failure entry.
            RecordExecutionAttempt(cacheFile, false);
            RecordStepFailure(cacheFile, stepIndex, errorMessage);

            // Validation runs after the new failure is recorded, so a step limit of 3 invalidates
            // on the third failure at that step, not the fourth.
            var (shouldInvalidate, reason) = ShouldInvalidate(cacheFile, stepIndex);
            if (shouldInvalidate && reason is not null)
            {
                InvalidateCache(cacheFile, reason);
            }

            await WriteCacheFileAsync(cacheFile, cacheFilePath, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            _logger.LogError(ex, "Failed to update cache metadata");
        }
    }

    /// <summary>
    /// Records a completed execution attempt and persists the cache file.
    /// </summary>
    public async Task UpdateMetadataOnCompletionAsync(
        CacheFile cacheFile,
        string cacheFilePath,
        bool success,
        CancellationToken cancellationToken = default)
    {
        try
        {
            RecordExecutionAttempt(cacheFile, success);
            await WriteCacheFileAsync(cacheFile, cacheFilePath, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            _logger.LogError(ex, "Failed to update cache metadata");
        }
    }

    /// <summary>
    /// Reads and deserializes a cache file from disk.
    /// </summary>
    public static async Task<CacheFile> ReadCacheFileAsync(
        string cacheFilePath,
        CancellationToken cancellationToken = default)
    {
        var jsonContent = await File.ReadAllTextAsync(cacheFilePath, cancellationToken).ConfigureAwait(false);
        // A file whose JSON starts with '[' is a bare array of tool-use blocks with no metadata;
        // it is wrapped in a CacheFile stamped as version "0.0" and given the read time as its
        // creation time, so its age is measured from when it was loaded.
        if (jsonContent.TrimStart().StartsWith('['))
        {
            var toolUseBlocks = JsonSerializer.Deserialize(jsonContent, CachingJsonContext.Default.ListToolUseBlock)
                                ?? throw new JsonException($"Cache file '{cacheFilePath}' contains no trajectory.");
            return new CacheFile
            {
                Metadata = new CacheMetadata { Version = "0.0", CreatedAt = DateTimeOffset.UtcNow },
                Trajectory = toolUseBlocks
            };
        }

        return JsonSerializer.Deserialize(jsonContent, CachingJsonContext.Default.CacheFile)
               ?? throw new JsonException($"Cache file '{cacheFilePath}' is empty.");
    }

    /// <summary>
    /// Writes a cache file to disk.
    /// </summary>
    public static Task WriteCacheFileAsync(
        CacheFile cacheFile,
        string cacheFilePath,
        CancellationToken cancellationToken = default)
    {
        var jsonContent = JsonSerializer.Serialize(cacheFile, CachingJsonContext.Default.CacheFile);
        return File.WriteAllTextAsync(cacheFilePath, jsonContent, cancellationToken);
    }

    /// <summary>
    /// The toolbox, goal, options and provider are not cleared, so the toolbox carries into the
    /// next recording.
    /// </summary>
    private void ResetRecordingState()
    {
        _recording = false;
        _toolBlocks = [];
        _fileName = "";
        _wasCachedExecution = false;
        _accumulatedUsage = Usage.Zero;
    }

    private void ExtractFromMessages(IReadOnlyList<Message> messages)
    {
        foreach (var message in messages)
        {
            if (message.Role != MessageRole.Assistant)
            {
                continue;
            }

            foreach (var toolUse in message.Content.OfType<ToolUseBlock>())
            {
                _toolBlocks.Add(toolUse);

                if (IsCachedExecutionCall(toolUse))
                {
                    _wasCachedExecution = true;
                }
            }

            if (message.Usage is { } usage)
            {
                _accumulatedUsage += usage;
            }
        }
    }

    /// <summary>
    /// A replay is detected either by the direct executor tool or by a speaker switch whose target
    /// is "CacheExecutor"; any other switch_speaker target is recorded as an ordinary step.
    /// </summary>
    private static bool IsCachedExecutionCall(ToolUseBlock toolUse) =>
        toolUse.Name == "execute_cached_executions_tool"
        || (toolUse.Name.StartsWith("switch_speaker", StringComparison.Ordinal)
            && SpeakerSwitch.Name(toolUse.Input) == "CacheExecutor");

    private List<ToolUseBlock> BlankNonCacheableToolInputs(List<ToolUseBlock> trajectory)
    {
        var result = new List<ToolUseBlock>();
        var blankedCount = 0;

        foreach (var block in trajectory)
        {
            // Only tools found in the toolbox and marked non-cacheable are blanked; a name missing
            // from the toolbox keeps its full input.
            var tool = _toolbox!.Find(block.Name);
            if (tool is not null && !tool.IsCacheable)
            {
                blankedCount++;
                // Id, name and cache control are kept so the step still appears in order and can
                // be matched by id; only the input is emptied.
                result.Add(new ToolUseBlock
                {
                    Id = block.Id,
                    Name = block.Name,
                    Input = new JsonObject(),
                    CacheControl = block.CacheControl
                });
            }
            else
            {
                result.Add(block);
            }
        }

        if (blankedCount > 0)
        {
            _logger.LogInformation(
                "Blanked inputs for {Count} non-cacheable tool(s) to save space",
                blankedCount);
        }

        return result;
    }

    private List<ToolUseBlock> AddVisualValidationToTrajectory(
        List<ToolUseBlock> trajectory,
        IReadOnlyList<Message> messages)
    {
        if (_writingOptions.VisualVerificationMethod == VisualValidationMethod.None)
        {
            _logger.LogInformation("Visual validation disabled, skipping hash computation");
            return trajectory;
        }

        var toolIdToTrajectoryIndex = new Dictionary<string, int>();
        for (var i = 0; i < trajectory.Count; i++)
        {
            // If two blocks share an id, the later index wins, so only that step gets a hash.
            toolIdToTrajectoryIndex[trajectory[i].Id] = i;
        }

        for (var messageIndex = 0; messageIndex < messages.Count; messageIndex++)
        {
            var message = messages[messageIndex];
            if (message.Role != MessageRole.Assistant)
            {
                continue;
            }

            foreach (var block in message.Content.OfType<ToolUseBlock>())
            {
                if (!toolIdToTrajectoryIndex.TryGetValue(block.Id, out var trajectoryIndex))
                {
                    continue;
                }

                AddVisualHash(trajectory, trajectoryIndex, block, messages, messageIndex);
            }
        }

        return trajectory;
    }

    private void AddVisualHash(
        List<ToolUseBlock> trajectory,
        int trajectoryIndex,
        ToolUseBlock block,
        IReadOnlyList<Message> messages,
        int messageIndex)
    {
        var coordinate = VisualValidation.GetValidationCoordinate(block.Input);
        // Steps with no coordinate in their input, such as typing, get no visual representation.
        if (coordinate is not var (x, y))
        {
            return;
        }

        // Search backwards from the message before the tool use.
        var screenshot = VisualValidation.FindRecentScreenshot(messages, messageIndex - 1);
        if (screenshot is null)
        {
            _logger.LogWarning(
                "No screenshot found before tool_id={ToolId}, skipping visual validation",
                block.Id);
            return;
        }

        try
        {
            var regionScreenshot = VisualValidation.ExtractRegion(
                screenshot, x, y, _writingOptions.VisualValidationRegionSize);
            var hash = VisualValidation.ComputeVisualHash(
                regionScreenshot, _writingOptions.VisualVerificationMethod);
            // Blocks are records and are replaced with a copy; the list entry is swapped so the
            // hash is saved with that step.
            trajectory[trajectoryIndex] = trajectory[trajectoryIndex] with
            {
                VisualRepresentation = hash
            };
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            _logger.LogError(ex, "Failed to compute visual hash for tool_id={ToolId}", block.Id);
        }
    }

    private async Task GenerateCacheFileAsync(
        string? goalToSave,
        List<ToolUseBlock> trajectoryToSave,
        Dictionary<string, string> parameters,
        string cacheFilePath,
        CancellationToken cancellationToken)
    {
        VisualValidationMetadata? visualValidationMetadata = null;
        if (_writingOptions.VisualVerificationMethod != VisualValidationMethod.None)
        {
            visualValidationMetadata = new VisualValidationMetadata
            {
                Enabled = true,
                Method = _writingOptions.VisualVerificationMethod,
                RegionSize = _writingOptions.VisualValidationRegionSize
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
                    CacheReadInputTokens = _accumulatedUsage.CacheReadInputTokens
                },
                VisualValidation = visualValidationMetadata
            },
            Trajectory = trajectoryToSave,
            CacheParameters = parameters
        };

        await WriteCacheFileAsync(cacheFile, cacheFilePath, cancellationToken).ConfigureAwait(false);

        _logger.LogInformation("Cache file successfully written: {Path}", cacheFilePath);
    }
}
