using BridaVan.TestCenter.Services.Forge;

namespace BridaVan.Operations.Run.Services.Forge;

/// <summary>
/// What one call to transcribe a video's voiceover produced.
/// </summary>
public sealed record VoiceoverTranscript(
    string Text,
    ForgeCost Cost,
    int Parts,
    int TranscribedParts,
    string? Warning)
{
    /// <summary>
    /// Shared empty result: no text, no cost and zero parts, returned when there are no chunks.
    /// </summary>
    public static readonly VoiceoverTranscript None = new("", ForgeCost.None, Parts: 0, TranscribedParts: 0, Warning: null);
}
