namespace BridaVan.TestCenter.Services;

/// <summary>
/// A shared "pick a folder" dialog, for the places where a path is genuinely asked for (media
/// folder, storage move, new project, extractor folder), with a plain text box beside it anyway
/// — the browser host registers a null implementation. Cancelled/unsupported: null.
/// </summary>
public interface IFolderPicker
{
    /// <summary>
    /// Shows the dialog, opened at <c>initialDirectory</c> (a picked file's folder, for instance);
    /// null when the dialog has no starting point.
    /// </summary>
    Task<string?> PickFolderAsync(
        string? title = null, string? initialDirectory = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Shows the dialog to <i>change</i> a chosen folder: opened next door to <c>current</c> —
    /// its folder when it names a file, its parent when it names a folder, or the home/documents
    /// folder when that does not exist either.
    /// </summary>
    Task<string?> ChangeFolderAsync(string current, string? title = null, CancellationToken cancellationToken = default)
        => PickFolderAsync(
            title, Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(current)), cancellationToken);

    /// <summary>False where there is no dialog (the browser host); <see cref="AsBrowse"/> is then null.</summary>
    bool SupportsDialog => true;

    /// <summary>
    /// The "Browse…" callback for folder-path pickers: a value is the chosen folder's current
    /// state — opens at it; none opens at home/documents — and nothing chosen keeps it too.
    /// Null where there is no dialog (the browser host).
    /// </summary>
    Func<string?, Task<string?>>? AsBrowse(string? title = null)
        => !SupportsDialog
            ? null
            : current =>
                current is not null
                    ? ChangeFolderAsync(current, title)
                    : PickFolderAsync(title);
}
