using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BridaVan.Messages;
using BridaVan.TestCenter.Services.Forge;

namespace BridaVan.Operations.Run.Services.Forge;

/// <summary>
/// Cuts a recording into the frames and audio chunks the model reads. Scene changes pick
/// the keyframes (as downscaled JPEGs), the audio track becomes a handful of MP3
/// chunks. Everything runs on ffmpeg.
/// </summary>
public sealed partial class VideoDecomposer : IVideoDecomposer
{
    /// <summary>
    /// Hard ceiling on keyframes per recording.
    /// </summary>
    public const int MaxKeyframes = 90;

    /// <summary>
    /// The default length of the MP3 chunks the audio track is cut into.
    /// </summary>
    public static readonly TimeSpan DefaultAudioChunkLength = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Keeps short recordings from ending up with only a few keyframes.
    /// </summary>
    public const int MinKeyframeBudget = 24;
    private const int SecondsPerKeyframe = 20;

    /// <summary>
    /// This is the upper bound on a believable length from ffprobe. Anything above it is rejected
    /// as a bad probe.
    /// </summary>
    private static readonly TimeSpan MaxVideoDuration = TimeSpan.FromHours(24);
    /// <summary>
    /// A limit on each regex match, so that one odd log line cannot hold up the parsing.
    /// </summary>
    private const int RegexTimeoutMs = 1000;

    /// <summary>
    /// The size of each read from ffmpeg's output. Every read also resets the stall watchdog.
    /// </summary>
    private const int OutputReadBufferChars = 4096;

    // How long ffmpeg may go without writing any output before it is stopped. Measured
    // since the last output, not since ffmpeg started, so no amount of genuine work trips it.
    internal static readonly TimeSpan DefaultStallTimeout = TimeSpan.FromMinutes(3);

    // The base lets a slow disk and a cold start finish; the per-second term lets a long
    // recording finish too.
    private static readonly TimeSpan BaseProcessingTimeout = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Each second of video adds five seconds to the processing deadline.
    /// </summary>
    private const int ProcessingSecondsPerVideoSecond = 5;

    // Frames wider than this are scaled down to it, keeping the aspect ratio.
    private const int MaxLongEdgePixels = 1280;

    // Scene-score threshold for "the screen changed here".
    private const double SceneChangeThreshold = 0.25;

    // Below this many scene-changed frames (a single still screen, a static shot, fade-in),
    // fall back to even sampling so a demo that has settled is still covered end to end.
    private const int MinSceneFramesBeforeFallback = 3;
    /// <summary>
    /// The most frames taken when scene detection finds almost nothing. The keyframe budget can
    /// lower it further.
    /// </summary>
    private const int FallbackSampleCount = 10;

    // Pixel format for the JPEG output; JPEG has no alpha channel.
    private const string JpegPixelFormat = "yuvj420p";

    private const string FfmpegDocsUrl = "https://docs.vendor.example";

    /// <summary>
    /// All chunk offsets are multiples of this value.
    /// </summary>
    private readonly TimeSpan _audioChunkLength;
    /// <summary>
    /// Finds the ffmpeg and ffprobe binaries, and returns null when neither can be found.
    /// </summary>
    private readonly Func<CancellationToken, Task<FfmpegBinaries?>> _find;
    /// <summary>
    /// Works out the total deadline from the recording's length. It is called with zero before
    /// probing and again once the length is known.
    /// </summary>
    private readonly Func<TimeSpan, TimeSpan> _processingTimeout;
    /// <summary>
    /// The longest a tool may go without writing anything before it is stopped.
    /// </summary>
    private readonly TimeSpan _stallTimeout;

    /// <summary>
    /// Uses the 5-minute chunk length, the real locator and the default timeouts.
    /// </summary>
    public VideoDecomposer() : this(DefaultAudioChunkLength) { }

    /// <summary>
    /// Keeps the real locator and timeouts and changes only the chunk length.
    /// </summary>
    internal VideoDecomposer(TimeSpan audioChunkLength)
        : this(audioChunkLength, FfmpegLocator.FindAsync, ProcessingTimeout, DefaultStallTimeout) { }

