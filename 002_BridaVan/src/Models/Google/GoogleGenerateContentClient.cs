using System.Text.Json.Nodes;
using BridaVan.Internal;
using BridaVan.Messages;
using BridaVan.Retry;
using BridaVan.Tools;
using Polly;
using Polly.Retry;

namespace BridaVan.Models.Google;

// Client for the Google Gemini generateContent API (`{base}/models/{model}:generateContent`).
// Converts the provider-neutral request into Gemini's request format (including translation of
// the JSON-Schema-subset tool input), sends it through Polly's HTTP pipeline, and converts the
// response back into the common Message format.
internal sealed class GoogleGenerateContentClient
{
    private const string ProviderName = "google";

    private readonly HttpClient _httpClient;
    private readonly Uri _endpoint;
    private readonly string _apiKey;
    private readonly ResiliencePipeline<HttpResponseMessage> _retryPipeline;

    public GoogleGenerateContentClient(
        Uri endpoint,
        string apiKey,
        RetryOptions retryOptions,
        HttpClient? httpClient = null)
    {
        _endpoint = endpoint;
        _apiKey = apiKey;
        _retryPipeline = retryOptions.BuildHttpPipeline();
        _httpClient = httpClient ?? ProviderHttp.SharedHttpClient;
    }

    public async Task<Message> CreateMessageAsync(
        CreateMessageRequest request,
        CancellationToken cancellationToken = default)
    {
        var body = BuildRequestBody(request);

        // Each retry attempt calls SendAsync, which builds a fresh HttpRequestMessage from the
        // same body; a request message cannot be sent twice, so the body is built once outside the
        // pipeline.
        using var response = await _retryPipeline.ExecuteAsync(
            async ct => await SendAsync(body, ct).ConfigureAwait(false),
            cancellationToken).ConfigureAwait(false);

        // The body is read before the status check so that the error mapping can include the
        // provider's response text.
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            throw ProviderHttp.MapError(response, responseBody, ProviderName);
        }

