namespace BridaVan.TestCenter.Services;

/// <summary>
/// A file-type restriction for the system open panel. <paramref name="Label"/>
/// names the filter in the dialog; <paramref name="Extension"/> is the file
/// extension and <paramref name="UniformTypeIdentifier"/> the platform type
/// identifier for the same filter.
/// </summary>
public sealed record FileTypeFilter(string Label, string Extension, string UniformTypeIdentifier)
{
    public static FileTypeFilter Zip { get; } =
        new(Label: "ZIP archive", Extension: ".zip", UniformTypeIdentifier: "public.zip-archive");

    /// <summary>
    /// The wildcard extension and the generic item type let the dialog accept any file.
    /// </summary>
    public static FileTypeFilter AnyFile { get; } =
        new(Label: "file", Extension: ".*", UniformTypeIdentifier: "public.item");
}

/// <summary>
/// Offers the host platform's native "choose a file" dialog for local files.
/// </summary>
public interface IOpenFilePicker
{
    /// <summary>False where no system dialog exists (e.g. headless server hosting).</summary>
    bool SupportsDialog { get; }

    /// <summary>The picked file's path, or null when the user cancelled.</summary>
    Task<string?> PickFileAsync(FileTypeFilter filter, string? initialDirectory = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Re-picks a location's <paramref name="current"/> file. Defaults to the
    /// plain open panel started in the current file's folder; platforms with a
    /// native "change" gesture may override it.
    /// </summary>
    Task<string?> ChangeFileAsync(string current, FileTypeFilter filter, CancellationToken cancellationToken = default)
        => PickFileAsync(filter, Path.GetDirectoryName(current), cancellationToken);

    /// <summary>
    /// The single file-browse delegate forms bind to. First press picks;
    /// re-presses re-pick through <see cref="ChangeFileAsync"/>. Null where no
    /// dialog exists.
    /// </summary>
    Func<string?, Task<string?>>? AsBrowse(FileTypeFilter filter)
        => SupportsDialog
            ? (current => current is { } c
                ? ChangeFileAsync(c, filter)
                : PickFileAsync(filter))
            : null;
}

/// <summary>
/// Neutral implementation for unsupported platforms and headless hosting;
/// it never picks a file.
/// </summary>
public sealed class NullOpenFilePicker : IOpenFilePicker
{
    /// <summary>
    /// Callers should check this before calling, since picking here always returns null, the same
    /// as a cancel.
    /// </summary>
    public bool SupportsDialog => false;

    public Task<string?> PickFileAsync(FileTypeFilter filter, string? initialDirectory = null, CancellationToken cancellationToken = default)
        => Task.FromResult<string?>(null);
}
