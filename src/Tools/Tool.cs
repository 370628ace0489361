using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Schema;
using System.Text.Json.Serialization.Metadata;

namespace BridaVan.Tools;

/// <summary>
/// Abstract base for all BridaVan tools. Owns identity (Name, Description, InputSchema)
/// and exposes the two operations the registry needs: schema emission and invocation.
///
/// Inspired by ModelContextProtocol.Server.McpServerTool but reduced to the
/// minimum surface a registry needs. New tools inherit or use Tool.Create<TArgs>.
/// </summary>
public abstract class Tool(string name, string description, JsonObject? inputSchema = null)
{
    public string Name { get; protected set; } = name;
    public string Description { get; protected set; } = description;
    /// <summary>
    /// Without a supplied schema, the tool advertises an object with no properties and no required
    /// fields.
    /// </summary>
    public JsonObject InputSchema { get; } = inputSchema ?? new JsonObject
    {
        ["type"]       = "object",
        ["properties"] = new JsonObject(),
        ["required"]   = new JsonArray(),
    };

    /// <summary>
    /// True if results of this invocation can be cached for the rest of a single query and
    /// replayed into the next iteration via context editing. Opt in per tool when a result
    /// is valid across the run and significant enough to be worth replaying (e.g. expensive
    /// screenshots). Cheap, action-like tools (tap, type, scroll) should stay false — their
    /// effects are obvious in the conversation and caching them adds noise.
    /// </summary>
    public bool IsCacheable { get; init; } = false;

    /// <summary>How long one call may take; null for no limit of its own.</summary>
    public TimeSpan? CallTimeout { get; init; }

    public static Tool Create<TArgs>(
        string name,
        string description,
        JsonTypeInfo<TArgs> argsTypeInfo,
        Func<TArgs, CancellationToken, ValueTask<ToolResult>> handler,
        bool isCacheable = false)
        => new DelegateTool<TArgs>(name, description, argsTypeInfo, handler) { IsCacheable = isCacheable };

    /// <summary>
    /// TreatNullObliviousAsNonNullable makes reference-type properties without nullable annotations
    /// come out as non-nullable in the schema.
    /// </summary>
    internal static JsonObject ExportSchema<TArgs>(JsonTypeInfo<TArgs> argsTypeInfo)
        // Copies each property's [Description] into its schema node.
        => JsonSchemaExporter.GetJsonSchemaAsNode(argsTypeInfo, new JsonSchemaExporterOptions
        {
            TreatNullObliviousAsNonNullable = true,
            TransformSchemaNode = static (ctx, node) =>
            {
                // PropertyInfo is null for the root and item nodes, so only property nodes pick up
                // a [Description], including one declared on a base member.
                var description = ctx.PropertyInfo?.AttributeProvider?
                                     .GetCustomAttributes(typeof(DescriptionAttribute), inherit: true)
                                     .OfType<DescriptionAttribute>()
                                     .FirstOrDefault();
                // A node may be a boolean schema rather than an object, so only object nodes can
                // carry the description; others pass through unchanged.
                if (description is not null && node is JsonObject obj)
                {
                    // This replaces any description the exporter already put on the node.
                    obj["description"] = description.Description;
                }

                return node;
            },
        }).AsObject();

    /// <summary>Concrete tool built from a typed delegate.</summary>
    private sealed class DelegateTool<TArgs>(
        string name,
        string description,
        JsonTypeInfo<TArgs> argsTypeInfo,
        Func<TArgs, CancellationToken, ValueTask<ToolResult>> handler)
        : Tool(name, description, ExportSchema(argsTypeInfo))
    {
        public override ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
        {
            // A null deserialization result becomes an ArgumentException naming the tool, so the
            // handler never receives null arguments.
            var args = input.Deserialize(argsTypeInfo)
                       ?? throw new ArgumentException($"Tool {Name} received null arguments.");
            return handler(args, cancellationToken);
        }
    }

    /// <summary>Invokes the tool against the supplied JSON arguments.</summary>
    public abstract ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default);

    public ToolDefinition ToDefinition() => new()
    {
        Name = Name,
        Description = Description,
        InputSchema = InputSchema,
    };
}