        return ParseResponse(responseBody);
    }

    // ---------------------------- request building ----------------------------

    internal static JsonObject BuildRequestBody(CreateMessageRequest request)
    {
        var body = new JsonObject
        {
            ["contents"] = ToGeminiContents(request.Messages),
        };

        if (request.System is { } system)
        {
            body["systemInstruction"] = new JsonObject
            {
                ["parts"] = new JsonArray(new JsonObject { ["text"] = system.ToString() }),
            };
        }

        if (request.Tools is { Count: > 0 } tools)
        {
            body["tools"] = new JsonArray(new JsonObject
            {
                ["functionDeclarations"] = new JsonArray(
                    tools.Select(ToFunctionDeclaration).ToArray<JsonNode?>()),
            });
        }

        var generationConfig = new JsonObject();
        if (request.MaxTokens is { } maxTokens)
        {
            generationConfig["maxOutputTokens"] = maxTokens;
        }

        if (request.Temperature is { } temperature)
        {
            // The temperature is cast to double so that it is written as a JSON number regardless
            // of its declared type.
            generationConfig["temperature"] = (double)temperature;
        }

        // generationConfig is sent only when it holds at least one setting; with no limits set,
        // the field is left out of the body.
        if (generationConfig.Count > 0)
        {
            body["generationConfig"] = generationConfig;
        }

        // Provider options are copied last, so a key here replaces any field built above,
        // including contents or generationConfig. Each value is deep-cloned because a JsonNode can
        // have only one parent.
        foreach (var (key, value) in request.ProviderOptions ?? new Dictionary<string, JsonNode?>())
        {
            body[key] = value?.DeepClone();
        }

        return body;
    }

    internal static JsonArray ToGeminiContents(IReadOnlyList<Message> messages)
    {
        var contents = new JsonArray();

        foreach (var message in messages)
        {
            var parts = new JsonArray();

            foreach (var block in message.Content)
            {
                switch (block)
                {
                    case TextBlock text:
                        parts.Add(new JsonObject { ["text"] = text.Text });
                        break;
                    case ImageBlock { Source: Base64ImageSource image }:
                        parts.Add(new JsonObject
                        {
                            ["inlineData"] = new JsonObject
                            {
                                ["mimeType"] = image.MediaType switch
                                {
                                    ImageMediaType.Jpeg => "image/jpeg",
                                    ImageMediaType.Gif => "image/gif",
                                    ImageMediaType.Webp => "image/webp",
                                    _ => "image/png",
                                },
                                ["data"] = image.Data,
                            },
                        });
                        break;
                    case DocumentBlock { Source: Base64PdfSource pdf }:
                        parts.Add(new JsonObject
                        {
                            ["inlineData"] = new JsonObject
                            {
                                ["mimeType"] = pdf.MediaType,
                                ["data"] = pdf.Data,
                            },
                        });
                        break;
                    case ToolUseBlock toolUse:
                        parts.Add(new JsonObject
                        {
                            ["functionCall"] = new JsonObject
                            {
                                ["name"] = toolUse.Name,
                                ["args"] = toolUse.Input.DeepClone(),
                            },
                        });
                        break;
                    case AudioBlock:
                        throw new NotSupportedException(
                            "Audio input is only supported on OpenAI-compatible providers.");
                    case ToolResultBlock toolResult:
                        // Audio nested in a tool result is rejected like top-level audio, before
                        // any part of that result is added.
                        if (toolResult.Content.Any(nested => nested is AudioBlock))
                        {
                            throw new NotSupportedException(
                                "Audio input is only supported on OpenAI-compatible providers.");
                        }

                        var resultText = new List<string>();
                        foreach (var text in toolResult.Content.OfType<TextBlock>())
                        {
                            resultText.Add(text.Text);
                        }

                        // Gemini pairs a response with its call by function name, so the
                        // `_{index}` suffix from ParseResponse is removed. Two calls to the same
                        // function in one turn therefore produce responses with the same name.
                        var call = StripToolCallIndex(toolResult.ToolUseId);

                        parts.Add(new JsonObject
                        {
                            ["functionResponse"] = new JsonObject
                            {
                                ["name"] = call,
                                ["response"] = new JsonObject
                                {
                                    ["output"] = string.Join("\n", resultText),
                                    ["isError"] = toolResult.IsError,
                                },
                            },
                        });

                        // The result's images and documents are appended as sibling parts after
                        // the functionResponse, because that object carries only text output.
                        static JsonObject InlineData(string mediaType, string data) => new()
                        {
                            ["inlineData"] = new JsonObject { ["mimeType"] = mediaType, ["data"] = data },
                        };

                        // Images and documents of the result follow the function response as inline data.
                        foreach (var image in toolResult.Content.OfType<ImageBlock>())
                        {
                            if (image.Source is Base64ImageSource png)
                            {
                                // Result images are always labelled image/png, whatever their
                                // MediaType says, unlike top-level images above.
                                parts.Add(InlineData("image/png", png.Data));
                            }
                        }

                        foreach (var document in toolResult.Content.OfType<DocumentBlock>())
                        {
                            if (document.Source is Base64PdfSource pdf)
                            {
                                parts.Add(InlineData(pdf.MediaType, pdf.Data));
                            }
                        }

                        break;
                    // Block types without a Gemini mapping are dropped without an error.
                    default:
                        break;
                }
            }

            contents.Add(new JsonObject
            {
                ["role"] = message.Role == MessageRole.Assistant ? "model" : "user",
                ["parts"] = parts,
            });
        }

        return contents;
    }

    // Tool-use IDs created in ParseResponse have the form `{name}_{index}`; Gemini matches a function
    // response by name, so a trailing numeric suffix is removed.
    internal static string StripToolCallIndex(string toolUseId)
    {
        // Example: "click_3" gives "click" and "my_tool" stays "my_tool". separator > 0 keeps "_5"
        // intact, and an empty suffix such as "click_" passes All and becomes "click".
        var separator = toolUseId.LastIndexOf('_');
        return separator > 0 && toolUseId[(separator + 1)..].All(char.IsAsciiDigit)
            ? toolUseId[..separator]
            : toolUseId;
    }

    private static JsonObject ToFunctionDeclaration(ToolDefinition tool)
    {
        // The schema is cloned so that stripping keywords never alters the caller's
        // ToolDefinition.
        var parameters = tool.InputSchema.DeepClone().AsObject();
        StripUnsupportedSchemaKeywords(parameters);

        return new JsonObject
        {
            ["name"] = tool.Name,
            ["description"] = tool.Description,
            ["parameters"] = parameters,
        };
    }

    // Gemini's function-declaration schemas reject keywords like `additionalProperties` and
    // `default`. Strip them recursively.
    private static void StripUnsupportedSchemaKeywords(JsonNode? node)
    {
        switch (node)
        {
            case JsonObject obj:
                obj.Remove("default");
                obj.Remove("additionalProperties");

                // ToList takes a snapshot of the properties, so the object can be changed while
                // the recursion runs. This also removes properties that happen to be named
                // "default" inside a "properties" map.
                foreach (var property in obj.ToList())
                {
                    StripUnsupportedSchemaKeywords(property.Value);
                }

                break;
            case JsonArray array:
                foreach (var item in array.OfType<JsonNode>())
                {
                    StripUnsupportedSchemaKeywords(item);
                }

                break;
        }
    }

    // ---------------------------- response parsing ----------------------------

    internal static Message ParseResponse(string responseBody)
    {
        var root = JsonNode.Parse(responseBody)
                   ?? throw new ApiException("Empty response from the Gemini API.", provider: ProviderName);

        // Only the first candidate is read; any others are ignored.
        var candidate = root["candidates"]?[0]
                        ?? throw new ApiException(
                            "Gemini response contains no candidates.",
                            provider: ProviderName,
                            responseBody: responseBody);

        var content = new List<ContentBlock>();
        var callIndex = 0;

        var parts = candidate["content"]?["parts"]?.AsArray() ?? new JsonArray();
        foreach (var part in parts)
        {
            // A part with text becomes a text block even if it also has a functionCall. Parts with
            // neither are skipped.
            if (part["text"]?.GetValue<string>() is { } text)
            {
                content.Add(new TextBlock { Text = text });
            }
            else if (part["functionCall"] is { } functionCall)
            {
                var name = functionCall["name"]!.GetValue<string>();
                content.Add(new ToolUseBlock
                {
                    // Gemini does not issue tool call ids; generate one that is unique within the message.
                    Id = $"{name}_{callIndex++}",
                    Name = name,
                    Input = functionCall["args"]?.DeepClone().AsObject() ?? [],
                });
            }
        }

        var hasToolUse = content.Any(block => block is ToolUseBlock);

        var stopReason = candidate["finishReason"]?.GetValue<string>() switch
        {
            "MAX_TOKENS" => StopReason.MaxTokens,
            "SAFETY" or "PROHIBITED_CONTENT" or "BLOCKLIST" => StopReason.Refusal,
            _ when hasToolUse => StopReason.ToolUse,
            _ => StopReason.EndTurn,
        };

        Usage? usage = null;
        if (root["usageMetadata"] is { } usageMetadata)
        {
            var inputTokens = usageMetadata["promptTokenCount"]?.GetValue<long>() ?? 0;
            var cachedInputTokens = usageMetadata["cachedContentTokenCount"]?.GetValue<long>() ?? 0;
            usage = new Usage(
                Math.Max(0, inputTokens - cachedInputTokens),
                usageMetadata["candidatesTokenCount"]?.GetValue<long>() ?? 0,
                cachedInputTokens: cachedInputTokens);
        }

        return new Message
        {
            Role = MessageRole.Assistant,
            Content = content,
            StopReason = stopReason,
            Usage = usage,
        };
    }

    // ---------------------------- HTTP ----------------------------

    private async Task<HttpResponseMessage> SendAsync(JsonObject body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint)
        {
            Content = ProviderHttp.JsonContent(body.ToJsonString()),
        };
        // The key is sent as a header, not as a query parameter, so it does not appear in the URL.
        request.Headers.TryAddWithoutValidation("x-goog-api-key", _apiKey);

        return await ProviderHttp.SendAsync(_httpClient, request, cancellationToken).ConfigureAwait(false);
    }
}
