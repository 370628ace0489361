using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.Operations.Run.Engine;
using BridaVan.Persistence;
using BridaVan.TestCenter.Domain;

namespace BridaVan.Projects.Documents;

/// <summary>
/// The markdown documents of a project that other things address by path: the tests, the
/// procedures they call, and the run report's format at <c>utils/format.md</c>. Reading and
/// writing them is the file store's optimistic protocol; this wraps it so that only these
/// documents can be reached — the tools exist for tests, procedures and the report format,
/// and nothing else.
/// </summary>
public static class ProjectDocuments
{
    /// <summary>The procedures' markdown extension.</summary>
    private const string MarkdownExtension = ".md";

    /// <summary>The user's <c>procedures/</c> folder — one markdown document per procedure.</summary>
    public const string ProceduresFolder = "procedures";

    /// <summary>
    /// The skeleton a new test is drafted from — preconditions, steps and postconditions.
    /// </summary>
    public const string TestTemplate =
        "# New test\n\n"
        + "## Preconditions\n"
        + "- Describe what must already be true (app open, user logged out, …)\n\n"
        + "## Steps\n"
        + "1. Describe each action the agent should take, paired with what to expect.\n"
        + "2. If the test needs credentials, reference them — e.g. \"Read the QA\n"
        + "   credentials from secrets/credentials.txt\" — never write them here.\n"
        + "3. Reusable sequences live in procedures/ — call them like\n"
        + "   `login_to_ui[username, password]`.\n\n"
        + "## Postconditions\n"
        + "- Describe what success looks like at the end.\n";

    /// <summary>
    /// The procedure new-document is drafted from — a function: the <c>Parameters:</c> heading
    /// is the definition the Run line is filled from (<see cref="ProcedureCall.Of"/>).
    /// </summary>
    public const string ProcedureTemplate =
        "# New procedure\n"
        + "# Parameters: [param1, param2]\n\n"
        + "<!-- Procedures are functions: write once, call from any test as\n"
        + "     `new_procedure[value1, value2]`. When the flow changes, fix it\n"
        + "     here once — every calling test picks it up. -->\n\n"
        + "1. Describe each step; reference parameters as {param1}.\n"
        + "2. The procedure is successful if …\n";

