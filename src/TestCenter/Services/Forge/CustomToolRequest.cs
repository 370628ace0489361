namespace BridaVan.TestCenter.Services.Forge;

/// <summary>
/// Forge's one input: the text the tester typed, an optional example source tree, attached files, the rounds
/// answered so far, and the existing tool being revised, if any.
/// </summary>
public sealed record CustomToolRequest(
    string Description,
    ExampleSource? Examples,
    IReadOnlyList<ForgeAttachment> Attachments,
    IReadOnlyList<ForgeRound> Rounds,
    EditedTool? Editing = null)
{
    /// <summary>The tester's text, and nothing else.</summary>
    public static CustomToolRequest From(string description) =>
        new(description, ExampleSource.None, [], [], null);

    /// <summary>
    /// The brief, as Forge sends it to the model.
    /// </summary>
    public string TesterInput()
    {
        // Sections are joined with a blank line, in a fixed order: edited file, description,
        // answered rounds, example source, attachments.
        var sections = new List<string>();

        // It has to travel with the brief or the model cannot tell expansion from replacement.
        if (Editing is { } existing)
        {
            // The path is built from the bare file name, which is why FileName must never carry
            // directories.
            sections.Add($"Editing: utils/custom_tools/{existing.FileName}");
        }

        sections.Add(Description.Trim());
        // Rounds with a blank reply are dropped by the transcript, so an unanswered question adds
        // nothing.
        sections.AddRange(ForgeRound.Transcript(Rounds));

        // The example section appears only when a folder path is set and it holds at least one
        // file.
        if (Examples is { FolderPath: { } path, Files: { Count: > 0 } })
        {
            sections.Add($"Example source: {path}\n" + string.Join("\n", Examples.Files.Select(f => $"  - {f.RelativePath}")));
        }

        if (Attachments.Count > 0)
        {
            sections.Add("Attached files:\n" + string.Join("\n", Attachments.Select(a => $"  - {a.Name} ({a.SizeLabel})")));
        }

        return string.Join("\n\n", sections);
    }
}

/// <summary>
/// The file a Forge run is revising.
/// </summary>
/// <param name="FileName">A bare <c>.cs</c> file name from the tree's <c>utils/custom_tools/</c> — never a path.</param>
/// <param name="Source">The file's current text.</param>
public sealed record EditedTool(string FileName, string Source)
{
    /// <summary>
    /// True when <paramref name="fileName"/> is exactly one editable file name. Whitespace is not trimmed:
    /// <c>" clip.cs"</c> is rejected rather than quietly meaning <c>"clip.cs"</c>.
    /// </summary>
    public static bool IsEditableFileName(string? fileName) =>
        !string.IsNullOrWhiteSpace(fileName) &&
        fileName!.Trim().Equals(fileName, StringComparison.Ordinal) &&
        fileName.IndexOfAny(PathSeparators) < 0 &&
        fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
        !fileName.StartsWith('.') &&
        fileName.Length > CodeExtension.Length &&
        fileName.EndsWith(CodeExtension, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The colon is rejected too, so drive letters and alternate data streams cannot slip in on
    /// Windows.
    /// </summary>
    private static readonly char[] PathSeparators = ['/', '\\', ':'];
    /// <summary>
    /// The name must be longer than this, so a bare ".cs" is refused; the match ignores case, so
    /// "Clip.CS" passes.
    /// </summary>
    private const string CodeExtension = ".cs";
}
