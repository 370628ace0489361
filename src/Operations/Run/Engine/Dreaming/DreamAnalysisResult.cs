namespace BridaVan.Operations.Run.Engine.Dreaming;

/// <summary>One dreaming analysis's outcome: the concrete edits, plus the observations the model raised without an edit (nothing to change — a host branches on them, such as a rebaseline note on a reused element).</summary>
public sealed record DreamAnalysisResult(IReadOnlyList<DreamProposal> Proposals, IReadOnlyList<DreamAdvisory> Advisories)
{
    /// <summary>
    /// Convenience form for a result with no advisories; the advisory list is empty, never null.
    /// </summary>
    public DreamAnalysisResult(IReadOnlyList<DreamProposal> proposals) : this(proposals, [])
    {
    }
}
