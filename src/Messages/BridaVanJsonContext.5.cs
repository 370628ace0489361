#pragma warning disable CS8618

using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BridaVan.Messages;

/// <summary>
/// Canonical source-generated JSON serialization context for the entire SDK.
///
/// This is the single source of truth for all JSON metadata.
/// Performance-critical code should use <see cref="Default"/> directly.
/// </summary>
[JsonSourceGenerationOptions(
	PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
	DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
	AllowOutOfOrderMetadataProperties = true)]
// Messages
[JsonSerializable(typeof(Message))]
[JsonSerializable(typeof(List<Message>))]
[JsonSerializable(typeof(ContentBlock))]
[JsonSerializable(typeof(List<ContentBlock>))]
[JsonSerializable(typeof(ImageSource))]
[JsonSerializable(typeof(DocumentSource))]
[JsonSerializable(typeof(AudioSource))]
// Anthropic API
[JsonSerializable(typeof(Usage))]
[JsonSerializable(typeof(ThinkingConfig))]
[JsonSerializable(typeof(ToolChoice))]
// Tools
[JsonSerializable(typeof(Tools.ToolDefinition))]
[JsonSerializable(typeof(IReadOnlyList<Tools.ToolDefinition>))]
// JsonObject / dynamic types (used for ToolUseBlock.Input, ExtraContent)
[JsonSerializable(typeof(System.Text.Json.Nodes.JsonObject))]
public sealed partial class BridaVanJsonContext : JsonSerializerContext;
