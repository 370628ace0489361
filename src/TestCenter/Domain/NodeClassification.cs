using System;

namespace BridaVan.TestCenter.Domain;

/// <summary>
/// Classifies nodes as setup, teardown, rules or UI information by *filename*, anywhere,
/// ignoring case; Markdown files under the tests folder are test cases.
/// </summary>
public static class NodeClassification
{
    // Top path segment that holds all test cases.
    private const string TestsFolder = "tests";

    public static Kind Of(Node node)
    {
        if (node is Folder)
        {
            return Kind.Folder;
        }
        // Lowercased so "Setup.MD" still matches; these names win over the tests folder, so
        // "tests/setup.md" is Setup.
        var name = node.Name.ToLowerInvariant();
        switch (name)
        {
            case "setup.md":
                return Kind.Setup;
            case "teardown.md":
                return Kind.Teardown;
            case "rules.md":
                return Kind.Rules;
            case "ui.md":
                return Kind.UiInformation;
        }
        // The path segment is compared in exact case, so "Tests/a.md" is not a test case.
        if (TopSegment(node.RelativePath) == TestsFolder && name.EndsWith(".md", StringComparison.Ordinal))
        {
            return Kind.TestCase;
        }
        return Kind.Unknown;
    }

    private static string TopSegment(string relativePath)
    {
        var slash = relativePath.IndexOf('/');
        return slash < 0 ? relativePath : relativePath[..slash];
    }
}