    /// <summary>
    /// Every dependency comes in through here, so timeouts and the locator can be replaced.
    /// </summary>
    internal VideoDecomposer(
        TimeSpan audioChunkLength,
        Func<CancellationToken, Task<FfmpegBinaries?>> find,
        Func<TimeSpan, TimeSpan> processingTimeout,
        TimeSpan stallTimeout)
    {
        _audioChunkLength = audioChunkLength;
        // Called once here and again before every ffmpeg step.
        _find = find;
        _processingTimeout = processingTimeout;
        _stallTimeout = stallTimeout;
    }

    /// <summary>
    /// The time allowed grows with the recording. Zero seconds gives the 10-minute base, and a
    /// 5-minute recording gives 10 + 25 = 35 minutes.
    /// </summary>
    internal static TimeSpan ProcessingTimeout(TimeSpan duration) =>
        BaseProcessingTimeout + duration * ProcessingSecondsPerVideoSecond;

    /// <summary>
    /// One keyframe per 20 seconds, rounded up and held between 24 and 90. A 2-minute recording
    /// gives 6, which is raised to 24. A 10-minute recording gives 30. A 1-hour recording gives
    /// 180, which is capped at 90.
    /// </summary>
    internal static int KeyframeBudget(TimeSpan duration) =>
        Math.Clamp((int)Math.Ceiling(duration.TotalSeconds / SecondsPerKeyframe), MinKeyframeBudget, MaxKeyframes);

