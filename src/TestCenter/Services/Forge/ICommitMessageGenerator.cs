using BridaVan.TestCenter.Services.Git;

namespace BridaVan.TestCenter.Services.Forge;

/// <summary>Suggests a commit message for the working tree's changes.</summary>
public interface ICommitMessageGenerator
{
    /// <summary>The suggested message, or <c>null</c> when there is nothing to commit or the model said nothing.</summary>
    Task<string?> SuggestAsync(GitChangeSet changes, CancellationToken cancellationToken = default);
}
