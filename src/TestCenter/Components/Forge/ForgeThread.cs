using BridaVan.TestCenter.Services.Forge;

namespace BridaVan.TestCenter.Components.Forge;

/// <summary>
/// One generator/critic conversation: the settled rounds, the verdict being responded to and the operator's
/// next answer.
/// </summary>
public sealed class ForgeThread
{
    private readonly List<ForgeRound> _rounds = [];

    /// <summary>The operator's next instruction.</summary>
    public string Answer { get; set; } = "";

    /// <summary>The rounds already settled, oldest first: each verdict and what the operator answered.</summary>
    public IReadOnlyList<ForgeRound> Rounds => _rounds;

    /// <summary>The verdict being responded to right now, or <c>null</c>.</summary>
    public ForgeVerdict? Verdict { get; private set; }

    /// <summary>
    /// Whether the conversation has begun — at least one round, or a verdict being considered.
    /// </summary>
    public bool HasStarted => _rounds.Count > 0 || Verdict is not null;

    /// <summary>
    /// The rounds for the next request, including the open round formed from the current verdict and answer.
    /// </summary>
    public IReadOnlyList<ForgeRound> WithOpenRound()
    {
        // Copied to a local so the null check and use read the same value.
        var verdict = Verdict;
        if (verdict is null)
        {
            // With no open verdict this returns the live list, not a copy, so later commits show
            // through it.
            return _rounds;
        }
        // A new list, so the open round never enters _rounds until CommitOpenRound; the answer is
        // trimmed the same way in both.
        return [.. _rounds, new ForgeRound(verdict, Answer.Trim())];
    }

    /// <summary>
    /// Settles the open round: appends the current verdict with the operator's answer, then clears both.
    /// </summary>
    public void CommitOpenRound()
    {
        var verdict = Verdict;
        if (verdict is null)
        {
            // No verdict means nothing to settle; the answer is kept as typed.
            return;
        }
        _rounds.Add(new ForgeRound(verdict, Answer.Trim()));
        Answer = "";
        Verdict = null;
    }

    /// <summary>Puts a freshly formed verdict under consideration.</summary>
    public void Show(ForgeVerdict verdict)
    {
        // Replaces any verdict not yet committed, dropping it without a round.
        Verdict = verdict;
    }

    /// <summary>Starts over, dropping all rounds, the verdict and the answer.</summary>
    public void Reset()
    {
        _rounds.Clear();
        Verdict = null;
        Answer = "";
    }
}