    /// <summary>
    /// The project's tests, procedures and report format, sorted by path.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<DocumentEntry> List(
        ProjectRoot root
    )
    {
        // The tests folder is configurable per project, so it is read from the project's config
        // each time rather than fixed.
        var testsPath = ProjectConfig.ReadTestsPath(root.Path);

        var entries = new System.Collections.Generic.List<DocumentEntry>();
        var tests = root.Under(testsPath);
        if (Directory.Exists(tests))
        {
            // Tests may sit in nested folders, so the whole tree is walked; files whose extension
            // is no test's are skipped.
            foreach (
                var file in Directory.EnumerateFiles(
                    tests,
                    "*",
                    SearchOption.AllDirectories
                )
            )
            {
                if (KindOfTestFile(file) is { } kind)
                    entries.Add(Entry(root, file, kind));
            }
        }

        var procedures = root.Under(ProceduresFolder);
        if (Directory.Exists(procedures))
        {
            // Procedures are only the markdown files directly in procedures/, not in subfolders,
            // matching the single-level rule in KindOf.
            entries.AddRange(Directory
                .EnumerateFiles(procedures, "*" + MarkdownExtension)
                .Select(file => Entry(root, file, DocumentKind.Procedure)));
        }

        var format = root.Under("utils/format.md");
        if (IoFileExists(format))
            entries.Add(Entry(root, format, DocumentKind.ReportFormat));

        var sorted = new System.Collections.Generic.List<DocumentEntry>();
        // Ordinal order keeps the listing stable across cultures; for example "Tests/b.md" sorts
        // before "tests/a.md" because uppercase comes first.
        sorted.AddRange(entries.OrderBy(
            static e => e.RelativePath,
            StringComparer.Ordinal
        ));
        return sorted;
    }

    /// <summary>Reads a test, procedure or the report format.</summary>
    public static Task<ProjectDocument> ReadAsync(
        ProjectRoot root,
        string relativePath,
        CancellationToken cancellationToken = default
    )
    {
        EnsureDocument(root, relativePath);
        return ProjectFileStore.ReadAsync(root, relativePath, cancellationToken);
    }

    /// <summary>Writes a test, procedure or the report format.</summary>
    public static Task<Revision> WriteAsync(
        ProjectRoot root,
        string relativePath,
        string text,
        Revision expected,
        CancellationToken cancellationToken = default
    )
    {
        EnsureDocument(root, relativePath);
        return ProjectFileStore.WriteAsync(
            root,
            relativePath,
            text,
            expected,
            cancellationToken
        );
    }

    /// <summary>
    /// Relocates a test or procedure — renaming is relocating within the parent.
    /// See <see cref="ProjectFileStore.MoveAsync"/> for the conflict rules.
    /// </summary>
    public static Task MoveAsync(
        ProjectRoot root,
        string from,
        string to,
        CancellationToken cancellationToken = default
    )
    {
        EnsureMovable(root, from);
        EnsureMovable(root, to);
        return ProjectFileStore.MoveAsync(root, from, to, cancellationToken);
    }

    /// <summary>
    /// The deletion preflight — what a client shows before asking "really?"
    /// (<see cref="ProjectFileStore.CheckDelete"/>).
    /// </summary>
    public static (string Snapshot, bool LooksLikeArtifact) CheckDelete(
        ProjectRoot root,
        string relativePath
    )
    {
        EnsureDeletable(root, relativePath);
        return ProjectFileStore.CheckDelete(root, relativePath);
    }

    /// <summary>Deletes a test, procedure or folder under the tests folder.</summary>
    public static Task DeleteAsync(
        ProjectRoot root,
        string relativePath,
        Revision expected,
        CancellationToken cancellationToken = default
    )
    {
        EnsureDeletable(root, relativePath);
        return ProjectFileStore.DeleteAsync(
            root,
            relativePath,
            expected,
            cancellationToken
        );
    }

    /// <summary>
    /// What a document is (<c>null</c> for one of no kind) — reads only the path.
    /// </summary>
    public static DocumentKind? KindOf(ProjectRoot root, string relativePath)
    {
        // A rooted path could name any file on disk, so it is given no kind before any resolution.
        if (Path.IsPathRooted(relativePath))
            return null;

        // Resolving collapses "..", so "tests/../utils/format.md" becomes "utils/format.md" and a
        // path escaping the root starts with "../" and matches nothing below.
        var path = InProject(root, relativePath);
        if (path == "utils/format.md")
            return DocumentKind.ReportFormat;
        // The trailing slash keeps a sibling like "tests2/x" from passing as under "tests", and
        // excludes the tests folder itself.
        if (
            path.StartsWith(
                ProjectConfig.ReadTestsPath(root.Path) + "/",
                StringComparison.Ordinal
            )
        )
            return KindOfTestFile(path);
        // The remainder after "procedures/" must hold no slash, so a file in a procedures
        // subfolder is not a procedure.
        if (
            path.StartsWith(ProceduresFolder + "/", StringComparison.Ordinal)
            && !path[(ProceduresFolder.Length + 1)..].Contains('/')
            && path.EndsWith(MarkdownExtension, StringComparison.OrdinalIgnoreCase)
        )
            return DocumentKind.Procedure;
        return null;
    }

    /// <summary>
    /// A test file's kind by its name, or <c>null</c> when its extension is no test's.
    /// </summary>
    private static DocumentKind? KindOfTestFile(string path)
    {
        // Extension matching depends on TestTree.TestExtensions' comparer, so case handling
        // follows that set.
        if (!TestTree.TestExtensions.Contains(Path.GetExtension(path)))
            return null;
        // The reserved stem names are matched exactly and case-sensitively; "Setup.md" is an
        // ordinary test.
        return Path.GetFileNameWithoutExtension(path) switch
        {
            "setup" => DocumentKind.Setup,
            "teardown" => DocumentKind.Teardown,
            "rules" => DocumentKind.Rules,
            "ui" => DocumentKind.UiInformation,
            _ => DocumentKind.Test,
        };
    }

    /// <summary>A project file as the catalogue describes it — one path form everywhere.</summary>
    private static DocumentEntry Entry(ProjectRoot root, string file, DocumentKind kind) =>
        new(
            Path.GetRelativePath(root.Path, file).Replace('\\', '/'),
            kind,
            IoFileExists(file + ".unsaved")
        );

    private static bool IoFileExists(string path) => System.IO.File.Exists(path);

    /// <summary>
    /// The project-relative form of <paramref name="relativePath"/>, directories collapsed and
    /// with forward slashes; a path that leaves the project comes back outward and matches no
    /// kind.
    /// </summary>
    private static string InProject(ProjectRoot root, string relativePath) =>
        Path.GetRelativePath(
                root.Path,
                Path.GetFullPath(root.Under(Node.NormalizePath(relativePath)))
            )
            .Replace('\\', '/');

    /// <summary>
    /// Whether <paramref name="relativePath"/> is an existing folder under the tests folder.
    /// </summary>
    private static bool IsFolderOfTests(ProjectRoot root, string relativePath)
    {
        // Same rooted-path guard as KindOf, so a folder outside the project is never reported as a
        // tests folder.
        if (Path.IsPathRooted(relativePath))
            return false;
        var path = InProject(root, relativePath);
        return path.StartsWith(
                ProjectConfig.ReadTestsPath(root.Path) + "/",
                StringComparison.Ordinal
            )
            && Directory.Exists(root.Under(path));
    }

    /// <summary>
    /// Unlike reading or writing, deletion also accepts whole folders under the tests folder, but
    /// never the tests folder itself or the report format.
    /// </summary>
    private static void EnsureDeletable(ProjectRoot root, string relativePath)
    {
        // Checked before the general acceptance below, since the report format has a kind and
        // would otherwise pass.
        if (KindOf(root, relativePath) == DocumentKind.ReportFormat)
            throw ProjectOperationException.Refused(
                ProjectRefusal.OutsideProject,
                $"'{relativePath}' is the report format, which every project keeps. Change"
                    + " its text instead."
            );
        if (KindOf(root, relativePath) is not null || IsFolderOfTests(root, relativePath))
            return;
        throw ProjectOperationException.Refused(
            ProjectRefusal.OutsideProject,
            $"'{relativePath}' is no test, procedure or folder under the tests folder."
                + " The tests folder itself stays."
        );
    }

    private static void EnsureDocument(ProjectRoot root, string relativePath)
    {
        if (KindOf(root, relativePath) is null)
        {
            throw ProjectOperationException.Refused(
                ProjectRefusal.OutsideProject,
                $"'{relativePath}' is no test, procedure or report format. Tests are under"
                    + $" the tests folder, procedures are .md files in {ProceduresFolder}/,"
                    + " the report format is utils/format.md."
            );
        }
    }

    /// <summary>
    /// Both ends of a move must be a test or procedure path, so a move cannot turn a file into
    /// another kind's location outside these folders or overwrite the report format.
    /// </summary>
    private static void EnsureMovable(ProjectRoot root, string relativePath)
    {
        if (
            KindOf(root, relativePath) is null or DocumentKind.ReportFormat
        )
        {
            throw ProjectOperationException.Refused(
                ProjectRefusal.OutsideProject,
                $"'{relativePath}' is no test or procedure. Tests are under the tests"
                    + $" folder, procedures are .md files in {ProceduresFolder}/; the report"
                    + $" format stays where it is."
            );
        }
    }
}
