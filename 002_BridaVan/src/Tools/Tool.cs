using BridaVan.Messages;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Schema;
using System.Text.Json.Serialization.Metadata;

namespace BridaVan.Tools;

/// <summary>
/// Represents a tool the model can call.
/// </summary>
public abstract class Tool
{
    /// <summary>
    /// Gets the tool name (identifier). It must match <c>^[a-zA-Z0-9_-]{1,64}$</c>.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets a description of what the tool does, visible to the model for decidion making.
    /// This is most important for tool performance.
    /// </summary>
    public string Description { get; }

    /// <summary>
    /// Gets the JSON schema for the tool's input.
    /// </summary>
    public JsonObject InputSchema { get; }

    /// <summary>Gets or sets whether this tool's result may be prompt-cached.</summary>
    public bool IsCacheable { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="Tool"/> class.
    /// </summary>
    /// <param name="name">The tool name (identifier).</param>
    /// <param name="description">A description of what the tool does, visible to the model for decidion making.</param>
    /// <param name="inputSchema">The JSON schema as JSON node the tool input.</param>
    protected Tool(string name, string description, JsonObject inputSchema)
    {
        Name = name;
        Description = description;
        InputSchema = inputSchema;
    }

    /// <summary>
    /// Performs the tool's action.
    /// </summary>
    /// <param name="input">The parsed arguments from the tool_use block's <c>input</c>.</param>
    /// <param name="cancellationToken">A cancellation token.</param>
    /// <returns>The tool result.</returns>
    public abstract ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default);

    /// <summary>
    /// Builds the <see cref="ToolDefinition"/> sent to the model.
    /// </summary>
    public ToolDefinition ToDefinition() => new() { Name = Name, Description = Description, InputSchema = InputSchema };

    /// <summary>
    /// Exports the input schema of <typeparamref name="TArgs"/> as a raw JSON schema for ToolUse
    /// </summary>
    /// <param name="typeInfo">The type info of <typeparamref name="TArgs"/>.</param>
    /// <typeparam name="TArgs">The input type.</typeparam>
    protected static JsonObject ExportSchema<TArgs>(JsonTypeInfo<TArgs> typeInfo) => typeInfo.GetJsonSchemaAsNode().AsObject();
}

/// <summary>
/// Represents a tool the model can call, with an input type.
/// It is recommended to implement tools using this class.
/// </summary>
public abstract class Tool<TArgs> : Tool
{
    private readonly JsonTypeInfo<TArgs> _argsTypeInfo;

    /// <inheritdoc cref="Tool.InvokeAsync(System.Text.Json.Nodes.JsonObject,CancellationToken)" />
    public abstract ValueTask<ToolResult> InvokeAsync(TArgs args, CancellationToken cancellationToken = default);

    /// <summary>
    /// Initializes a new instance of the <see cref="Tool{TArgs}"/> class.
    /// </summary>
    /// <param name="name">The tool name (identifier).</param>
    /// <param name="description">A description of what the tool does, visible to the model for decidion making.</param>
    /// <param name="argsTypeInfo">The declaration of the tools input type. </param>
    protected Tool(string name, string description, JsonTypeInfo<TArgs> argsTypeInfo)
        : base(name, description, ExportSchema(argsTypeInfo))
    {
        _argsTypeInfo = argsTypeInfo;
    }

    /// <inheritdoc cref="Tool.InvokeAsync(System.Text.Json.Nodes.JsonObject,CancellationToken)" />
    public sealed override ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
    {
        // A null result is turned into an ArgumentException. That exception, and any JsonException
        // from input that does not fit TArgs, reaches ToolCollection and becomes an error result
        // for the model.
        var toolArgs = JsonSerializer.Deserialize(input, _argsTypeInfo)
                       ?? throw new ArgumentException($"Tool {Name} received null arguments.");

        // This override is sealed, so every typed tool receives its input through the
        // deserialization above.
        return InvokeAsync(toolArgs, cancellationToken);
    }
}
