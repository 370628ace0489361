namespace BridaVan.TestCenter.Domain;

/// <summary>
/// What pasting a copy does, decided before anything is written. It is a pure function
/// of the request: it reads no file and no folder, so it can be tested on its own.
///
/// <para>
/// <strong>What a paste does to a name.</strong> A name that is taken gets a
/// <see cref="CopyMarker"/> before its extension — <c>checkout flow.md</c> becomes
/// <c>checkout flow copy.md</c> — and a second copy into the same place becomes
/// <c>checkout flow copy 2.md</c>. The extension is the last dot; folders have none.
/// A marker the name already carries is not doubled.
/// </para>
///
/// <para>
/// The convention files are the exception: a folder holds only one <c>setup.md</c>,
/// so pasting a convention file where its name is already taken is skipped outright.
/// </para>
///
/// <para>
/// What a paste never does: paste a folder into itself or one of its subfolders, or
/// cross the scope root.
/// </para>
/// </summary>
public sealed class PasteResolution
{
    /// <summary>What a pasted duplicate is named with: <c>checkout flow</c> becomes <c>checkout flow copy</c>.</summary>
    public const string CopyMarker = " copy";

    private PasteResolution(IReadOnlyList<CopyStep> steps, IReadOnlyList<CopySkip> skipped)
    {
        Steps = steps;
        Skipped = skipped;
    }

    /// <summary>The copies to apply, in order, each with its destination.</summary>
    public IReadOnlyList<CopyStep> Steps { get; }

    /// <summary>The sources that were not copied, and why.</summary>
    public IReadOnlyList<CopySkip> Skipped { get; }

    public static PasteResolution Create(PasteRequest request)
    {
        var target = Node.NormalizePath(request.TargetFolder);
        var scope = Node.NormalizePath(request.ScopeRoot);

        // Names taken in the target; every planned copy adds its own, so later
        // copies in the same paste are numbered past it.
        var taken = new HashSet<string>(request.ExistingNames, StringComparer.OrdinalIgnoreCase);
        // Only file sources are checked against this set; a folder sharing a convention name is
        // numbered like any other duplicate.
        var convention = new HashSet<string>(request.Convention, StringComparer.OrdinalIgnoreCase);

        var steps = new List<CopyStep>();
        var skipped = new List<CopySkip>();

        // Sources arrive deduplicated, with nested entries dropped and sorted by path, so the
        // numbering of copies does not depend on the order they were copied in.
        foreach (var source in Topmost(request.Sources))
        {
            // A skip adds nothing to taken, so it never shifts the numbering of later copies.
            if (SkipReason(source, target, scope, taken, convention) is { } reason)
            {
                skipped.Add(new CopySkip(source.Path, reason));
                continue;
            }

            var name = DestinationName(source, taken);
            // Adding the chosen name keeps two sources with the same name in one paste apart: the
            // first gets "copy", the second "copy 2".
            taken.Add(name);
            steps.Add(new CopyStep(source.Path, JoinPath(target, name)));
        }

        return new PasteResolution(steps, skipped);
    }

    /// <summary>
    /// Why this copy cannot be made, or <see langword="null"/> when it can.
    /// </summary>
    private static string? SkipReason(
        CopySource source,
        string target,
        string scope,
        HashSet<string> taken,
        HashSet<string> convention)
    {
        var path = Node.NormalizePath(source.Path);
        var name = NameOf(path);

        // Scope is normalized too, so a scope given with a trailing or doubled slash still
        // matches.
        if (!IsInside(path, scope))
        {
            return $"Only entries under {scope}/ can be copied and pasted — '{path}' is not.";
        }

        // The target may be the scope root itself, while a source must lie strictly under it.
        if (!IsInside(target, scope) && target != scope)
        {
            return $"Only folders under {scope}/ can be pasted into — '{target}' is not.";
        }

        // Pasting a folder into its own parent is allowed and yields a marked name; only itself
        // and its subfolders are refused.
        if (source.IsFolder && (target == path || IsInside(target, path)))
        {
            return $"'{name}' can't be pasted into itself.";
        }

        // Comparison is case-insensitive, so "Setup.md" is skipped where "setup.md" already
        // exists.
        if (!source.IsFolder && convention.Contains(name) && taken.Contains(name))
        {
            return $"'{name}' already exists in {target}/ — a folder holds only one {name}, so it was skipped.";
        }

        return null;
    }

