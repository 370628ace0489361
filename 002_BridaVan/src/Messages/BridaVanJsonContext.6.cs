using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

using BridaVan.Tools;

namespace BridaVan.Messages;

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
[JsonSourceGenerationOptions(
    AllowOutOfOrderMetadataProperties = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower
)]
public sealed partial class BridaVanJsonContext : JsonSerializerContext;
