using BridaVan.TestCenter.Services.Forge;

namespace BridaVan.Operations.Run.Services.Forge;

/// <summary>
/// Renders a captured flow video and its transcript as the text and image blocks
/// forge sends with a prompt.
/// </summary>
public static class ForgeVideoPrompt
{
    /// <summary>
    /// The keyframes as content blocks — each one a caption and the picture it captions,
    /// so the model doesn't have to infer which frame answers which.
    /// </summary>
    public static List<Messages.ContentBlock> Blocks(ForgeVideo video)
    {
        // Two blocks per keyframe, a caption and then its image, so capacity is exactly twice the
        // keyframe count.
        var blocks = new List<Messages.ContentBlock>(video.Keyframes.Count * 2);
        foreach (var frame in video.Keyframes)
        {
            blocks.Add(new Messages.TextBlock
            {
                Text = $"Keyframe at [{ForgeTimestamps.Format(frame.Offset)}]:",
            });
            // The image must come straight after its caption; the pairing rests on this order
            // alone.
            blocks.Add(ForgeParsing.ImageBlockOf(frame.Image));
        }
        return blocks;
    }

    /// <summary>
    /// What the video is and how long it runs, followed by its transcript.
    /// </summary>
    public static string Premise(ForgeVideo video)
    {
        // The keyframe count here has to match the blocks built by Blocks, since the text refers
        // to them as shown above.
        var overview = $"Screencast, {ForgeTimestamps.Format(video.Duration)} long, shown as {video.Keyframes.Count} " +
            $"keyframes above. Keyframes and transcript lines carry [mm:ss] timestamps — match what the " +
            $"narrator says to the keyframe shown at the same time.";

        // Blank or whitespace-only transcripts count as absent, so the model is told plainly to
        // rely on frames instead of receiving an empty heading.
        var transcript = string.IsNullOrWhiteSpace(video.Transcript)
            ? "The screencast has no voiceover — rely on the frames alone."
            : "Voiceover transcript:\n" + video.Transcript.Trim();

        // A blank line separates overview and transcript, the same paragraph break Of and Append
        // use.
        return overview + "\n\n" + transcript;
    }

    /// <summary>
    /// Whatever video attachments are present, laid out as the blocks they ride in with a
    /// paragraph telling the model what it's looking at — the empty pair when there are none.
    /// </summary>
    public static (List<Messages.ContentBlock> Blocks, string Text) Of(
        IReadOnlyList<ForgeAttachment> attachments)
    {
        var blocks = new List<Messages.ContentBlock>();
        var text = new List<string>();

        // Non-video attachments are skipped; with none at all the result is an empty list and an
        // empty string.
        foreach (var video in attachments.OfType<VideoAttachment>())
        {
            blocks.AddRange(Blocks(video.Video));
            // Each video's paragraph is prefixed with its name so several videos stay
            // distinguishable, though their frames share one block list in attachment order.
            text.Add($"Video {video.Name}:\n{Premise(video.Video)}");
        }

        return (blocks, string.Join("\n\n", text));
    }

    /// <summary>
    /// Appends the video text to a prompt as a paragraph after it, leaving the prompt
    /// unchanged when there is no video text.
    /// </summary>
    public static string Append(string opening, string videoText) =>
        videoText.Length == 0 ? opening : opening + "\n\n" + videoText;
}

/// <summary>
/// A captured screencast reduced to keyframes and audio chunks.
/// </summary>
/// <param name="Keyframes">
/// Frames in capture order. Each <see cref="ForgeKeyframe.Offset"/> is from the start of the recording.
/// </param>
/// <param name="AudioChunks">
/// The narration split into windows, each one with its place on the recording's timeline.
/// </param>
/// <param name="AudioMediaType">
/// Container of the per-chunk payload.
/// </param>
/// <param name="Duration">
/// Total recording length.
/// </param>
public sealed record VideoDecomposition(
    IReadOnlyList<ForgeKeyframe> Keyframes,
    IReadOnlyList<AudioChunk> AudioChunks,
    Messages.AudioMediaType AudioMediaType,
    TimeSpan Duration
)
{
    /// <summary>
    /// Silent recordings have zero chunks rather than a null list.
    /// </summary>
    public bool HasAudio => AudioChunks.Count > 0;
}

/// <summary>
/// One window of the recording's audio.
/// </summary>
/// <param name="Start">Where in the recording the window begins.</param>
/// <param name="Length">How much of it</param>
/// <param name="Base64Data">One window's audio, encoded for transport.</param>
public sealed record AudioChunk(TimeSpan Start, TimeSpan Length, string Base64Data);

/// <summary>
/// Thrown when a video can't be decomposed into keyframes and audio.
/// </summary>
public sealed class VideoDecompositionException : Exception
{
    /// <summary>
    /// New instance.
    /// </summary>
    public VideoDecompositionException(string message, Exception? innerException = null) : base(message, innerException)
    {
    }
}
