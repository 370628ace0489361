using BridaVan.Messages;
using BridaVan.TestCenter.Services;

namespace BridaVan.Operations.Run.Services.Forge;

/// <summary>Converts a CSV of test cases into one Markdown test through the forge's model.</summary>
public sealed class LlmTestCaseConverter(IForgeModelClient client) : ITestCaseConverter
{
    private const string System = """
        You turn test cases kept in a CSV table into one Markdown test for an AI agent that tests software.
        - Start with a `# ` title naming what the cases test.
        - Give each test case its own `## ` section, named by the case, with its steps as a numbered list of plain
          instructions and its expected results as a list of checks.
        - Keep every value the table gives (inputs, names, expected texts) exactly as written.
        - Answer with the Markdown only: no introduction, no closing words, no code fence.
        """;

    public async Task<string?> CsvToMarkdownAsync(string csv, CancellationToken cancellationToken = default)
    {
        var reply = await client.CompleteAsync([Message.User(csv)], System, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        var markdown = StripCodeFence(reply.Text).Trim();
        // A reply that is empty after stripping gives null.
        return markdown.Length == 0 ? null : markdown;
    }

    /// <summary>The text inside a reply wrapped whole in a code fence; any other text as it is.</summary>
    public static string StripCodeFence(string text)
    {
        var trimmed = text.Trim();
        // Text without a leading fence comes back untrimmed, exactly as given.
        if (!trimmed.StartsWith("```", StringComparison.Ordinal)) return text;
        var firstLineEnd = trimmed.IndexOf('\n');
        // A lone fence line with no newline is returned as it is.
        if (firstLineEnd < 0) return text;
        var body = trimmed[(firstLineEnd + 1)..];
        // The last fence closes, so fences inside the Markdown survive: "```md\n# T\n```" gives "#
        // T\n". Without a closing fence, everything after the first line is kept.
        var close = body.LastIndexOf("```", StringComparison.Ordinal);
        return close < 0 ? body : body[..close];
    }
}
