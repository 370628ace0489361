using System.Globalization;
using Microsoft.CodeAnalysis;

namespace BridaVan.Operations.Run.Engine.CustomTools.Migration;

/// <summary>
/// Types renamed without any other change; the migration rewrites them
/// (<c>CustomToolMigration.Names</c>).
/// </summary>
public static class RenamedApi
{
    /// <summary>The code the message starts with.</summary>
    public const string Id = "BRIDAVAN002";

    /// <summary>
    /// Shares the code with RemovedDeviceLayer; each explainer claims only the names in its own
    /// table.
    /// </summary>
    private const string MissingTypeCode = "CS0246";

    public static string? Explain(Diagnostic diagnostic)
    {
        if (diagnostic.Id != MissingTypeCode) return null;

        var text = diagnostic.GetMessage(CultureInfo.InvariantCulture);
        // The name must appear quoted, so a name that only contains an earlier one does not match.
        var earlier = Renames.Keys.FirstOrDefault(name => text.Contains($"'{name}'", StringComparison.Ordinal));
        return earlier is null ? null : Message(earlier);
    }

    /// <summary>The message naming <paramref name="earlier"/> and what it is called now.</summary>
    public static string Message(string earlier) =>
        $"{Id}: '{earlier}' is called '{Renames[earlier]}' now. Rename it: it still ends the agent's run.";

    /// <summary>
    /// Earlier names, and what each is called now.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Renames { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["AutomationException"] = "AutomationError",
        ["MaxTokensExceededException"] = "MaxTokensExceededError",
        ["ModelRefusalException"] = "ModelRefusalError",
        ["AgentReportedFailureException"] = "AgentReportedFailureError"
    };
}
