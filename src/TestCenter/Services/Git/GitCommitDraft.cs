namespace BridaVan.TestCenter.Services.Git;

/// <summary>
/// The message of the open project's next commit, held outside the Git panel so it survives the panel
/// being closed. Scoped to the project, because a commit message has nothing to say about any other project.
/// </summary>
public sealed class GitCommitDraft
{
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Whose words the message is — <see cref="CommitDraftOrigin"/>, and the whole reason this is more
    /// than a string.
    /// </summary>
    public CommitDraftOrigin Origin { get; set; }

    /// <summary>
    /// The field's change handler. While <see cref="Origin"/> is <see cref="CommitDraftOrigin.AiSuggestion"/>,
    /// an edit that empties the field or keeps too little of the suggestion is a rewrite, and the message
    /// becomes the user's own.
    /// </summary>
    public void Edit(string text)
    {
        // The rule applies only while the text is still a suggestion. For a 40-character
        // suggestion the cut-off is 10, so an edit that keeps 9 shared characters makes the
        // message Typed. Nothing here ever sets Origin back to AiSuggestion.
        if (Origin is CommitDraftOrigin.AiSuggestion && Message != _lastEdit)
        {
            _suggestion = Message;
        }

        if (Origin is CommitDraftOrigin.AiSuggestion && (string.IsNullOrWhiteSpace(text)
            || Kept(_suggestion, text) < _suggestion.Length * ReplacedBelowKeptShare))
        {
            Origin = CommitDraftOrigin.Typed;
        }

        Message = text;
        _lastEdit = Origin is CommitDraftOrigin.AiSuggestion ? text : null;
    }

    /// <summary>
    /// The suggestion as it stood before the first edit, and the text the last edit left in the field.
    /// </summary>
    private string _suggestion = string.Empty;
    private string? _lastEdit;

    /// <summary>
    /// Below this fraction of the suggestion surviving, an edit is a new message rather than a touch-up.
    /// </summary>
    private const double ReplacedBelowKeptShare = 0.25;

    /// <summary>
    /// Characters the AI's message and the field's current text still share, counted from both ends at once:
    /// what the user typed lands at the start or end, so what survives at the other end is the test. "Fix bug"
    /// and "Fix bugs" share all seven; an empty field shares nothing.
    /// </summary>
    internal static int Kept(string before, string after)
    {
        var limit = Math.Min(before.Length, after.Length);
        var prefix = 0;
        while (prefix < limit && before[prefix] == after[prefix])
        {
            prefix++;
        }

        var suffix = 0;
        // The suffix is capped at limit − prefix so the two ends never count the same character
        // twice. "aa" against "aaa" keeps 2, not 4.
        while (suffix < limit - prefix && before[^(suffix + 1)] == after[^(suffix + 1)])
        {
            suffix++;
        }

        return prefix + suffix;
    }

    public void Clear()
    {
        Message = string.Empty;
        _lastEdit = null;
        // A cleared draft counts as the user's own, so the next edit is never judged against an
        // old suggestion.
        Origin = CommitDraftOrigin.Typed;
    }
}

/// <summary>
/// One draft per project, keyed by its root folder, case-insensitively.
/// </summary>
public sealed class GitCommitDrafts
{
    private readonly Dictionary<string, GitCommitDraft> _byProject = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The first lookup stores a new draft, so each folder always gets the same instance back. Keys
    /// match ignoring case only; paths written differently get separate drafts.
    /// </summary>
    public GitCommitDraft For(string projectRoot) =>
        _byProject.TryGetValue(projectRoot, out var draft) ? draft : _byProject[projectRoot] = new GitCommitDraft();
}
