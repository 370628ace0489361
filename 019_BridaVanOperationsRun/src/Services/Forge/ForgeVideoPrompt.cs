using System;
using System.Collections.Generic;
using System.Linq;
using BridaVan.Messages;
using BridaVan.TestCenter.Services.Forge;

namespace BridaVan.Operations.Run.Services.Forge;

/// <summary>
/// Projects a prepared video — keyframes plus the transcript of its narration —
/// into conversation premise. Each frame is preceded by a text block stating
/// its timestamp, so the model can pair what the narrator says with what is on
/// screen at that moment.
/// </summary>
public static class ForgeVideoPrompt
{
    public static List<ContentBlock> Blocks(ForgeVideo video)
    {
        // Capacity is twice the keyframe count because each frame contributes exactly one
        // timestamp label and one image block.
        var blocks = new List<ContentBlock>(video.Keyframes.Count * 2);
        foreach (var keyframe in video.Keyframes)
        {
            // The label comes right before its image so the model can tie each frame to the
            // [mm:ss] stamps in the transcript.
            blocks.Add(new TextBlock
            {
                Text = $"Keyframe at [{ForgeTimestamps.Format(keyframe.Offset)}]:",
            });
            blocks.Add(ForgeParsing.ImageBlockOf(keyframe.Image));
        }

        return blocks;
    }

    public static string Premise(ForgeVideo video)
    {
        var opening = $"Screencast, {ForgeTimestamps.Format(video.Duration)} long, shown as "
                      + $"{video.Keyframes.Count} keyframes above. Keyframes and transcript lines "
                      + "carry [mm:ss] timestamps — match what the narrator says to the keyframe "
                      + "shown at the same time.";
        // A blank or whitespace-only transcript, as after a skipped transcription, is replaced by
        // an explicit note telling the model to rely on the frames.
        var narration = string.IsNullOrWhiteSpace(video.Transcript)
            ? "The screencast has no voiceover — rely on the frames alone."
            : $"Voiceover transcript:\n{video.Transcript.Trim()}";
        return opening + "\n\n" + narration;
    }

    /// <summary>
    /// Collects the opening content blocks and the media premise from any video
    /// attachments, in attachment order.
    /// </summary>
    public static (List<ContentBlock> Blocks, string Premise) Of(IReadOnlyList<ForgeAttachment> attachments)
    {
        var blocks = new List<ContentBlock>();
        var premises = new List<string>();
        // Non-video attachments are ignored here; with no videos this returns an empty block list
        // and an empty premise.
        foreach (var video in attachments.OfType<VideoAttachment>())
        {
            blocks.AddRange(Blocks(video.Video));
            // Each premise is prefixed with the attachment name so several videos stay
            // distinguishable in the joined text.
            premises.Add($"Video {video.Name}:\n{Premise(video.Video)}");
        }

        return (blocks, string.Join("\n\n", premises));
    }

    /// <summary>
    /// Appends the media premise after a Forge turn's opening text, when there
    /// is any.
    /// </summary>
    public static string Append(string opening, string videoText)
    {
        // An empty media premise leaves the opening unchanged instead of adding a trailing blank
        // separator.
        return videoText.Length == 0 ? opening : opening + "\n\n" + videoText;
    }
}
