using System.Collections.Immutable;

namespace BridaVan.TestCenter.Services.Forge;

/// <summary>
/// One file of the points-of-contact folder, with its contents.
/// </summary>
public sealed record ExampleSourceFile(string RelativePath, string Text);

/// <summary>
/// The points-of-contact folder the operator pointed the wizard at: the source of the run they draw their test from.
/// </summary>
public sealed record ExampleSource(
    string FolderPath,
    IReadOnlyList<ExampleSourceFile> Files,
    IReadOnlyList<string> Skipped,
    long TotalChars)
{
    /// <summary>
    /// No folder configured, or the folder holds nothing worth reading.
    /// </summary>
    public bool IsEmpty => Files.Count == 0;

    /// <summary>
    /// Something in the folder was left out, because a budget ran out or a file could not be read.
    /// </summary>
    public bool Truncated => Skipped.Count > 0;

    /// <summary>
    /// The empty source: no folder, no files, nothing skipped and a zero total, so IsEmpty holds
    /// and Truncated does not. A caller fills in FolderPath with a "with" copy when a folder was
    /// named but not found.
    /// </summary>
    public static readonly ExampleSource None = new(null, [], [], 0);
}
