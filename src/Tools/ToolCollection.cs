using BridaVan.Messages;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Text.Json.Nodes;

namespace BridaVan.Tools;

/// <summary>
/// Holds the tools the model may call and runs the tool_use blocks from a response. Tools are registered both
/// for the API request (<see cref="ToDefinitions"/>) and for lookup by name.
/// </summary>
public sealed class ToolCollection
{
    /// <summary>
    /// Keyed by Tool.Name with the default ordinal comparer, so lookups are case-sensitive and each
    /// name maps to exactly one tool.
    /// </summary>
    private readonly Dictionary<string, Tool> _tools = new();
    private readonly ILogger _logger;

    /// <summary>
    /// Creates a collection holding the supplied tools.
    /// </summary>
    public ToolCollection(IEnumerable<Tool>? tools = null, ILogger? logger = null, SecretVault? secretVault = null)
    {
        _logger = logger ?? NullLogger.Instance;
        SecretVault = secretVault ?? new SecretVault();
        foreach (var tool in tools ?? [])
            Add(tool);
    }

    /// <summary>Gets the registered tools.</summary>
    public IReadOnlyCollection<Tool> Tools => _tools.Values;

    /// <summary>Gets the secret vault whose placeholders are substituted into string-valued tool inputs before use and
    /// whose values are redacted from tool output before it returns to the model. Assign a configured vault to it to
    /// protect the agent's secrets.</summary>
    public SecretVault SecretVault { get; set; }

    /// <summary>
    /// Registers a tool under its <see cref="Tool.Name"/>.
    /// </summary>
    /// <param name="tool">The tool to register.</param>
    /// <exception cref="ArgumentException">A tool with the same name is already registered.</exception>
    public void Add(Tool tool)
    {
        if (!_tools.TryAdd(tool.Name, tool))
            throw new ArgumentException($"A tool named '{tool.Name}' is already registered.", nameof(tool));
    }

    /// <summary>
    /// Registers several tools.
    /// </summary>
    public void AddRange(IEnumerable<Tool> tools)
    {
        // Tools are added one by one. If a later one is a duplicate, the ones added before it stay
        // registered.
        foreach (var tool in tools)
            Add(tool);
    }

    /// <summary>
    /// Finds a registered tool by name.
    /// </summary>
    /// <param name="name">The tool name.</param>
    /// <returns>The tool, or <c>null</c> if none matches.</returns>
    public Tool? Find(string name) => _tools.GetValueOrDefault(name);

    /// <summary>
    /// Builds the tool definitions sent in the API request's <c>tools</c> field.
    /// </summary>
    public IReadOnlyList<ToolDefinition> ToDefinitions()
    {
        var definitions = new List<ToolDefinition>();
        definitions.AddRange(_tools.Values.Select(tool => tool.ToDefinition()));
        return definitions.AsReadOnly();
    }

    /// <summary>
    /// Runs each tool_use block against its matching tool and returns the corresponding result blocks.
    /// </summary>
    /// <param name="toolUses">The tool_use blocks from a response.</param>
    /// <param name="cancellationToken">A cancellation token.</param>
    /// <returns>One result block per tool use, in the same order.</returns>
    public async Task<IReadOnlyList<ToolResultBlock>> RunAsync(IReadOnlyList<ToolUseBlock> toolUses, CancellationToken cancellationToken = default)
    {
        var results = new List<ToolResultBlock>();
        // Tool uses run one at a time in the given order, each awaited before the next starts, so
        // results line up with toolUses by index.
        foreach (var toolUse in toolUses)
            results.Add(await RunToolAsync(toolUse, cancellationToken).ConfigureAwait(false));
        return results;
    }

    private async Task<ToolResultBlock> RunToolAsync(ToolUseBlock toolUse, CancellationToken cancellationToken)
    {
        var tool = Find(toolUse.Name);
        // An unknown name yields an error result for that call instead of an exception, so the
        // remaining tool uses still run.
        if (tool is null)
        {
            _logger.LogError("No matching tool found with name {ToolName}", toolUse.Name);
            return new ToolResultBlock
            {
                ToolUseId = toolUse.Id,
                Content = [new TextBlock { Text = $"Tool not found: {toolUse.Name}" }],
                IsError = true
            };
        }

        try
        {
            // The model sees placeholders; swap them for the real values before the tool runs.
            var input = SecretVault.Substitute(toolUse.Input);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            if (tool.CallTimeout is { } callTimeout)
                timeout.CancelAfter(callTimeout);
            var result = await tool.InvokeAsync(input, timeout.Token).ConfigureAwait(false);
            // Redact the values out of whatever the tool returned so they never reach the model.
            return new ToolResultBlock { ToolUseId = toolUse.Id, Content = SecretVault.RedactContent(result.Content), IsError = result.IsError };
        }
        catch (AutomationException)
        {
            // Automation failures propagate and end the whole batch, and results already produced
            // for earlier tool uses are discarded.
            throw;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && tool.CallTimeout is { } callTimeout)
        {
            // The tool's own time limit ran out: the model hears of it like any other failure.
            return new ToolResultBlock
            {
                ToolUseId = toolUse.Id,
                Content = [new TextBlock { Text = $"Tool timed out after {callTimeout.TotalSeconds:0.#} s." }],
                IsError = true
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation also propagates rather than becoming an error result.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, including argument and JSON errors from the tool, goes back to
            // the model as an error result. The message is redacted because the tool saw
            // substituted real values and may echo them.
            _logger.LogInformation(ex, "Tool {ToolName} failed", toolUse.Name);
            return new ToolResultBlock
            {
                ToolUseId = toolUse.Id,
                Content = [new TextBlock { Text = SecretVault.Redact($"Tool raised an unexpected error: {ex.Message}") }],
                IsError = true
            };
        }
    }
}

/// <summary>
/// A tool schema as sent to the model: the name, description, and input JSON schema.
/// </summary>
public sealed record ToolDefinition
{
    /// <summary>The tool name.</summary>
    public required string Name { get; init; }
    /// <summary>What the tool does, for the model.</summary>
    public required string Description { get; init; }
    /// <summary>The JSON schema describing the tool's input (always an object schema).</summary>
    public required JsonObject InputSchema { get; init; }
}
