namespace BridaVan.Operations.Run.Services.Forge;

using BridaVan.TestCenter.Services.Forge;

/// <summary>What the transcription pass produced from a session's voiceover.</summary>
///
/// <param name="Text">
/// The transcript — one <c>[mm:ss] text</c> line per sentence, on the session's timeline.
/// Empty when nobody spoke or the model heard nothing, and in that case there is nothing to write.
/// </param>
///
/// <param name="Cost">
/// What transcribing cost, counted into the session's cost alongside the exploration and the
/// analysis. <see cref="ForgeCost.None"/> when the audio was never sent.
/// </param>
///
/// <param name="Parts">
/// How many audio segments the voiceover split into — one for a video or a short note, several for
/// a long recording.
/// </param>
///
/// <param name="TranscribedParts">
/// How many of them were actually transcribed. Smaller than <see cref="Parts"/> when the model
/// failed on some segment and gave up on it; the transcript is then partial and says so in
/// <see cref="Warning"/>.
/// </param>
///
/// <param name="Warning">
/// Why part of the voiceover is missing, when it is — null for a complete transcript. The report
/// carries it so a reader is not left with a silent gap.
/// </param>
public sealed record VoiceoverTranscript(string Text, ForgeCost Cost, int Parts, int TranscribedParts, string? Warning)
{
    /// <summary>
    /// No transcript at all — no audio to send, or a transcriber that does nothing.
    /// </summary>
    public static readonly VoiceoverTranscript None = new(string.Empty, ForgeCost.None, Parts: 0, TranscribedParts: 0, Warning: null);
}
