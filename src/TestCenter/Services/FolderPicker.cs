namespace BridaVan.TestCenter.Services;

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
