namespace BridaVan.TestCenter.Services;

/// <summary>Turns test cases kept in a table into a Markdown test the agent runs.</summary>
public interface ITestCaseConverter
{
    /// <summary>The Markdown test the CSV's test cases make, or <c>null</c> when the model said nothing.</summary>
    Task<string?> CsvToMarkdownAsync(string csv, CancellationToken cancellationToken = default);
}
