using System.Text.Json;
using System.Text.Json.Nodes;

namespace BridaVan.Tools.BridaVanController;

/// <summary>
/// Builds and parses the <c>ControllerAPI::Send</c> JSON envelopes.
/// </summary>
internal static class SendProtocol
{
    private static readonly JsonSerializerOptions CompactOptions = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Builds the <c>{"message":{"header":{"authentication":"…"},"command":{"name":"…",…}}}</c>
    /// request envelope. <paramref name="parameters"/> may be <c>null</c> when
    /// the command takes no parameters.
    /// </summary>
    public static string BuildRequest(string sessionGuid, string commandName, JsonArray? parameters = null)
    {
        var command = new JsonObject { ["name"] = commandName };
        // Omitting the key rather than sending an empty array keeps parameterless commands
        // minimal.
        if (parameters is not null)
        {
            // The array becomes owned by this envelope; a node already attached to another parent
            // makes this assignment throw.
            command["parameters"] = parameters;
        }

        var envelope = new JsonObject
        {
            ["message"] = new JsonObject
            {
                ["header"] = new JsonObject { ["authentication"] = sessionGuid },
                ["command"] = command,
            },
        };
        return envelope.ToJsonString(CompactOptions);
    }

    /// <summary>
    /// Extracts the command result from a response envelope: the payload is
    /// under <c>message.command</c>, with a fallback to <c>message.Response</c>.
    /// </summary>
    public static JsonObject ParseResponse(string responseJson)
    {
        // Malformed JSON throws JsonException from Parse, not this exception; only the literal
        // "null" reaches the throw.
        JsonNode parsed =
            JsonNode.Parse(responseJson) ?? throw new BridaVanControllerException("Empty response from the controller Send channel.");

        JsonNode? resultNode = parsed["message"]?["command"] ?? parsed["message"]?["Response"];
        // A "command" key whose value is not an object is not tried against "Response"; only a
        // missing or null "command" falls back, so such a reply throws here.
        if (resultNode is not JsonObject result)
        {
            throw new BridaVanControllerException($"Unexpected response from the controller Send channel: {responseJson}");
        }

        // Any non-null "error" value, even false or an empty string, counts as failure; a JSON
        // null error is treated as absent.
        var error = result["error"];
        if (error is not null)
        {
            throw new BridaVanControllerException($"Controller command failed: {error}");
        }

        return result;
    }
}
