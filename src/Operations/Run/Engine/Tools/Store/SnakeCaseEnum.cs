using System.Text.Json;
using System.Text.Json.Serialization;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// Serializes enum values in lower snake case and rejects integer values, because the second
/// argument false disallows them.
/// </summary>
internal sealed class SnakeCaseEnum<TEnum> : JsonStringEnumConverter<TEnum> where TEnum : struct, Enum
{
    public SnakeCaseEnum() : base(JsonNamingPolicy.SnakeCaseLower, false)
    {
    }
}