    /// <summary>The name the copy gets in the target: its own when free, a marked one otherwise.</summary>
    private static string DestinationName(CopySource source, HashSet<string> taken)
    {
        var name = NameOf(Node.NormalizePath(source.Path));
        if (!taken.Contains(name))
        {
            return name;
        }

        var (stem, extension) = source.IsFolder ? (name, string.Empty) : SplitExtension(name);
        // Stripping first turns a copy of "a copy.md" into "a copy 2.md" rather than "a copy
        // copy.md".
        var baseStem = StripCopyMarker(stem);
        var candidate = baseStem + CopyMarker + extension;
        // Numbering starts at 2, because the bare marker counts as the first copy.
        for (var number = 2; taken.Contains(candidate); number++)
        {
            candidate = $"{baseStem}{CopyMarker} {number}{extension}";
        }

        return candidate;
    }

    /// <summary>Drops a trailing <c> copy</c> or <c> copy N</c>, so a copy of a copy is numbered rather than marked twice.</summary>
    private static string StripCopyMarker(string stem)
    {
        // The length guard keeps a stem that is exactly " copy" intact rather than reducing it to
        // an empty string.
        if (stem.EndsWith(CopyMarker, StringComparison.Ordinal) && stem.Length > CopyMarker.Length)
        {
            return stem[..^CopyMarker.Length];
        }

        const string numbered = CopyMarker + " ";
        var index = stem.LastIndexOf(numbered, StringComparison.Ordinal);
        // Zero is excluded too, so "copy 3" with nothing before the marker's space keeps its full
        // name.
        if (index <= 0)
        {
            return stem;
        }

        var number = stem[(index + numbered.Length)..];
        // Only an all-ASCII-digit tail counts as a number, so "a copy 2b" stays as written.
        return number.Length > 0 && number.All(char.IsAsciiDigit) ? stem[..index] : stem;
    }

    /// <summary>Splits at the last dot; a name that starts with its only dot has no extension.</summary>
    private static (string Stem, string Extension) SplitExtension(string name)
    {
        var dot = name.LastIndexOf('.');
        // A dot at index 0 (".env") means no extension, so the marker goes after the whole name.
        if (dot <= 0)
        {
            return (name, string.Empty);
        }

        return (name[..dot], name[dot..]);
    }

    /// <summary>
    /// One per path, and without anything under a copied folder: copying a folder
    /// copies everything beneath it, so its descendants in the list would be copied
    /// a second time.
    /// </summary>
    private static IEnumerable<CopySource> Topmost(IReadOnlyList<CopySource> sources)
    {
        var normalized = sources
            .Select(s => s with { Path = Node.NormalizePath(s.Path) })
            .DistinctBy(s => s.Path, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Quadratic in the number of sources; each entry is checked against every copied folder.
        return normalized
            .Where(s => !normalized.Any(other => other.IsFolder && IsInside(s.Path, other.Path)))
            .OrderBy(s => s.Path, StringComparer.Ordinal);
    }

    private static bool IsInside(string path, string folder)
    {
        if (folder.Length != 0)
        {
            // The trailing slash stops "a/bc" from counting as inside "a/b".
            return path.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase);
        }

        // An empty folder stands for the root, which contains every non-empty path.
        return path.Length > 0;
    }

    private static string NameOf(string path) => path[(path.LastIndexOf('/') + 1)..];

    private static string JoinPath(string folder, string name) =>
        folder.Length != 0 ? folder + "/" + name : name;
}
