using System.Text.Json;
using System.Text.Json.Nodes;
using BridaVan.Messages;
using Xunit;

namespace BridaVan.Tests.Agent;

public class MessageJsonTests
{
    [Fact]
    public void A_message_round_trips_through_the_json_context_in_the_messages_api_shape()
    {
        var message = new Message
        {
            Role = MessageRole.User,
            Content =
            [
                new TextBlock { Text = "look", CacheControl = CacheControl.Ephemeral },
                new ImageBlock { Source = new Base64ImageSource { Data = "iVBOR", MediaType = ImageMediaType.Jpeg } },
                new ToolResultBlock
                {
                    ToolUseId = "t1",
                    IsError = true,
                    Content = [new DocumentBlock { Source = new Base64PdfSource { Data = "JVBE" }, Title = "a.pdf" }],
                },
            ],
        };

        // Serialization always goes through the same context, so reading and writing use one
        // shape.
        var json = JsonSerializer.Serialize(message, BridaVanJsonContext.Default.Message);
        var node = JsonNode.Parse(json)!;
        Assert.Equal("user", (string?)node["role"]);
        Assert.Equal("text", (string?)node["content"]![0]!["type"]);
        // Ephemeral cache control is written as an object with a type, not as a bare string.
        Assert.Equal("ephemeral", (string?)node["content"]![0]!["cache_control"]!["type"]);
        Assert.Equal("image/jpeg", (string?)node["content"]![1]!["source"]!["media_type"]);
        // A base64 image source carries "type":"base64" next to its media type.
        Assert.Equal("base64", (string?)node["content"]![1]!["source"]!["type"]);
        Assert.Equal("tool_result", (string?)node["content"]![2]!["type"]);
        Assert.Equal("application/pdf", (string?)node["content"]![2]!["content"]![0]!["source"]!["media_type"]);
        // A message without a stop reason has no stop_reason value. The node is null whether the
        // key is absent or null.
        Assert.Null(node["stop_reason"]);

        var back = JsonSerializer.Deserialize(json, BridaVanJsonContext.Default.Message)!;
        // Writing the read message again must give identical text. This catches any field lost on
        // the way back or written in a different order.
        Assert.Equal(json, JsonSerializer.Serialize(back, BridaVanJsonContext.Default.Message));
        var result = Assert.IsType<ToolResultBlock>(back.Content[2]);
        Assert.Equal("a.pdf", Assert.IsType<DocumentBlock>(result.Content[0]).Title);
    }

    [Fact]
    public void A_model_answer_reads_its_blocks_stop_reason_and_usage_and_ignores_unknown_fields()
    {
        // The answer has fields the test never checks, such as id, model and stop_sequence.
        // Reading must not fail on them.
        const string answer = """
            {"id":"msg_1","type":"message","role":"assistant","model":"m",
             "content":[{"type":"thinking","thinking":"hm","signature":"sig"},
                        {"type":"tool_use","id":"tu","name":"click","input":{"x":3}}],
             "stop_reason":"tool_use","stop_sequence":null,
             "usage":{"input_tokens":5,"output_tokens":7,"cache_read_input_tokens":2}}
            """;

        var message = JsonSerializer.Deserialize(answer, BridaVanJsonContext.Default.Message)!;

        Assert.Equal(MessageRole.Assistant, message.Role);
        Assert.Equal("sig", Assert.IsType<ThinkingBlock>(message.Content[0]).Signature);
        Assert.Equal(3, (int)Assert.IsType<ToolUseBlock>(message.Content[1]).Input["x"]!);
        Assert.Equal(StopReason.ToolUse, message.StopReason);
        // Input 5, output 7, the count absent from the JSON as 0, and the 2 cache-read tokens
        // last.
        Assert.Equal(new Usage(5, 7, 0, 2), message.Usage);
    }

    [Fact]
    public void Empty_text_blocks_are_stripped_before_sending()
    {
        // A block holding only whitespace counts as empty and is removed. "go" stays.
        var messages = new[] { Message.User(new TextBlock { Text = " " }, new TextBlock { Text = "go" }) };

        var stripped = EmptyTextBlocks.Strip(messages);

        Assert.Equal("go", Assert.IsType<TextBlock>(Assert.Single(stripped[0].Content)).Text);
    }

    [Fact]
    public void An_act_system_prompt_sends_its_set_sections_in_tags()
    {
        // The empty UiInformation section is left out entirely. The set sections are joined by a
        // blank line.
        var prompt = new ActSystemPrompt { SystemCapabilities = "can click", UiInformation = "", AdditionalRules = "be brief" };

        Assert.Equal(
            "<SYSTEM_CAPABILITIES>\ncan click\n</SYSTEM_CAPABILITIES>\n\n<ADDITIONAL_RULES>\nbe brief\n</ADDITIONAL_RULES>",
            prompt.ToString());
    }
}
