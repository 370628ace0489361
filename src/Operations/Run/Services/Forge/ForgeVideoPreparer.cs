using System;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.TestCenter.Services.Forge;

namespace BridaVan.Operations.Run.Services.Forge;

/// <summary>
/// Turns a screen recording into what the drafter sees — the sampled frames and, when the
/// recording has narration, what was said.
///
/// Narration is the difference between a recording of guesses and a recording of intent. A
/// silent video says nothing about *why* the recorder paused, retried, or scrolled; the voice
/// does. It is the cheapest intent channel there is, because someone is already talking.
///
/// And it cannot be required. Screen recordings are often made without sound, and a drafter that
/// refused them would be useless depending on how the video was made. So a transcription
/// failure, or a silent video, simply yields frames alone.
/// </summary>
public sealed class ForgeVideoPreparer : IForgeVideoPreparer
{
    public ForgeVideoPreparer(IVideoDecomposer decomposer, IVoiceoverTranscriber transcriber)
    {
        _decomposer = decomposer;
        _transcriber = transcriber;
    }

    private readonly IVideoDecomposer _decomposer;
    private readonly IVoiceoverTranscriber _transcriber;

    public async Task<ForgeVideo> PrepareAsync(string videoPath, CancellationToken cancellationToken = default)
    {
        // Decomposition failures are not caught here; without frames there is nothing to fall back
        // to.
        var decomposition = await _decomposer.DecomposeAsync(videoPath, cancellationToken);

        try
        {
            var transcript = await _transcriber.TranscribeAsync(
                decomposition.AudioChunks,
                decomposition.AudioMediaType,
                cancellationToken
            );

            return new ForgeVideo(
                decomposition.Keyframes,
                transcript.Text,
                transcript.Cost,
                transcript.Warning,
                decomposition.Duration,
                transcript.Parts,
                transcript.TranscribedParts
            );
        }
        catch (Exception ex) when (Shared.Boundary.Tolerates(ex))
        {
            // On transcription failure the frames are kept, cost is reported as none, and all
            // audio parts count as untranscribed (for example 4 parts, 0 transcribed).
            return new ForgeVideo(
                decomposition.Keyframes,
                "",
                ForgeCost.None,
                TranscriptionSkippedWarning(ex),
                decomposition.Duration,
                decomposition.AudioChunks.Count,
                0
            );
        }
    }

    private static string TranscriptionSkippedWarning(Exception ex)
    {
        // API errors give status and detail; other exceptions give their message.
        var reason = ex is ApiException api ? ApiDetail(api) : ex.Message;

        return $"Couldn't transcribe the voiceover ({reason}). Forge works from the video frames only. "
            + "Forge transcribes on the hosted Gemini model — if your workspace can't use it for audio yet, "
            + "the narration is skipped.";
    }

    private static string ApiDetail(ApiException api)
    {
        // Shows both the numeric and named status, for example "429 TooManyRequests".
        var status = api.StatusCode is { } code
            ? $"the hosted Gemini model returned {(int)code} {code}"
            : "the hosted model returned an error";

        return api.Detail is null ? status : $"{status}: {api.Detail}";
    }
}
