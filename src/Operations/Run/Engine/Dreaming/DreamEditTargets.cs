namespace BridaVan.Operations.Run.Engine.Dreaming;

/// <summary>The always-loaded files an edit proposal may target.</summary>
public static class DreamEditTargets
{
    /// <summary>
    /// The <c>Setup</c> or <c>Troubleshooting</c> file that applies to a test.
    /// </summary>
    /// <remarks>Walks the folder chain from the test folder up to the root; the nearest
    /// existing file wins. When none exists, the file in the test's own folder is
    /// returned.</remarks>
    public static string ResolveSpecial(string testFile, string testRoot, string stem)
    {
        // GetDirectoryName returns null for a root path; the full test root is used then.
        var testDir = Path.GetDirectoryName(Path.GetFullPath(testFile)) ?? Path.GetFullPath(testRoot);
        var chain = TestTree.CollectFolderChain(testDir, testRoot);
        // Walks the chain from its last entry backwards, so the first hit is the nearest existing
        // file.
        for (var i = chain.Count - 1; i >= 0; i--)
        {
            var existing = TestTree.FindSpecialFile(chain[i], stem);
            if (existing is not null)
            {
                return existing;
            }
        }

        // This path may not exist yet; callers receive it as the place to create the file.
        return Path.Combine(testDir, stem + ".md");
    }
}
