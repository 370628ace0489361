using BridaVan.AppData.Models;
using BridaVan.Configuration;
using BridaVan.Messages;
using BridaVan.Models;
using BridaVan.Operations.Run.Services.Runs;
using BridaVan.Shared;
using BridaVan.Shared.Pricing;
using BridaVan.TestCenter.Services.Forge;

namespace BridaVan.Operations.Run.Services.Forge;

/// <summary>
/// Transcribes a video's voiceover with hub Gemini into a transcript with per-line start times.
/// The clip's audio chunks are transcribed one by one and combined by <c>ChunkedTranscription</c>.
/// </summary>
public sealed class VoiceoverTranscriber : IVoiceoverTranscriber
{
    private readonly VlmProviderResolver _providers;
    private readonly TokenProvider _tokenProvider;
    private readonly WorkspaceState _workspace;
    private readonly ModelPricingResolver _pricing;
    private readonly IConfigService? _config;

    private const int ChunkMaxOutputTokens = 8192;

    private const float RetryTemperature = 0.7f;

    public VoiceoverTranscriber(
        VlmProviderResolver providers,
        TokenProvider tokenProvider,
        WorkspaceState workspace,
        ModelPricingResolver pricing,
        IConfigService? config = null)
    {
        _providers = providers;
        _tokenProvider = tokenProvider;
        _workspace = workspace;
        _pricing = pricing;
        _config = config;
    }

    /// <inheritdoc />
    public async Task<VoiceoverTranscript> TranscribeAsync(
        IReadOnlyList<AudioChunk> chunks,
        AudioMediaType mediaType,
        CancellationToken cancellationToken = default)
    {
        // An empty chunk list returns the empty transcript before credentials are checked, so an
        // empty video never needs a signed-in workspace.
        if (chunks.Count == 0)
            return VoiceoverTranscript.None;

        // Throws rather than returning an empty transcript: without hub credentials there is no
        // provider to ask at all.
        var credentials = HubCredentials.Current(_workspace, _tokenProvider)
            ?? throw new InvalidOperationException("No hub model is available for voiceover transcription — sign in to a workspace first.");

        // Transcription always uses Gemini (audio needs it) and bills Gemini's tokens, so the rate is Gemini's.
        var provider = _providers.ResolveHosted(
            credentials.WorkspaceId,
            credentials.AuthorizationHeader,
            InferenceConfig.EndpointOf(_config),
            BridaVanModels.Gemini.Id);
        // The rate is resolved once per video and shared by every chunk; a null rate is passed
        // through to the cost calculation as it is.
        var rate = await _pricing.ResolveAsync(BridaVanModels.Gemini.Id);

        // Each chunk call receives a retry flag from the combiner, which decides when a chunk is
        // asked again and how the replies are joined.
        return await ChunkedTranscription.RunAsync(
            chunks,
            (chunk, retry, token) => TranscribeChunkAsync(provider, rate, chunk, mediaType, retry, token),
            cancellationToken);
    }

    private static async Task<ChunkReply> TranscribeChunkAsync(
        IVlmProvider provider,
        ModelRate? rate,
        AudioChunk chunk,
        AudioMediaType mediaType,
        bool retry,
        CancellationToken cancellationToken)
    {
        var message = Message.User(
            new AudioBlock
            {
                Source = new Base64AudioSource { Data = chunk.Base64Data, MediaType = mediaType },
            },
            new TextBlock { Text = TranscriptionInstruction(chunk.Length) });

        var response = await provider.CreateMessageAsync(new CreateMessageRequest
        {
            Messages = [message],
            MaxTokens = ChunkMaxOutputTokens,

            // Retrying at the same settings just repeats the reply; bumping temperature changes the sample.
            Temperature = retry ? RetryTemperature : null,
        }, cancellationToken);

        // Only text blocks count; a null content list yields an empty string, which the
        // instruction also asks for when nobody speaks.
        var text = string.Concat((response.Content ?? Array.Empty<ContentBlock>()).OfType<TextBlock>().Select(b => b.Text)).Trim();
        // A reply without usage is priced as zero tokens rather than failing the chunk.
        var usage = response.Usage ?? Usage.Zero;

        var reply = new ForgeReply(
            Reply: text,
            InputTokens: usage.InputTokens,
            OutputTokens: usage.OutputTokens,
            CacheCreationInputTokens: usage.CacheCreationInputTokens,
            CacheReadInputTokens: usage.CacheReadInputTokens,
            ModelId: BridaVanModels.Gemini.Id,
            Provider: "BridaVan Hub · Gemini",
            StopReason: null);

        // A reply cut off at the output limit is flagged as truncated so the combiner can tell it
        // from a complete one.
        return new ChunkReply(
            text,
            Truncated: response.StopReason == StopReason.MaxTokens,
            Cost: ForgeParsing.ToCost(reply, rate));
    }

    private static string TranscriptionInstruction(TimeSpan clipLength)
    {
        // Start times are relative to this clip, counting from [00:00]; shifting them to video
        // time is left to the combiner.
        return $"Transcribe the spoken voiceover in this audio clip verbatim, in its original language (usually English or German) — do not translate. The clip is {ForgeTimestamps.Format(clipLength)} long. Start each sentence — or, for a long sentence, each phrase of at most about 15 seconds — on a new line that begins with its start time within THIS clip as [mm:ss], counting from [00:00]. Output only those lines: no speaker labels, no summary, no commentary, no markdown. If nobody speaks, output nothing. Never repeat a phrase unless the speaker actually repeats it.";
    }
}
