using BridaVan.Tools;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace BridaVan.Messages;

[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    AllowOutOfOrderMetadataProperties = true)]
[JsonSerializable(typeof(Message))]
[JsonSerializable(typeof(List<Message>))]
[JsonSerializable(typeof(ContentBlock))]
[JsonSerializable(typeof(List<ContentBlock>))]
[JsonSerializable(typeof(ImageSource))]
[JsonSerializable(typeof(DocumentSource))]
[JsonSerializable(typeof(AudioSource))]
[JsonSerializable(typeof(Usage))]
[JsonSerializable(typeof(ThinkingConfig))]
[JsonSerializable(typeof(ToolChoice))]
[JsonSerializable(typeof(ToolDefinition))]
[JsonSerializable(typeof(IReadOnlyList<ToolDefinition>))]
[JsonSerializable(typeof(JsonObject))]
public sealed partial class BridaVanJsonContext : JsonSerializerContext;
