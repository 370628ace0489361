using BridaVan.Extending;
using BridaVan.Messages;

namespace BridaVan.Operations.Run.Services.Forge;

public interface IForgeModelClient
{
    /// <summary>
    /// maxTokens null leaves the reply length to the client.
    /// </summary>
    Task<ForgeReply> CompleteAsync(
        IReadOnlyList<Message> messages,
        string system,
        int? maxTokens = null,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Checks that generated custom-tool source compiles before it is accepted.
/// </summary>
public interface ICustomToolCompiler
{
    /// <summary>Compile-checks the source; an empty list means it compiles.</summary>
    Task<IReadOnlyList<string>> CheckAsync(string source);
}

/// <summary>
/// retry marks a repeated attempt at the same chunk.
/// </summary>
internal delegate Task<ChunkReply> TranscribeChunk(
    AudioChunk chunk,
    bool retry,
    CancellationToken cancellationToken);

public interface IVoiceoverTranscriber
{
    /// <summary>
    /// Chunks are given in order as one recording of the stated media type.
    /// </summary>
    Task<VoiceoverTranscript> TranscribeAsync(
        IReadOnlyList<AudioChunk> chunks,
        AudioMediaType mediaType,
        CancellationToken cancellationToken = default);
}

public interface IVideoDecomposer
{
    Task<VideoDecomposition> DecomposeAsync(
        string videoPath,
        CancellationToken cancellationToken = default);
}
