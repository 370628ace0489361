namespace BridaVan.Operations.Run.Engine.Dreaming;

/// <summary>
/// What the dreaming agent wrote, worded for a person: each one parks at a report's final
/// screen for someone to decide on.
/// </summary>
public sealed record DreamAdvisory(
    DreamAdvisoryCategory Category,
    string Summary,
    string Detail,
    string SourceTest,
    IReadOnlyList<string> SourceRuns)
{
    /// <summary>
    /// The advisory's identity; a fresh one unless set.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// The trail's receipts behind the advisory. Empty unless set.
    /// </summary>
    public IReadOnlyList<string> Receipts { get; init; } = [];

    /// <summary>
    /// The other tests the advisory also holds for, so the report can print it under each of them.
    /// </summary>
    public IReadOnlyList<string> AlsoFromTests { get; init; } = [];

    /// <summary>True when this advisory belongs to <paramref name="test"/>.</summary>
    public bool Covers(string test) => SourceTest == test || AlsoFromTests.Contains(test);
}
