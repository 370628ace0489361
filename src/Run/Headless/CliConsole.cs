using System.Text;
using System.Text.Json;
using BridaVan.Operations.Run.Engine.Results;

namespace BridaVan.Run.Headless;

/// <summary>
/// The run output for someone at a terminal. Colour is used only when it is switched on, and the
/// agent's text is shown only under verbose.
/// </summary>
internal sealed class CliConsole(
    TextWriter output,
    TextWriter error,
    bool color,
    bool errorColor,
    Verbosity verbosity
)
{
    /// <summary>
    /// The writers are owned by the caller; nothing here disposes them.
    /// </summary>
    private readonly TextWriter _output = output;
    private readonly TextWriter _error = error;
    private readonly bool _color = color;
    private readonly bool _errorColor = errorColor;
    private readonly Verbosity _verbosity = verbosity;

    private const string Reset = "\u001b[0m";
    private const string Green = "\u001b[32m";
    private const string Red = "\u001b[31m";
    private const string Yellow = "\u001b[33m";
    private const string Dim = "\u001b[2m";

    /// <summary>
    /// Status lines go to the output stream and are suppressed only under quiet, so normal and
    /// verbose both print them.
    /// </summary>
    public void Info(string line)
    {
        if (_verbosity == Verbosity.Quiet)
            return;
        _output.WriteLine(line);
    }

    /// <summary>
    /// What the run is about to do, in the voice of the status lines.
    /// </summary>
    public void PhaseStarted(string kind, string file) => Info($"[{kind}] {file} {Paint("...", Dim)}");

    /// <summary>
    /// The status is painted by its outcome: a report verdict is tried first and a phase-end word
    /// second, and anything neither recognises shows yellow.
    /// </summary>
    public void PhaseEnded(string kind, string file, string status) =>
        Info($"[{kind}] {file} -> {Paint(status, ColorOf(status))}");

    /// <summary>
    /// A null outcome, or any outcome besides passed and failed, shows the summary in yellow.
    /// </summary>
    public void Summary(string line, TestOutcome? outcome) =>
        Info(Paint(line, outcome switch
        {
            TestOutcome.Passed => Green,
            TestOutcome.Failed => Red,
            _ => Yellow,
        }));

    /// <summary>
    /// A question on the output stream. Asking is an interactive act, so it writes rather than
    /// consults the quiet tier.
    /// </summary>
    public void Ask(string line, bool newLine = true)
    {
        if (newLine)
            _output.WriteLine(line);
        else
        {
            // Without a newline the prompt can sit in the writer's buffer while input is awaited,
            // so it is flushed to be visible before the read.
            _output.Write(line);
            _output.Flush();
        }
    }

    /// <summary>
    /// Error colour is switched separately from output colour, since the two streams may be
    /// redirected differently.
    /// </summary>
    public void Error(string line) => _error.WriteLine(_errorColor ? $"{Red}{line}{Reset}" : line);

    /// <summary>
    /// A non-fatal caveat about something the user asked for that cannot happen. Not printed when
    /// quiet is set.
    /// </summary>
    public void Warning(string line)
    {
        // Warnings go to the error stream but still follow the quiet tier, unlike errors, which
        // always print.
        if (_verbosity == Verbosity.Quiet)
            return;
        var text = $"Warning: {line}";
        _error.WriteLine(_errorColor ? $"{Yellow}{text}{Reset}" : text);
    }

    /// <summary>
    /// True under verbose, so the caller knows whether a detail line is worth the effort of building.
    /// </summary>
    public bool IsVerbose => _verbosity == Verbosity.Verbose;

    /// <summary>
    /// The text blocks of an assistant message, shown only under verbose. A model that discloses
    /// nothing shows nothing.
    /// </summary>
    public void AgentMessage(JsonElement message)
    {
        if (_verbosity != Verbosity.Verbose)
            return;
        foreach (var text in TextBlocks(message))
            _output.WriteLine(Paint($"  agent: {text}", Dim));
    }

    /// <summary>
    /// With colour off the text passes through unchanged, so redirected output carries no escape
    /// codes.
    /// </summary>
    private string Paint(string text, string code) => _color ? $"{code}{text}{Reset}" : text;

    private static string ColorOf(string status) =>
        (TestOutcomes.FromReportVerdict(status) ?? TestOutcomes.FromPhaseEnd(status)) switch
        {
            TestOutcome.Passed => Green,
            TestOutcome.Failed or TestOutcome.Error => Red,
            TestOutcome.Stopped => Dim,
            _ => Yellow,
        };

    private static IEnumerable<string> TextBlocks(JsonElement message)
    {
        // Anything but an assistant object, including user or tool messages, yields no lines.
        if (!IsAssistant(message))
            return Array.Empty<string>();
        if (!message.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array)
            return Array.Empty<string>();
        return content.EnumerateArray().Select(TextOf).OfType<string>();
    }

    private static bool IsAssistant(JsonElement message) =>
        message.ValueKind == JsonValueKind.Object
        && message.TryGetProperty("role", out var role)
        && role.GetString() == "assistant";

    private static string? TextOf(JsonElement block)
    {
        // Only blocks whose type is "text" are shown; other block types are skipped.
        if (!block.TryGetProperty("type", out var type) || type.GetString() != "text")
            return null;
        // An empty or missing text is dropped, so an empty block prints no bare "agent:" prefix.
        if (block.TryGetProperty("text", out var text) && text.GetString() is { Length: > 0 } value)
            return value;
        return null;
    }
}
