namespace BridaVan.TestCenter.Domain;

/// <summary>
/// The one order every tree listing is shown in: by path, case-insensitively, folders
/// before files — except for the wafer test files, which open or close a folder's
/// files: <c>setup.md</c> leads them and <c>teardown.md</c>, <c>rules.md</c> and
/// <c>ui.md</c> end them, and only at a folder's own level. One rule, so the plan
/// tree and the folder view cannot drift apart.
/// </summary>
public static class TreeOrder
{
    /// <summary>The file that opens a folder.</summary>
    private const string LeadingFile = "setup.md";

    /// <summary>The files that close a folder, in this order.</summary>
    private static readonly string[] TrailingFiles = ["teardown.md", "rules.md", "ui.md"];

    /// <summary>The ordering, as a comparer.</summary>
    public static readonly IComparer<string> Paths = Comparer<string>.Create(ComparePaths);

    /// <summary>
    /// Where <paramref name="name"/> sorts among the files of a folder:
    /// <c>setup.md</c> → <c>-1</c> ahead of everything; ends →
    /// <c>1</c> (<c>teardown.md</c>), <c>2</c> (<c>rules.md</c>) and
    /// <c>3</c> (<c>ui.md</c>)
    /// after the plain files; anything else → <c>0</c>.
    /// </summary>
    public static int FileRank(string name)
    {
        if (string.Equals(name, LeadingFile, StringComparison.OrdinalIgnoreCase))
        {
            return -1;
        }

        var index = Array.FindIndex(TrailingFiles,
            t => string.Equals(t, name, StringComparison.OrdinalIgnoreCase));
        // A name not in the list gives -1 + 1 = 0; teardown.md gives 1, ui.md gives 3.
        return index + 1;
    }

    /// <summary>
    /// Sorts by the paths' segments, not by the raw strings: comparing the joined
    /// paths char by char would let <c>.</c> (46) order <c>checkout flow.md</c>
    /// between <c>checkout</c> and <c>checkout/setup.md</c>, scattering a folder's
    /// files and its subfolders.
    ///
    /// At each segment only two things decide before the names: whether there is
    /// another segment after it (folders before files), and whether it is a test
    /// file. Ranking the test files here — <c>setup.md</c> ahead of everything,
    /// <c>teardown.md</c>, <c>rules.md</c> and <c>ui.md</c> after the plain files — makes the
    /// wafer read setup, the rows, teardown, rules, ui.
    /// </summary>
    private static int ComparePaths(string a, string b)
    {
        // A null path compares like an empty one, so the comparer never throws on null.
        var left = (a ?? "").Split('/');
        var right = (b ?? "").Split('/');

        // Segments are compared one at a time, so "checkout/x" sorts beside its folder "checkout"
        // rather than after "checkout flow.md".
        for (var i = 0; i < Math.Min(left.Length, right.Length); i++)
        {
            var leftIsFolder = i < left.Length - 1;
            var rightIsFolder = i < right.Length - 1;

            if (leftIsFolder != rightIsFolder)
            {
                // Only one side has a segment after this one, so at this level that path names a
                // folder and sorts ahead of a file.
                return leftIsFolder ? -1 : 1;
            }

            // Folders carry no rank: setup.md and teardown.md are FILES, never folders.
            // A folder that happens to be named setup.md or teardown.md would otherwise
            // sort to the top or bottom of its parent and read as a convention the folder
            // doesn't carry. Files keep their rank so the wafer still pins setup/teardown
            // to the top/bottom of a folder that HAS them.
            var rank = leftIsFolder ? 0 : FileRank(left[i]).CompareTo(FileRank(right[i]));
            if (rank != 0)
            {
                return rank;
            }

            // The name comparison ignores case, so paths that differ only in case fall through and
            // compare as equal once their lengths match.
            var byName = StringComparer.OrdinalIgnoreCase.Compare(left[i], right[i]);
            if (byName != 0)
            {
                return byName;
            }
        }

        // One path is a prefix of the other: the shorter one comes first.
        return left.Length.CompareTo(right.Length);
    }
}