    public async Task<VideoDecomposition> DecomposeAsync(string videoPath, CancellationToken cancellationToken = default)
    {
        // This check fails early with the missing-ffmpeg message, before a working directory is
        // created.
        var binaries = await _find(cancellationToken) ?? throw MissingFfmpegException();

        // One deadline for all of this recording's ffmpeg work.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        // 10 minutes until probed, then sized to the recording.
        var timeout = _processingTimeout(TimeSpan.Zero);
        // The probe runs under this first deadline, before the length is known.
        deadline.CancelAfter(timeout);

        var workDir = Path.Combine(Path.GetTempPath(), $"bridavan-testforge-{Guid.NewGuid():N}");
        Directory.CreateDirectory(workDir);

        try
        {
            // Probes the length and the audio streams, reading ffprobe's JSON from stdout.
            var info = await AnalyseAsync(binaries!, videoPath, deadline.Token);

            // CancelAfter cannot revive a source that has already fired. If the probe used up the
            // first deadline, this throws here so the catch below reports the timeout, instead of
            // carrying on with a cancelled token.
            deadline.Token.ThrowIfCancellationRequested();
            // Now that the length is known, the deadline is stretched to fit it. For example, a
            // 60-second recording gets 10 min + 60 s × 5 = 15 minutes in total, counted from when
            // this recording started.
            timeout = _processingTimeout(info.Duration);
            deadline.CancelAfter(timeout);

            // Frames first, audio second.
            var framesDir = Path.Combine(workDir, "frames");
            Directory.CreateDirectory(framesDir);
            var keyframes = await ReadKeyframesAsync(
                await ExtractKeyframesAsync(videoPath, framesDir, info.Duration, deadline.Token),
                cancellationToken);

            // A recording with no audio stream skips ffmpeg's audio pass and returns no chunks.
            var audio = !info.HasAudio
                ? (IReadOnlyList<AudioChunk>)[]
                : await ExtractAudioChunksAsync(videoPath, workDir, info.Duration, deadline.Token);

            // Keyframes are in time order. Audio is MP3, or an empty list when the recording has
            // no audio.
            return new VideoDecomposition(keyframes, audio, AudioMediaType.Mp3, info.Duration);
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // Not the caller's cancellation — the deadline's.
            throw new VideoDecompositionException(
                $"Processing the video did not finish within {Describe(timeout)}, so TestForge stopped ffmpeg. Run " +
                $"\"ffmpeg -version\" in a terminal to check that ffmpeg works, then try again, " +
                $"or try a shorter or lower-resolution recording.",
                ex);
        }
        finally
        {
            // Cleanup is best-effort. A file still held open or a permission error must not hide
            // the result or the exception from the try block.
            try { Directory.Delete(workDir, recursive: true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private async Task<MediaInfo> AnalyseAsync(FfmpegBinaries binaries, string videoPath, CancellationToken cancellationToken)
    {
        var probe =
            await RunToolAsync(
                binaries.Ffprobe,
                [
                    "-v", "error",
                    "-show_entries", "format=duration:stream=codec_type",
                    "-of", "json",
                    videoPath
                ],
                cancellationToken);

        try
        {
            return ParseProbe(probe.Stdout);
        }
        catch (JsonException ex)
        {
            // ffprobe ran but printed something other than the JSON asked for.
            throw new VideoDecompositionException(
                $"ffprobe at {binaries.Ffprobe} printed something other than the JSON TestForge asked for. " +
                $"{BrokenRemedy(binaries.Ffprobe)}",
                ex);
        }
    }

    /// <summary>
    /// Parses only the two fields requested: format.duration and each stream's codec_type.
    /// </summary>
    internal static MediaInfo ParseProbe(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;

        // ffprobe prints the duration as a JSON string, so it is parsed with the invariant
        // culture.
        if (!(root.TryGetProperty("format", out var format) &&
              format.TryGetProperty("duration", out var durationElement) &&
              double.TryParse(durationElement.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)))
        {
            throw new VideoDecompositionException(
                "ffprobe could not read the video's length — is it a valid .mp4?",
                null);
        }

        // A NaN, negative or larger-than-24-hour length is rejected here, before it can size the
        // timeout, the keyframe budget or the sampling.
        if (!(double.IsFinite(seconds) && seconds >= 0 && seconds <= MaxVideoDuration.TotalSeconds))
        {
            throw new VideoDecompositionException(
                $"ffprobe reported a length of {seconds.ToString("0.###", CultureInfo.InvariantCulture)} seconds for this video, which can't be right — is it a valid .mp4?",
                null);
        }

        // A missing "streams" array counts as no audio, and the audio step is then skipped.
        var hasAudio =
            root.TryGetProperty("streams", out var streams) &&
            streams.EnumerateArray().Any(s => s.TryGetProperty("codec_type", out var t) && t.GetString() == "audio");

        return new MediaInfo(TimeSpan.FromSeconds(seconds), hasAudio);
    }

    internal sealed record MediaInfo(TimeSpan Duration, bool HasAudio);

    private sealed record FrameFile(string Path, TimeSpan Offset);

    /// <summary>
    /// Formats a timeout for messages: in minutes from one minute up, in seconds below.
    /// </summary>
    internal static string Describe(TimeSpan timeout) =>
        timeout >= TimeSpan.FromMinutes(1)
            ? $"{timeout.TotalMinutes.ToString("0.#", CultureInfo.InvariantCulture)} minutes"
            : $"{timeout.TotalSeconds.ToString("0", CultureInfo.InvariantCulture)} seconds";

    private static string BrokenRemedy(string binary)
    {
        var repair = FfmpegSetupService.RepairFor(binary);
        return $"The ffmpeg installation looks broken. {repair.Instructions} \"{repair.Command}\", then try again.";
    }

    /// <summary>
    /// Extracts downscaled JPEG keyframes via scene-change detection. Screen-recording
    /// walkthroughs are mostly still frames with occasional page changes — that's exactly
    /// the diff signal we want as keyframes. Plus frame #0 (intro slide) and the last frame
    /// (outro), pinned via short seeks so they always reach the script.
    ///
    /// <para>
    /// A video that keeps nearly the same scene for minutes produces few or no
    /// scene-change timestamps; in that case we fall back to even sampling across the
    /// full duration so the demo is covered end to end.
    /// </para>
    /// </summary>
    private async Task<IReadOnlyList<FrameFile>> ExtractKeyframesAsync(
        string videoPath, string framesDir, TimeSpan duration, CancellationToken cancellationToken)
    {
        var budget = KeyframeBudget(duration);
        var scenePattern = Path.Combine(framesDir, "scene_%05d.jpg");

        // One pass: decode → scene-detect → resize → write. `scale` keeps aspect and only
        // ever shrinks, so smaller frames pass through with no upscale.
        var filter =
            $"select='gt(scene\\,{SceneChangeThreshold.ToString(CultureInfo.InvariantCulture)})',showinfo," +
            $"scale='min({MaxLongEdgePixels}\\,iw)':-2:flags=lanczos";

        var sceneLog = await RunSceneSelectAsync(videoPath, filter, scenePattern, cancellationToken);

        // Sorting by name gives time order because scene_%05d pads the number to five digits.
        // Unpadded names would put scene_10 before scene_2.
        var sceneFrames = Directory.GetFiles(framesDir, "scene_*.jpg")
            .OrderBy(f => f, StringComparer.Ordinal)
            .ToList();

        // Fewer than 3 scene changes falls back to even sampling. The sample count is still held
        // to the budget, which is at least 24, so it never exceeds 10 here.
        if (sceneFrames.Count < MinSceneFramesBeforeFallback)
        {
            // A mostly-static video: take a handful of evenly-spaced frames instead so
            // every part of the demo still reaches the script.
            return await SampleEvenlyAsync(videoPath, framesDir, duration,
                Math.Min(FallbackSampleCount, budget),
                cancellationToken);
        }

        // Each frame `select` passed leaves a `pts_time:` in the `showinfo` log. If the
        // count disagrees with the written files, fall back to even sampling.
        var times = SelectedFrameTimes(sceneLog);
        // Each written file is paired with the timestamp at the same position. If the two counts
        // differ, that pairing cannot be trusted, so frames are sampled evenly instead.
        if (times.Count != sceneFrames.Count)
        {
            return await SampleEvenlyAsync(videoPath, framesDir, duration, budget, cancellationToken);
        }

        var firstPath = Path.Combine(framesDir, "first.jpg");
        var lastPath = Path.Combine(framesDir, "last.jpg");

        await ExtractSingleFrameAsync(videoPath, TimeSpan.Zero, firstPath, cancellationToken);
        await ExtractSingleFrameAsync(videoPath, LastFrameSeek(duration), lastPath, cancellationToken);

        // The frames are put in time order: the first frame, then the scene changes, then the last
        // frame. The two pinned frames are added even though a scene frame may show the same
        // picture.
        var chronological = new List<FrameFile> { new(firstPath, TimeSpan.Zero) }
            .Concat(sceneFrames.Select((path, i) => new FrameFile(path, times[i])))
            .Append(new FrameFile(lastPath, LastFrameSeek(duration)))
            .ToList();

        // The first and last frames are kept as well when the list is thinned, because the even
        // selection always includes both ends.
        if (chronological.Count <= budget)
        {
            return chronological;
        }

        return EvenlySelectIndices(chronological.Count, budget).Select(i => chronological[i]).ToList();
    }

    /// <summary>
    /// Only showinfo lines are read, and each one carries the pts_time of a frame that select let
    /// through.
    /// </summary>
    internal static IReadOnlyList<TimeSpan> SelectedFrameTimes(string ffmpegLog) =>
        ffmpegLog
            .Split('\n')
            .Where(line => line.Contains("showinfo", StringComparison.Ordinal))
            .Select(line => PtsTime().Match(line))
            .Where(match => match.Success)
            .Select(match => TimeSpan.FromSeconds(double.Parse(match.Groups["t"].Value, CultureInfo.InvariantCulture)))
            .ToList();

    /// <summary>
    /// Matches whole seconds or seconds with decimals.
    /// </summary>
    [GeneratedRegex(@"pts_time:\s*(?<t>\d+(?:\.\d+)?)", RegexOptions.CultureInvariant, RegexTimeoutMs)]
    private static partial Regex PtsTime();

    /// <summary>
    /// Seek evenly across <paramref name="duration"/>. Used when scene-change detection
    /// fails or under-fires. Pulls each frame with a <c>-ss</c> seek so the cost stays
    /// proportional to the count, not the input file size.
    /// </summary>
    private async Task<IReadOnlyList<FrameFile>> SampleEvenlyAsync(
        string videoPath, string framesDir, TimeSpan duration, int count, CancellationToken cancellationToken)
    {
        // A recording reported as zero length still gets exactly one frame, taken at zero.
        if (duration <= TimeSpan.Zero)
        {
            count = 1;
        }

        var preview = LastFrameSeek(duration);
        var frames = new List<FrameFile>(count);
        for (var i = 0; i < count; i++)
        {
            // Endpoints are pinned so the very first frame and the last visible frame are
            // always reached; in between they are spread evenly.
            var timestamp = count == 1 ? TimeSpan.Zero : TimeSpan.FromTicks(preview.Ticks * i / (count - 1));
            var file = Path.Combine(framesDir, $"even_{i:D5}.jpg");
            await ExtractSingleFrameAsync(videoPath, timestamp, file, cancellationToken);
            // A seek that produced no file is skipped. The list may then be shorter than count.
            if (File.Exists(file))
            {
                frames.Add(new FrameFile(file, timestamp));
            }
        }
        return frames;
    }

    /// <summary>
    /// Reads the saved frames into service keyframes, in the order the caller gives them.
    /// </summary>
    private static async Task<IReadOnlyList<ForgeKeyframe>> ReadKeyframesAsync(
        IReadOnlyList<FrameFile> frames, CancellationToken cancellationToken)
    {
        var keyframes = new List<ForgeKeyframe>(frames.Count);
        // A frame that ffmpeg did not write is skipped, so the result can be shorter than the list
        // passed in.
        foreach (var frame in frames.Where(f => File.Exists(f.Path)))
        {
            var bytes = await File.ReadAllBytesAsync(frame.Path, cancellationToken);
            keyframes.Add(new ForgeKeyframe(frame.Offset, new UiScreenshot(Convert.ToBase64String(bytes), "image/jpeg")));
        }

        return keyframes;
    }

    /// <summary>
    /// Seek point for the last frame: 100 ms before the end, or zero for shorter recordings.
    /// </summary>
    private static TimeSpan LastFrameSeek(TimeSpan duration) =>
        duration > TimeSpan.FromMilliseconds(100)
            ? duration - TimeSpan.FromMilliseconds(100)
            : TimeSpan.Zero;

    /// <summary>
    /// One re-encoded, downscaled still at <paramref name="timestamp"/> — see
    /// <see cref="MaxLongEdgePixels"/>. A frame ffmpeg does not write is skipped later,
    /// where the callers check for the file.
    /// </summary>
    private async Task ExtractSingleFrameAsync(string videoPath, TimeSpan timestamp, string outputPath, CancellationToken cancellationToken)
    {
        var filter =
            $"scale='min({MaxLongEdgePixels}\\,iw)':-2:flags=lanczos";

        // The seek is formatted with the invariant culture so the decimal separator is always a
        // dot, whatever the machine's locale.
        var seek = timestamp.ToString("hh\\:mm\\:ss\\.fff", CultureInfo.InvariantCulture);

        await RunFfmpegAsync(
            [
                "-ss", seek, "-i", videoPath, "-frames:v", "1",
                "-vf", filter, "-pix_fmt", JpegPixelFormat, "-qscale:v", "3",
                outputPath
            ],
            cancellationToken);
    }

    /// <summary>
    /// Re-encodes the audio track to MP3 segments of <see cref="_audioChunkLength"/> via
    /// the ffmpeg segment muxer. Segments are mono 16 kHz / 64 kbps, enough for speech and
    /// small enough that a long recording stays compact.
    /// </summary>
    private async Task<IReadOnlyList<AudioChunk>> ExtractAudioChunksAsync(
        string videoPath, string workDir, TimeSpan duration, CancellationToken cancellationToken)
    {
        var audioDir = Path.Combine(workDir, "audio");
        Directory.CreateDirectory(audioDir);

        var segmentSeconds = _audioChunkLength.TotalSeconds.ToString(CultureInfo.InvariantCulture);

        await RunFfmpegAsync(
            [
                "-i", videoPath,
                "-vn",
                "-ac", "1",
                "-ar", "16000",
                "-b:a", "64k",
                "-f", "segment",
                "-segment_time", segmentSeconds,
                "-reset_timestamps", "1",
                Path.Combine(audioDir, "part_%03d.mp3")
            ],
            cancellationToken);

        // Ordinal order matches time order only because the segment names are zero-padded, as in
        // part_%03d.
        var parts = Directory.GetFiles(audioDir, "part_*.mp3")
            .OrderBy(f => f, StringComparer.Ordinal)
            .ToList();

        var chunks = new List<AudioChunk>(parts.Count);
        for (var i = 0; i < parts.Count; i++)
        {
            var bytes = await File.ReadAllBytesAsync(parts[i], cancellationToken);
            // An empty segment file has no audio to send, so it is left out.
            if (bytes.Length == 0)
            {
                continue;
            }

            // The offset comes from the part's index, not from the number of chunks kept. A
            // skipped empty part therefore leaves a gap rather than shifting the later chunks
            // earlier.
            var offset = _audioChunkLength * i;
            chunks.Add(new AudioChunk(offset, ChunkLength(offset, duration), Convert.ToBase64String(bytes)));
        }

        return chunks;
    }

    private TimeSpan ChunkLength(TimeSpan start, TimeSpan duration)
    {
        var remaining = duration - start;
        // Only the last chunk is shorter. With a 12-minute recording and 5-minute chunks, the
        // offsets are 0, 5 and 10 minutes, and the last chunk is 2 minutes long. If the remaining
        // time is zero or negative, the full chunk length is reported.
        return remaining > TimeSpan.Zero && remaining < _audioChunkLength ? remaining : _audioChunkLength;
    }

    private static IReadOnlyList<int> EvenlySelectIndices(int total, int count)
    {
        // When there are enough slots for every entry, all indices are returned in order.
        if (count >= total)
        {
            return [.. Enumerable.Range(0, total)];
        }

        // Reached only when count is below total. A count of 0 or 1 keeps just the first entry,
        // and this also avoids dividing by zero below.
        if (count <= 1)
        {
            return [0];
        }

        var seen = new HashSet<int>();
        var indices = new List<int>(count);
        for (var i = 0; i < count; i++)
        {
            // Spreads the picks from index 0 to total-1, so the first and last entries are always
            // kept. For example, total 10 and count 4 give i × 9 / 3, which is 0, 3, 6 and 9. The
            // set drops any index that rounding produces twice, so the result can be shorter than
            // count.
            var idx = (int)Math.Round((double)i * (total - 1) / (count - 1));
            if (seen.Add(idx))
            {
                indices.Add(idx);
            }
        }

        return indices;
    }

    /// <summary>
    /// Runs the scene-change pass with <c>-fps_mode vfr</c>, falling back to the older
    /// <c>-vsync vfr</c> when this ffmpeg does not know the option.
    /// </summary>
    private async Task<string> RunSceneSelectAsync(
        string videoPath, string sceneFilter, string scenePattern, CancellationToken cancellationToken)
    {
        try
        {
            // The JPEG pixel format and quality match the single-frame extraction, so scene frames
            // and pinned frames come out alike.
            return await RunFfmpegAsync(["-i", videoPath, "-vf", sceneFilter, "-fps_mode", "vfr", "-pix_fmt", JpegPixelFormat, "-qscale:v", "3", scenePattern], cancellationToken);
        }
        catch (VideoDecompositionException ex) when (IsUnrecognizedOption(ex))
        {
            // Only an unknown-option failure is retried under the old name; any other
            // failure propagates as it is.
            return await RunFfmpegAsync(
                ["-i", videoPath, "-vf", sceneFilter, "-vsync", "vfr", "-pix_fmt", JpegPixelFormat, "-qscale:v", "3", scenePattern],
                cancellationToken);
        }
    }

    /// <summary>
    /// `Unrecognized option` / `Option not found` are what an ffmpeg build without the
    /// option says; anything else — a corrupt input, a codec it cannot decode — is a real
    /// failure and belongs to whoever read the error.
    /// </summary>
    private static bool IsUnrecognizedOption(VideoDecompositionException ex) =>
        ex.Message.Contains("Unrecognized option", StringComparison.OrdinalIgnoreCase) ||
        ex.Message.Contains("Option not found", StringComparison.OrdinalIgnoreCase);

    /// <summary>Runs an ffmpeg step against the ffmpeg located for this machine; returns its standard error.</summary>
    private async Task<string> RunFfmpegAsync(IReadOnlyList<string> arguments, CancellationToken cancellationToken)
    {
        // The locator runs again for each step, so every ffmpeg call looks up the binaries afresh.
        var binaries = await _find(cancellationToken) ?? throw MissingFfmpegException();
        var run = await RunToolAsync(binaries.Ffmpeg, arguments, cancellationToken);
        return run.Stderr;
    }

    /// <summary>
    /// Runs a tool to completion and returns its output. Cancelling the token kills the
    /// process instead of waiting for it, and a process that writes nothing for the stall
    /// timeout is stopped as well.
    /// </summary>
    private async Task<(string Stdout, string Stderr)> RunToolAsync(
        string binary, IReadOnlyList<string> arguments, CancellationToken cancellationToken)
    {
        var name = Path.GetFileName(binary);

        var start = new ProcessStartInfo(binary)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        Process process;
        try
        {
            // Process.Start can return null without throwing, and that case gets its own message.
            process = Process.Start(start) ?? throw new VideoDecompositionException($"{name} did not start.", null);
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // A start failure where the file is gone is reported as a missing ffmpeg. Otherwise
            // the binary exists but could not run, so the broken-install repair advice is shown.
            if (!File.Exists(binary))
            {
                throw MissingFfmpegException(ex);
            }

            throw new VideoDecompositionException(
                $"{name} at {binary} could not be started ({ex.Message}). {BrokenRemedy(binary)}",
                ex);
        }

        using (process)
        {
            // This watchdog is linked to the token passed in, which is the deadline inside
            // DecomposeAsync.
            using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            // A silent ffmpeg is not a slow one: the watchdog measures time since the last
            // output, not since the start.
            stall.CancelAfter(_stallTimeout);

            // Every read counts as activity, so an ffmpeg that writes progress never trips this.
            var stdoutTask = DrainAsync(process.StandardOutput, onActivity: () => stall.CancelAfter(_stallTimeout));
            var stderrTask = DrainAsync(process.StandardError, onActivity: () => stall.CancelAfter(_stallTimeout));

            try
            {
                // The wait uses the stall token. It also links the caller's token, so either one
                // ends the wait.
                await process.WaitForExitAsync(stall.Token);
            }
            catch (OperationCanceledException stalled)
            {
                KillQuietly(process);

                // Let both readers reach the end of the output after the kill.
                await Task.WhenAll(stdoutTask, stderrTask);

                // The caller's own cancellation propagates as is; otherwise the stall
                // watchdog fired.
                if (cancellationToken.IsCancellationRequested)
                {
                    throw;
                }

                throw new VideoDecompositionException(
                    $"{name} at {binary} wrote nothing for {Describe(_stallTimeout)}, so TestForge stopped it. " +
                    $"It may be hanging: run \"ffmpeg -version\" in a terminal to check that it works, then try again.",
                    stalled);
            }

            var stdout = await stdoutTask;
            var stderr = await stderrTask;
            if (process.ExitCode != 0)
            {
                // A non-zero exit includes ffmpeg's stderr in the message. IsUnrecognizedOption
                // depends on that text to decide whether to retry.
                throw new VideoDecompositionException($"{name} failed (exit code {process.ExitCode}): {stderr.Trim()}", null);
            }

            return (stdout, stderr);
        }
    }

    /// <summary>
    /// Drains until end of output rather than until exit — reading only after exit
    /// deadlocks once output exceeds the pipe buffer. <paramref name="onActivity"/> is
    /// called after each read and keeps the stall watchdog from firing.
    /// </summary>
    private static async Task<string> DrainAsync(StreamReader reader, Action onActivity)
    {
        var text = new StringBuilder();
        var chunk = new char[OutputReadBufferChars];

        int read;
        // The read is not tied to any token. It ends only at end of output, which arrives after a
        // normal exit or after the kill.
        while ((read = await reader.ReadAsync(chunk, CancellationToken.None)) > 0)
        {
            text.Append(chunk, 0, read);
            onActivity();
        }

        return text.ToString();
    }

    /// <summary>
    /// Kills ffmpeg and its whole process tree. Best-effort by construction: the process
    /// can exit on its own between the decision to kill and the kill, and that is not an
    /// error worth reporting.
    /// </summary>
    private static void KillQuietly(Process process)
    {
        try
        {
            // Kills the whole process tree, so no child process keeps the pipes open.
            process.Kill(entireProcessTree: true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or AggregateException)
        {
        }
    }

    /// <summary>
    /// Also used when starting the binary fails because the file no longer exists.
    /// </summary>
    private static VideoDecompositionException MissingFfmpegException(Exception? inner = null) =>
        new(
            $"TestForge needs ffmpeg to process this video, and it could not find an ffmpeg installation on this machine. " +
            $"Install it with the command on the TestForge page, or set the BRIDAVAN_FFMPEG_DIR " +
            $"environment variable to the folder that holds ffmpeg and ffprobe, then try again. " +
            $"Setup instructions: {FfmpegDocsUrl}",
            inner);
}
