using System.Reflection;
using System.Resources;
using BridaVan.Operations.Run.Engine.Configuration;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// Assembles the act agent's system configuration from the agent-owned prose templates and the
/// live run context. Capability prose lives here (agent-role prompt assets), not in server policy
/// types or Run configuration.
/// </summary>
public sealed class SystemPromptFactory
{
    private readonly RunnerContext context;

    // Where the status and procedure texts sit relative to the operator's own rules.
    internal const string RulesPrecedence =
        "The following rules were defined by the operator of this project. " +
        "If any of them conflicts with an instruction given above, the operator's rules take precedence.";

    internal const string InFlightGuidanceNote =
        "## In-Flight Guidance\nAn automated reviewer independently inspects this run at intervals. It may send you a message prefixed with \"[In-Flight Guidance]\". Treat such a message as an authoritative course correction from the operator: re-read it, adjust your plan to honor it, and act on it in your next steps. If it tells you the test cannot succeed or that you are stuck, stop and record the test rather than continuing or recording a false pass: FAILED only if your screenshots prove the system behaved wrongly, otherwise UNCLEAR.";

    internal const string StatusPreamble =
        "## Test Status\nWhen you call `record_test_result`, choose the status by these definitions.";

    public SystemPromptFactory(RunnerContext context) => this.context = context;

    private static string ReadPrompt(string file)
    {
        // A missing embedded prompt throws at first use. The static property is built once, so
        // this surfaces on the type's first access.
        using var stream = typeof(SystemPromptFactory).Assembly.GetManifestResourceStream("BridaVan.Operations.Run.Engine.Prompts." + file)
            ?? throw new MissingManifestResourceException("The prompt '" + file + "' is not embedded in BridaVan.Run.Session.");
        using var reader = new StreamReader(stream);
        // Line endings are normalized so the prompt text does not depend on how the resource file
        // was checked out.
        return reader.ReadToEnd().ReplaceLineEndings("\n").Trim();
    }

    public Messages.ActSystemPrompt Create(string uiInformation = "", string additionalRules = "", bool inFlightGuidanceActive = false)
    {
        // The precedence preamble is added only when the operator supplied rules, so an empty rule
        // set adds nothing.
        var operatorRules = string.IsNullOrEmpty(additionalRules)
            ? ""
            : RulesPrecedence + "\n\n" + additionalRules;

        return new Messages.ActSystemPrompt
        {
            SystemCapabilities = TestAgentCapabilities,
            DeviceInformation = context.DeviceInformation,
            UiInformation = uiInformation,
            AdditionalRules = JoinNonEmpty(
                StatusDefinitions(),
                inFlightGuidanceActive ? InFlightGuidanceNote : "",
                LoadProcedures(),
                operatorRules)
        };
    }

    private string StatusDefinitions()
        => StatusPreamble + "\n\n" + ReportingFiles.ReadStatusDefinitions(context.ProjectRoot);

    private string LoadProcedures()
    {
        if (!Directory.Exists(context.ProceduresDir))
            return "";

        var parts = new List<string>();
        var files = Directory.GetFiles(context.ProceduresDir);
        // Ordinal sorting gives a stable, culture-independent procedure order on every platform,
        // since GetFiles order is not guaranteed.
        Array.Sort(files, StringComparer.Ordinal);
        foreach (var file in files)
        {
            // Only files with test extensions become procedures. Other files in the folder are
            // ignored.
            if (!TestTree.TestExtensions.Contains(Path.GetExtension(file)))
                continue;
            var content = File.ReadAllText(file).Trim();
            parts.Add($"### {Path.GetFileNameWithoutExtension(file)}\n{content}");
        }

        // With no usable files, the whole section and its heading are left out.
        if (parts.Count == 0)
            return "";

        return "## Known Procedures\nWhen a test step references a procedure by name, execute the corresponding steps below.\n\n"
             + string.Join("\n\n", parts);
    }

    private static string JoinNonEmpty(params string[] parts)
        => string.Join("\n\n", parts.Where(p => !string.IsNullOrEmpty(p)));

    /// <summary>Fixed agent-side text for act prompts; not <c>RunSettings.systemCapabilities</c> and not verbatim YAML definitions.</summary>
    internal static string TestAgentCapabilities { get; } = ReadPrompt("test-agent.md");
}
