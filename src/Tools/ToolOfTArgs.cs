using BridaVan.Messages;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Schema;
using System.Text.Json.Serialization.Metadata;

namespace BridaVan.Tools;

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
