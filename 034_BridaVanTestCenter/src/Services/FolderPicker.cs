namespace BridaVan.TestCenter.Services;

/// <summary>
/// Offers the host platform's native "choose a folder" dialog. Where no such
/// dialog exists, <see cref="SupportsDialog"/> is false.
/// </summary>
public interface IFolderPicker
{
    bool SupportsDialog { get; }

    /// <summary>The picked folder's path, or null when the user cancelled.</summary>
    Task<string?> PickFolderAsync(string? title = null, string? initialDirectory = null, CancellationToken cancellationToken = default);
}

/// <summary>
/// Neutral implementation for platforms and hosts without a dialog.
/// </summary>
public sealed class NullFolderPicker : IFolderPicker
{
    /// <summary>
    /// Because this is false, PickFolderAsync always returns null, the same as a cancel.
    /// </summary>
    public bool SupportsDialog => false;

    public Task<string?> PickFolderAsync(string? title = null, string? initialDirectory = null, CancellationToken cancellationToken = default)
        => Task.FromResult<string?>(null);
}
