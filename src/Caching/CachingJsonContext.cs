using System.Text.Json.Serialization;
using BridaVan.Messages;

namespace BridaVan.Caching;

/// <summary>
/// Source-generated JSON for cache files, in the Python SDK's shape: snake_case names, ISO
/// timestamps and plain tool_use steps.
/// </summary>
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    WriteIndented = true,
    UseStringEnumConverter = true,
    Converters = [typeof(PythonDateTimeOffsetConverter), typeof(CachedToolUseBlockConverter)])]
[JsonSerializable(typeof(CacheFile))]
[JsonSerializable(typeof(List<ToolUseBlock>))]
internal sealed partial class CachingJsonContext : JsonSerializerContext;
