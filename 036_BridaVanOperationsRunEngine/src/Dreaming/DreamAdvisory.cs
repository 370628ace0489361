namespace BridaVan.Operations.Run.Engine.Dreaming;

/// <summary>
/// One advisory produced by a dream run for a test.
/// </summary>
public sealed record DreamAdvisory(
    DreamAdvisoryCategory Category,
    string Summary,
    string Detail,
    string SourceTest,
    IReadOnlyList<string> SourceRuns)
{
    /// <summary>
    /// Identifier of this advisory; a new random one unless set.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    /// <summary>Receipt IDs for provenance.</summary>
    public IReadOnlyList<string> Receipts { get; init; } = Array.Empty<string>();

    /// <summary>Other tests this (possibly consolidated) advisory was also observed in.</summary>
    public IReadOnlyList<string> AlsoFromTests { get; init; } = Array.Empty<string>();

    /// <summary>True if this advisory concerns the given test at all.</summary>
    public bool Covers(string test) =>
        SourceTest == test || AlsoFromTests.Contains(test);
}
