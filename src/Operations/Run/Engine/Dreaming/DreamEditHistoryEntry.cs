namespace BridaVan.Operations.Run.Engine.Dreaming;

/// <summary>
/// One provisional edit the system applied and will audit: what changed, which runs
/// the change was in force for, and — once measured — whether the suite held.
/// Append-only: a later verdict or a revert appends a new entry rather than
/// mutating an old one.
/// </summary>
public sealed record DreamEditHistoryEntry(
    string TargetFile,
    ProposalTarget Target,
    EditKind Kind,
    string Before,
    string After,
    string SourceTest,
    string AppliedForRun)
{
    /// <summary>
    /// Generated per entry, so a verdict or revert appended later gets its own fresh id unless one
    /// is set explicitly.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Left at the default value unless the creator sets it; nothing here stamps the time.
    /// </summary>
    public DateTimeOffset AppliedAtUtc { get; init; }

    /// <summary>The suite run that provoked the analysis — the baseline the measurement is compared to.</summary>
    public int BaselinePassed { get; init; }

    /// <summary>
    /// Paired with BaselinePassed; a pass rate like 18 of 20 is read from both together.
    /// </summary>
    public int BaselineTotal { get; init; }

    /// <summary>
    /// The user's dismissal verdict.
    /// </summary>
    public bool Dismissed { get; init; }
}
