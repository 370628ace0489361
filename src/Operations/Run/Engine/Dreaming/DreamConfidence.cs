namespace BridaVan.Operations.Run.Engine.Dreaming;

/// <summary>How strongly a proposal is statistically backed.</summary>
public sealed record DreamConfidence(int SupportingRuns, int TotalRuns)
{
    /// <summary>Renders as <c>"2 of 3 runs"</c>.</summary>
    public override string ToString() => $"{SupportingRuns} of {TotalRuns} runs";
}
