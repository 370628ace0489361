using System.Text.Json.Serialization;

namespace BridaVan.Messages;

/// <summary>
/// The roles the contract can say.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<MessageRole>))]
public enum MessageRole
{
    /// <summary>
    /// Only user and assistant exist; any other role string fails to deserialize.
    /// </summary>
    [JsonStringEnumMemberName("user")]
    User,
    [JsonStringEnumMemberName("assistant")]
    Assistant,
}
