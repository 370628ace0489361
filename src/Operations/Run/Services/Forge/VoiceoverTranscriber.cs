namespace BridaVan.Operations.Run.Services.Forge;

using BridaVan.Messages;
using BridaVan.Models;
using BridaVan.TestCenter.Services.Forge;

/// <summary>Turns a session's voiceover into text, on the hub's Gemini model.</summary>
public sealed class VoiceoverTranscriber : IVoiceoverTranscriber
{
    private readonly Engine.ModelProviderService _providers;
    private readonly Shared.Pricing.ModelPricingResolver _pricing;

    /// <summary>
    /// Output cap per chunk call.
    /// </summary>
    private const int ChunkMaxOutputTokens = 8192;

    /// <summary>
    /// Sampling on a retry — the first call leaves <c>Temperature</c> unset.
    /// </summary>
    private const float RetryTemperature = 0.7f;

    /// <summary>
    /// Wires the transcriber to the hub session and the live pricing catalog.
    /// </summary>
    public VoiceoverTranscriber(Engine.ModelProviderService providers, Shared.Pricing.ModelPricingResolver pricing)
    {
        _providers = providers;
        _pricing = pricing;
    }

    /// <inheritdoc/>
    public async Task<VoiceoverTranscript> TranscribeAsync(
        IReadOnlyList<AudioChunk> chunks,
        AudioMediaType mediaType,
        CancellationToken cancellationToken = default)
    {
        // An empty chunk list returns before the provider lookup, so a session with no audio costs
        // nothing and does not need a signed-in workspace.
        if (chunks.Count == 0)
        {
            return VoiceoverTranscript.None;
        }

        // Resolved once per pass and captured by the local function, so every chunk goes to the
        // same provider.
        var provider = _providers.ForTranscription()?.Provider
                       ?? throw new InvalidOperationException(
                           "No hub model is available for voiceover transcription — sign in to a workspace first.");

        // The rate card is resolved once for the pass, not per chunk.
        var rate = await _pricing.ResolveAsync(Shared.BridaVanModels.Gemini.Id);

        // Chunk ordering, retries and stitching into one timeline belong to ChunkedTranscription;
        // this method only supplies the per-chunk call.
        return await ChunkedTranscription.RunAsync(chunks, TranscribeChunkAsync, cancellationToken);

        // One segment in, one call out.
        async Task<ChunkReply> TranscribeChunkAsync(AudioChunk chunk, bool retry, CancellationToken token)
        {
            // The instruction asks for times within this clip, starting at [00:00]; shifting them
            // onto the session timeline is left to the caller of this function.
            var request = Message.User(
                new AudioBlock
                {
                    Source = new Base64AudioSource { Data = chunk.Base64Data, MediaType = mediaType },
                },
                new TextBlock { Text = TranscriptionInstruction(chunk.Length) });

            var response = await provider.CreateMessageAsync(
                new CreateMessageRequest
                {
                    Messages = [request],
                    MaxTokens = ChunkMaxOutputTokens,
                    Temperature = retry ? RetryTemperature : null,
                },
                token);

            // Only text blocks count; a null Content yields an empty string, which is read as
            // silence.
            var text = string.Concat((response.Content ?? []).OfType<TextBlock>().Select(b => b.Text)).Trim();
            // A missing Usage is priced as zero tokens, not rejected.
            var usage = response.Usage ?? Usage.Zero;
            var reply = new ForgeReply(
                Text: text,
                InputTokens: usage.InputTokens,
                OutputTokens: usage.OutputTokens,
                CacheWriteTokens: usage.CacheCreationInputTokens,
                CacheReadTokens: usage.CacheReadInputTokens,
                ModelId: Shared.BridaVanModels.Gemini.Id,
                ModelLabel: "BridaVan Hub · Gemini");

            // Hitting the output cap is reported as truncation so the runner can tell a cut-off
            // reply from a complete one.
            return new ChunkReply(text, response.StopReason == StopReason.MaxTokens, ForgeParsing.ToCost(reply, rate));
        }
    }

    /// <summary>
    /// The prompt sent with every chunk.
    /// </summary>
    /// <param name="clipLength">Length of this chunk's audio, for the offset framing.</param>
    private static string TranscriptionInstruction(TimeSpan clipLength)
    {
        // Telling the model the clip length gives it a bound for its timestamps, for example a
        // 4:30 clip should produce nothing past [04:30].
        var clip = ForgeTimestamps.Format(clipLength);

        return
            "Transcribe the spoken voiceover in this audio clip verbatim, in its original language " +
            "(usually English or German) — do not translate. " +
            $"The clip is {clip} long. " +
            "Start each sentence — or, for a long sentence, each phrase of at most about 15 seconds — " +
            "on a new line that begins with its start time within THIS clip as [mm:ss], " +
            "counting from [00:00]. " +
            "Output only those lines: no speaker labels, no summary, no commentary, no markdown. " +
            "If nobody speaks, output nothing. " +
            "Never repeat a phrase unless the speaker actually repeats it.";
    }
}
