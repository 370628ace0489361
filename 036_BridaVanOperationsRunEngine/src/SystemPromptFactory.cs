using System.Resources;
using BridaVan.Operations.Run.Engine.Configuration;

namespace BridaVan.Operations.Run.Engine;

public sealed class SystemPromptFactory
{
    private readonly RunnerContext _context;

    public SystemPromptFactory(RunnerContext context)
    {
        _context = context;
    }

    // The embedded test-agent capability prompt, read once: the text does not
    // change mid-run.
    internal static string TestAgentCapabilities { get; } = ReadPrompt("test-agent.md");

    // Introduces the operator's additional rules, which take precedence over the
    // instructions above them.
    internal const string RulesPrecedence =
        "The following rules were defined by the operator of this project. If any of them conflicts with an "
      + "instruction given above, the operator's rules take precedence.";

    /// <summary>
    /// Tells the agent how to treat messages from the in-flight reviewer.
    /// </summary>
    internal const string InFlightGuidanceNote =
        "## In-Flight Guidance\n"
      + "An automated reviewer independently inspects this run at intervals. It may send you a message prefixed "
      + "with \"[In-Flight Guidance]\". Treat such a message as an authoritative course correction from the "
      + "operator: re-read it, adjust your plan to honor it, and act on it in your next steps. If it tells you "
      + "the test cannot succeed or that you are stuck, stop and record the test as FAILED rather than "
      + "continuing or recording a false pass.";

    /// <summary>
    /// The heading placed before the status definitions.
    /// </summary>
    internal const string StatusPreamble =
        "## Test Status\nWhen you call `record_test_result`, choose the status by these definitions.";

    private static string ReadPrompt(string file)
    {
        // A missing resource throws during static initialisation. Callers see it as a
        // TypeInitializationException on first use of the type.
        using var stream = typeof(SystemPromptFactory).Assembly
            .GetManifestResourceStream("BridaVan.Operations.Run.Engine.Prompts." + file)
            ?? throw new MissingManifestResourceException($"The prompt '{file}' is not embedded in the Engine.");
        using var reader = new StreamReader(stream);

        // Line endings are normalised so the prompt reads the same on every platform.
        return reader.ReadToEnd().ReplaceLineEndings("\n").Trim();
    }

    /// <summary>
    /// The order is fixed: status definitions, in-flight note, procedures, then operator rules
    /// last, so their precedence note follows everything it overrides.
    /// </summary>
    public BridaVan.Messages.ActSystemPrompt Create(string uiInformation = "", string additionalRules = "", bool inFlightGuidanceActive = false)
    {
        // The operator's rules come last, introduced by the precedence note.
        var operatorRules = string.IsNullOrEmpty(additionalRules)
            ? ""
            : $"{RulesPrecedence}\n\n{additionalRules}";

        var prompt = new BridaVan.Messages.ActSystemPrompt
        {
            SystemCapabilities = TestAgentCapabilities,
            DeviceInformation = _context.DeviceInformation,
            UiInformation = uiInformation,
            AdditionalRules = JoinNonEmpty(
                StatusDefinitions(),
                inFlightGuidanceActive ? InFlightGuidanceNote : "",
                LoadProcedures(),
                operatorRules
            )
        };

        return prompt;
    }

    private string StatusDefinitions()
    {
        return StatusPreamble + "\n\n" + ReportingFiles.ReadStatusDefinitions(_context.ProjectRoot);
    }

    private string LoadProcedures()
    {
        // Each procedure is an authored step file; its steps are injected straight,
        // one block per file.
        if (!Directory.Exists(_context.ProceduresDir))
            return "";

        var blocks = new List<string>();
        // Only the top level of the folder is read; subfolders are ignored.
        var files = Directory.GetFiles(_context.ProceduresDir).ToList();
        // The ordinal sort gives the same block order on every platform, since GetFiles returns
        // files in no set order.
        files.Sort(StringComparer.Ordinal);
        foreach (var file in files)
        {
            if (!TestTree.TestExtensions.Contains(Path.GetExtension(file)))
                continue;
            var content = File.ReadAllText(file).Trim();
            blocks.Add($"### {Path.GetFileNameWithoutExtension(file)}\n{content}");
        }

        // Without this, an empty heading would still be emitted when no file has a test extension.
        if (blocks.Count == 0)
            return "";

        return "## Known Procedures\nWhen a test step references a procedure by name, execute the corresponding steps below.\n\n" + string.Join("\n\n", blocks);
    }

    /// <summary>
    /// Empty parts are dropped so no blank double separators appear.
    /// </summary>
    private static string JoinNonEmpty(params string[] parts) =>
        string.Join("\n\n", parts.Where(p => !string.IsNullOrEmpty(p)));
}
