using System.Runtime.ExceptionServices;
using BridaVan.Shared;
using BridaVan.TestCenter.Services.Forge;

namespace BridaVan.Operations.Run.Services.Forge;

/// <summary>
/// One transcribed chunk: the Pro reply, whether it was cut off, and the tokens it cost.
/// </summary>
internal sealed record ChunkReply(string Text, bool Truncated, ForgeCost Cost);

/// <summary>
/// Transcribes the audio one chunk at a time and joins the answers, re-based onto the whole file and stripped of
/// repetitions. <see cref="RunAsync"/> only learns a chunk is bad once it has the text: a repetition loop makes
/// Pro hit its token cap, or fills the answer with the same words over and over, and a forge that can be slow
/// to answer can fail on one chunk while the rest were fine.
/// A bad chunk is retried once and, when the retry is bad too, kept with a note rather than thrown away; a
/// chunk that fails is left out with a note. Only when every chunk fails does the whole transcript fail,
/// because then there is nothing in it for the failure reporter to point at.
/// </summary>
internal static class ChunkedTranscription
{
    /// <summary>
    /// At most three chunks are sent to the forge at once; raising this raises the number of
    /// concurrent requests, not the order of the text.
    /// </summary>
    public const int MaxParallelChunks = 3;

    /// <param name="chunks">Their text is joined in this order.</param>
    public static async Task<VoiceoverTranscript> RunAsync(
        IReadOnlyList<AudioChunk> chunks,
        TranscribeChunk transcribe,
        CancellationToken cancellationToken)
    {
        if (chunks.Count == 0)
        {
            return VoiceoverTranscript.None;
        }

        // Each task writes only its own slot, so outcomes stay in chunk order whatever order the
        // tasks finish in.
        var outcomes = new ChunkOutcome[chunks.Count];
        await Parallel.ForEachAsync(
            Enumerable.Range(0, chunks.Count),
            new ParallelOptions
            {
                MaxDegreeOfParallelism = MaxParallelChunks,
                CancellationToken = cancellationToken
            },
            async (index, token) => outcomes[index] = await TranscribeOneAsync(chunks[index], transcribe, token));

        // A chunk counts as failed only when it threw; a chunk kept with a note still counts as
        // transcribed.
        var failures = outcomes.Where(o => o.Failure is not null).ToList();
        if (failures.Count == chunks.Count)
        {
            // Nothing came back, so there is no transcript; the first failure says what went wrong.
            ExceptionDispatchInfo.Capture(failures[0].Failure!).Throw();
        }

        // Cost includes both attempts of a retried chunk, and failed chunks add nothing.
        var cost = outcomes.Aggregate(ForgeCost.None, (sum, o) => sum.Add(o.Cost));
        // Empty texts are skipped so a failed or blank chunk leaves no blank line in the joined
        // transcript.
        var text = string.Join('\n', outcomes.Select(o => o.Text).Where(t => t.Length > 0));
        var problems = outcomes.Select(o => o.Problem).OfType<string>().ToList();
        var problem = problems.Count == 0
            ? null
            : "Parts of the voiceover may be missing: " + string.Join("; ", problems) +
              ". The test is based on the rest of the transcript and on the frames.";

        // The third and fourth values are chunks attempted and chunks that came back, e.g. 5
        // chunks with 1 failure gives 5 and 4.
        return new VoiceoverTranscript(text, cost, chunks.Count, chunks.Count - failures.Count, problem);
    }

    /// <summary>Retried once when the first answer is unusable; a failure the boundary tolerates becomes a note.</summary>
    private static async Task<ChunkOutcome> TranscribeOneAsync(
        AudioChunk chunk,
        TranscribeChunk transcribe,
        CancellationToken cancellationToken)
    {
        try
        {
            var first = await transcribe(chunk, false, cancellationToken);
            if (IsUsable(first))
            {
                return ChunkOutcome.Done(chunk, first.Text, first.Cost, null);
            }

            // The second call is flagged as a retry; its cost is added to the first attempt's,
            // never replacing it.
            var retry = await transcribe(chunk, true, cancellationToken);
            var cost = first.Cost.Add(retry.Cost);

            // A retry that is still unusable is kept with a note: what's kept of it is better than a gap.
            return IsUsable(retry)
                ? ChunkOutcome.Done(chunk, retry.Text, cost, null)
                : ChunkOutcome.Done(chunk, retry.Text, cost, Range(chunk) + " came back cut off or repeating itself, so it may be incomplete");
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // Only exceptions the boundary tolerates are turned into a note; any other exception,
            // including cancellation unless tolerated, ends the whole run.
            return new ChunkOutcome("", ForgeCost.None, Range(chunk) + " couldn't be transcribed (" + ex.Message + ")", ex);
        }
    }

    /// <summary>
    /// Truncated covers the token cap; the repetition check guards the other way out of a loop — spending the
    /// whole budget writing it.</summary>
    private static bool IsUsable(ChunkReply reply) =>
        !reply.Truncated && !TranscriptText.IsDegenerate(reply.Text);

    private static string Range(AudioChunk chunk) =>
        ForgeTimestamps.Format(chunk.Start) + "–" + ForgeTimestamps.Format(chunk.Start + chunk.Length);

    private sealed record ChunkOutcome(string Text, ForgeCost Cost, string? Problem, Exception? Failure)
    {
        /// <summary>
        /// Repeats are collapsed before rebasing because rebasing rewrites each stamp, and the
        /// stamps are what CollapseRepeats looks past.
        /// </summary>
        public static ChunkOutcome Done(AudioChunk chunk, string text, ForgeCost cost, string? problem) =>
            new(TranscriptText.Rebase(TranscriptText.CollapseRepeats(text), chunk.Start, chunk.Length), cost, problem, null);
    }
}
