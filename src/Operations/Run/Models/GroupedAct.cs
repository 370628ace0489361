namespace BridaVan.Operations.Run.Models;

/// <summary>
/// One act of a conversation: the instruction that opened it and the speakers' turns that followed. Act 0 holds what
/// came before the first instruction, act -1 what followed the tests.
/// </summary>
public sealed record GroupedAct(int Id, string Intent, ActSource? Source, string? Expected, string? SystemPrompt, bool Predicted,
    bool Failed, ActStats Stats, List<SpeakerTurn> Blocks)
{
    /// <summary>Before the first test: the run's setup.</summary>
    public bool IsPreRun => Id == 0;

    /// <summary>After the tests: the run's teardown and end.</summary>
    public bool IsAfterRun => Id == -1;
}
