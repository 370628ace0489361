using System.Text.RegularExpressions;

namespace BridaVan.Projects.Documents;

/// <param name="Call">For example <c>login_to_example_com[https://example.com]</c>.</param>
public sealed record ProcedureCall(string Call)
{
    private const string PostconditionsHeading = "## Postconditions";

    /// <summary>
    /// A run line for a test that calls <paramref name="procedureName"/>, filled with the names
    /// its heading declares — the values still to be chosen at run time.
    /// </summary>
    /// <param name="procedureText">The procedure file, to read its parameters from.</param>
    public static ProcedureCall Of(string procedureName, string procedureText)
    {
        // Only the first "Parameters: [...]" in the text counts, and its case is ignored; a
        // procedure without one yields an empty bracket pair, e.g. "name[]".
        var header = ParametersHeader.Match(procedureText);
        return new ProcedureCall(
            procedureName + "[" + (header.Success ? header.Groups[1].Value.Trim() : "") + "]"
        );
    }

    /// <summary>
    /// The test with this run line before its postconditions, so the call reads as part of the
    /// flow rather than afterword — or at its end when the document has no postconditions
    /// section.
    /// </summary>
    public string InsertInto(string test)
    {
        // The first "## Postconditions" anywhere wins, matched without regard to case; the run
        // line plus a blank line goes right before it, so the heading keeps its own line.
        var at = test.IndexOf(PostconditionsHeading, StringComparison.OrdinalIgnoreCase);
        return at < 0
            ? test.TrimEnd() + Environment.NewLine + Environment.NewLine + Line + Environment.NewLine
            : test[..at] + Line + Environment.NewLine + Environment.NewLine + test[at..];
    }

    /// <summary>The run line for the test: one step per call, same call syntax.</summary>
    public string Line => "- Run procedure `" + Call + "`";

    /// <summary>
    /// The two-second timeout bounds matching on large or odd procedure text; the group stops at
    /// the first closing bracket, so nested brackets are cut short.
    /// </summary>
    private static readonly Regex ParametersHeader = new(
        @"Parameters:\s*\[([^\]]*)\]",
        RegexOptions.IgnoreCase,
        TimeSpan.FromSeconds(2)
    );
}
