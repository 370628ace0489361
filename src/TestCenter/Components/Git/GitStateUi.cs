using BridaVan.DesignSystem;
using BridaVan.TestCenter.Services.Git;

namespace BridaVan.TestCenter.Components.Git;

/// <summary>
/// git's displayed state as a design meaning: the glyph each dirty file shows and the tone that
/// carries it.
/// </summary>
internal static class GitStateUi
{
    /// <summary>
    /// The one glyph a file's lane wears. Empty for no known state.
    /// </summary>
    public static string Letter(GitFileState s) => s switch
    {
        GitFileState.Modified => "M",
        GitFileState.Added => "A",
        GitFileState.Untracked => "U",
        GitFileState.Deleted => "D",
        GitFileState.Renamed => "R",
        GitFileState.Conflicted => "!",
        _ => string.Empty
    };

    /// <summary>
    /// The design-system tone a state wears, or null for no state: untracked rides Neutral, renamed
    /// rides Info, deletion and conflict ride Danger.
    /// </summary>
    public static StatusTone? Tone(GitFileState? s) => s switch
    {
        GitFileState.Modified => StatusTone.Warning,
        GitFileState.Added => StatusTone.Success,
        GitFileState.Untracked => StatusTone.Neutral,
        GitFileState.Deleted or GitFileState.Conflicted => StatusTone.Danger,
        GitFileState.Renamed => StatusTone.Info,
        _ => null
    };

    /// <summary>
    /// The tone's text class, bold for a conflict; empty for no state.
    /// </summary>
    public static string TextClass(GitFileState? s) => Tone(s) is { } t
        ? StatusTones.TextClass(t) + (s == GitFileState.Conflicted ? " font-semibold" : string.Empty)
        : string.Empty;
}
