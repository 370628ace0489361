using System.Text;
using BridaVan.Messages;
using BridaVan.TestCenter.Services.Forge;
using BridaVan.TestCenter.Services.Git;

namespace BridaVan.Operations.Run.Services.Forge;

/// <summary>Writes a commit message for the changes through the forge's model, in the format the team chose.</summary>
public sealed class CommitMessageGenerator(IForgeModelClient client, CommitMessageSettingsService? settings = null) : ICommitMessageGenerator
{
    public async Task<string?> SuggestAsync(GitChangeSet changes, CancellationToken cancellationToken = default)
    {
        // No changed files means no model call and no suggestion.
        if (changes.Files.Count == 0) return null;
        // The team's rules, or the defaults when no settings service is given.
        var rules = (settings?.Current ?? CommitMessageSettings.Default).Rules();
        var system = $"""
            You write the git commit message for the changes of a test project. Follow these rules exactly:
            {rules}
            Answer with the commit message only: no introduction and no code fence.
            """;
        var prompt = new StringBuilder();
        if (changes.Branch is { } branch) prompt.AppendLine($"Branch: {branch}");
        prompt.AppendLine("Changed files:");
        foreach (var file in changes.Files) prompt.AppendLine($"- {file.State}: {file.Path}");
        prompt.AppendLine().AppendLine("Diff:").AppendLine(changes.Diff);
        // Without this note the model cannot tell a cut diff from a whole one.
        if (changes.Truncated) prompt.AppendLine("(The diff was cut short.)");

        var reply = await client.CompleteAsync([Message.User(prompt.ToString())], system, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        // The fence is stripped even though the prompt forbids it. An empty reply yields null
        // rather than an empty message.
        var message = LlmTestCaseConverter.StripCodeFence(reply.Text).Trim();
        return message.Length == 0 ? null : message;
    }
}
