using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Dreaming;

namespace BridaVan.Operations.Run.Engine.Dreaming;

/// <summary>
/// One proposed edit - the target and file it lands in, the kind of edit, what the text
/// used to say (Before), what it says now (After), the reasoning, and the test and runs
/// it came from.
/// </summary>
public sealed record DreamProposal(
    ProposalTarget Target,
    string TargetFile,
    EditKind Kind,
    string Before,
    string After,
    string Rationale,
    string SourceTest,
    IReadOnlyList<string> SourceRuns)
{
    /// <summary>
    /// Defaults to a fresh 32-char lowercase hex GUID when the caller doesn't pass one.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// How sure the proposer is of this edit; left unset it takes the enum's default member, not a
    /// chosen one.
    /// </summary>
    public DreamConfidence Confidence { get; init; }

    /// <summary>
    /// The evidence strings that back this proposal.
    /// </summary>
    public IReadOnlyList<string> Receipts { get; init; } = [];

    /// <summary>
    /// Marks this proposal as undoing an earlier edit rather than adding a new one; the shown code
    /// does not tie this flag to RevertsEntryId being set.
    /// </summary>
    public bool IsRevert { get; init; }

    /// <summary>Id of the prior entry this revert undoes.</summary>
    public string? RevertsEntryId { get; init; }

    /// <summary>
    /// Other tests this proposal also covers - <see cref="Covers"/> answers for each.
    /// </summary>
    public IReadOnlyList<string> AlsoFromTests { get; init; } = [];

    /// <summary>True when this proposal covers <paramref name="test"/>, as its source or one of <see cref="AlsoFromTests"/>.</summary>
    public bool Covers(string test) =>
        string.Equals(SourceTest, test, StringComparison.Ordinal) || AlsoFromTests.Contains(test);
}

/// <summary>
/// A file the proposer may edit: target, displayed name, path, and its current text,
/// so an edit's "before" has something real to anchor to.
/// </summary>
public sealed record DreamEditableTarget(ProposalTarget Kind, string Name, string Path, string CurrentText, bool ChangedSinceRun = false);

/// <summary>
/// The most recent run of a test as the proposer learns about it - run folder, status,
/// transcript and issues file contents.
/// </summary>
public sealed record DreamRunEvidence(string RunFolder, string Status, string Transcript, string Issues);

/// <summary>One prior edit the model can see before proposing new ones.</summary>
public sealed record DreamPriorEdit(
    string TargetFile,
    ProposalTarget Target,
    EditKind Kind,
    string Before,
    string After,
    EditOutcome Outcome);
