using System;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.Shared.Pricing;
using BridaVan.TestCenter.Services.Forge;

namespace BridaVan.Operations.Run.Services.Forge;

/// <summary>
/// Composes video decomposition and voiceover transcription — the Forge
/// engine's one implementation of the app-owned video preparation.
/// </summary>
public sealed class ForgeVideoPreparer : IForgeVideoPreparer
{
    private readonly IVideoDecomposer _decomposer;
    private readonly IVoiceoverTranscriber _transcriber;

    public ForgeVideoPreparer(
        IVideoDecomposer decomposer,
        IVoiceoverTranscriber transcriber)
    {
        _decomposer = decomposer;
        _transcriber = transcriber;
    }

    public async Task<ForgeVideo> PrepareAsync(string videoPath, CancellationToken cancellationToken = default)
    {
        // Decomposition runs outside the try, so a decomposition failure propagates to the caller;
        // only transcription failures below fall back to a frames-only video.
        var decomposition = await _decomposer.DecomposeAsync(videoPath, cancellationToken);
        try
        {
            var transcript = await _transcriber.TranscribeAsync(
                decomposition.AudioChunks,
                decomposition.AudioMediaType,
                cancellationToken);
            // The transcript's text, cost, warning and part counts all come from the transcriber;
            // the keyframes and duration always come from the decomposition.
            return new ForgeVideo(
                decomposition.Keyframes,
                transcript.Text,
                transcript.Cost,
                transcript.Warning,
                decomposition.Duration,
                transcript.Parts,
                transcript.TranscribedParts);
        }
        // ReSharper disable once BadExceptionsOfThisType
        catch (Exception ex) when (BridaVan.Shared.Boundary.Tolerates(ex))
        {
            // Hosted Gemini transcription is a preview on the operator's cloud
            // account. The frames alone still support test and plan creation,
            // so a transcription failure must not spend them.
            return new ForgeVideo(
                decomposition.Keyframes,
                string.Empty,
                ForgeCost.None,
                TranscriptionSkippedWarning(ex),
                decomposition.Duration,
                decomposition.AudioChunks.Count,
                0);
        }
    }

    /// <summary>
    /// Builds the warning carried on a frames-only video; API failures get a status-based detail,
    /// and any other tolerated exception contributes its message.
    /// </summary>
    private static string TranscriptionSkippedWarning(Exception ex)
    {
        var detail = ex is ApiException api ? ApiDetail(api) : ex.Message;
        return $"Couldn't transcribe the voiceover ({detail}). "
               + "Forge works from the video frames only. Forge transcribes on the "
               + "hosted Gemini model — if your workspace can't use it for audio yet, "
               + "the narration is skipped.";
    }

    private static string ApiDetail(ApiException api)
    {
        // With a status code the detail reads like "returned 403 Forbidden", the number first and
        // then the enum name.
        var code = api.StatusCode is { } status
            ? $"the hosted Gemini model returned {(int)status} {status}"
            : "the hosted model returned an error";
        // The API detail is appended after a colon only when present, so a null detail never
        // leaves a dangling separator.
        return api.Detail is null ? code : $"{code}: {api.Detail}";
    }
}
