namespace BridaVan.TestCenter.Services.Git;

/// <summary>Whose words a <see cref="GitCommitDraft"/>'s message is: the user's own, or the AI's suggestion not yet rewritten.</summary>
public enum CommitDraftOrigin
{
    Typed,
    AiSuggestion,
}
