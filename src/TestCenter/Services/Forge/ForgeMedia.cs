namespace BridaVan.TestCenter.Services.Forge;

/// <summary>An image handed to the model.</summary>
/// <param name="Base64Data">The image bytes, base64-encoded.</param>
public sealed record UiScreenshot(string Base64Data, string MediaType);

/// <summary>
/// One round the user answered.
/// <para>
/// Kept whole, not reduced to a list of requirements, so the model reads the question exactly as it was asked and
/// the answer to that exact question.
/// </para>
/// </summary>
/// <param name="Verdict">What the model said, and how it judged the proposal behind it.</param>
/// <param name="TesterReply">The user's answer, verbatim.</param>
public sealed record ForgeRound(ForgeVerdict Verdict, string TesterReply)
{
    /// <summary>The conversation the model asks against — what it asked, then what the user said.</summary>
    public static IEnumerable<string> Transcript(IEnumerable<ForgeRound> rounds) =>
        rounds
            .Where(r => !string.IsNullOrWhiteSpace(r.TesterReply))
            .Select(r => $"Q: {r.Verdict.MissingInfo.Trim()}\nA: {r.TesterReply.Trim()}");
}

/// <summary>A frame from a video, with where it falls in the video.</summary>
public sealed record ForgeKeyframe(TimeSpan Offset, UiScreenshot Image);

/// <summary>
/// A video, as the model sees it: frames for the picture, plain text for the sound.
/// </summary>
/// <param name="Keyframes">The frames taken from the video.</param>
/// <param name="Transcript">What was said in the video.</param>
/// <param name="Cost">The tokens the frames used, and what they cost.</param>
/// <param name="Warning">Why the video is thinner than the user expected, if it is.</param>
/// <param name="AudioParts">How many pieces the audio track was split into — 0 when there was no audio at all.</param>
/// <param name="TranscribedParts">How many of those pieces the transcriber brought back.</param>
/// <param name="Duration">How long the video is.</param>
public sealed record ForgeVideo(
    IReadOnlyList<ForgeKeyframe> Keyframes,
    string Transcript,
    ForgeCost Cost,
    string? Warning = null,
    TimeSpan Duration = default,
    int AudioParts = 0,
    int TranscribedParts = 0)
{
    /// <summary>
    /// Empty keyframes, empty transcript and zero cost, so callers can always hold a video instead
    /// of checking for null.
    /// </summary>
    public static readonly ForgeVideo None = new([], "", ForgeCost.None);

    /// <summary>A short description of the video: its length, keyframes and audio parts.</summary>
    public string Summary()
    {
        var parts = new List<string>();
        // A zero or default duration means the length is unknown, so it is left out rather than
        // shown as 00:00.
        if (Duration > TimeSpan.Zero) { parts.Add(ForgeTimestamps.Format(Duration)); }
        parts.Add(Keyframes.Count == 1 ? "1 keyframe" : $"{Keyframes.Count} keyframes");
        // With no audio track there is nothing to report, so the audio part is left out entirely.
        if (AudioParts > 0) { parts.Add(AudioPartsText()); }
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Spells out a partial transcription, e.g. 3 of 5 parts back gives "3 of 5 audio parts
    /// transcribed".
    /// </summary>
    private string AudioPartsText()
    {
        // Only when every part came back does the count read as plain parts, e.g. "2 audio parts".
        if (TranscribedParts == AudioParts)
        {
            return AudioParts == 1 ? "1 audio part" : $"{AudioParts} audio parts";
        }
        return $"{TranscribedParts} of {AudioParts} audio parts transcribed";
    }
}

/// <summary>Where a keyframe falls in the video, written the way it would be read out — <c>00:42</c>, <c>1:42:07</c>.</summary>
public static class ForgeTimestamps
{
    /// <summary>
    /// Hours appear only from one hour on: 102 seconds gives 01:42, 6127 seconds gives 1:42:07.
    /// Invariant culture keeps the colon whatever the machine's locale.
    /// </summary>
    public static string Format(TimeSpan offset) =>
        offset.TotalHours >= 1
            ? offset.ToString(@"h\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture)
            : offset.ToString(@"mm\:ss", System.Globalization.CultureInfo.InvariantCulture);
}
