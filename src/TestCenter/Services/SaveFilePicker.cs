namespace BridaVan.TestCenter.Services;

/// <summary>
/// Offers the host platform's native "save file" dialog for local destinations.
/// </summary>
public interface ISaveFilePicker
{
    /// <summary>False where no system dialog exists (e.g. headless server hosting).</summary>
    bool SupportsDialog { get; }

    /// <summary>The chosen destination path, or null when the user cancelled.</summary>
    Task<string?> PickSaveFileAsync(string suggestedName, string filterLabel, string? initialDirectory = null, CancellationToken cancellationToken = default);
}

/// <summary>
/// Neutral implementation for unsupported platforms and headless hosting;
/// it never picks a destination.
/// </summary>
public sealed class NullSaveFilePicker : ISaveFilePicker
{
    /// <summary>
    /// Because this is false, PickSaveFileAsync always returns null, which callers cannot tell
    /// apart from a cancel.
    /// </summary>
    public bool SupportsDialog => false;

    public Task<string?> PickSaveFileAsync(string suggestedName, string filterLabel, string? initialDirectory = null, CancellationToken cancellationToken = default)
        => Task.FromResult<string?>(null);
}
