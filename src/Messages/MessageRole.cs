using System.Text.Json.Serialization;

namespace BridaVan.Messages;

/// <summary>
/// Identifies the author of a conversation message.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<MessageRole>))]
public enum MessageRole
{
    /// <summary>
    /// A message authored by the user (human side of the conversation).
    /// </summary>
    [JsonStringEnumMemberName("user")]
    User,

    /// <summary>
    /// A message authored by the assistant (the model's response).
    /// </summary>
    [JsonStringEnumMemberName("assistant")]
    Assistant
}
