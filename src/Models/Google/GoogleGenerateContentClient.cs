using System.Text.Json.Nodes;
using BridaVan.Messages;
using BridaVan.Retry;
using BridaVan.Tools;
using Polly;
using Message = BridaVan.Messages.Message;

namespace BridaVan.Models.Google;

/// <summary>
/// A minimal <c>generateContent</c> client for Google's Gemini API.
/// </summary>
internal sealed class GoogleGenerateContentClient
{
    private const string ProviderName = "google";

    private readonly HttpClient _httpClient;
    private readonly Uri _endpoint;
    private readonly string? _apiKey;
    private readonly ResiliencePipeline<HttpResponseMessage> _retryPipeline;

    public GoogleGenerateContentClient(
        Uri endpoint,
        string? apiKey,
        RetryOptions retryOptions,
        HttpClient? httpClient = null
    )
    {
        _endpoint = endpoint;
        _apiKey = apiKey;
        _retryPipeline = retryOptions.BuildHttpPipeline();
        _httpClient = httpClient ?? ProviderHttp.SharedHttpClient;
    }

    /// <summary>
    /// Sends the request through the retry pipeline, then reads the body of whichever response the
    /// pipeline returns; a non-success status is mapped to a provider error only after retries are
    /// exhausted.
    /// </summary>
    public async Task<Message> CreateMessageAsync(
        CreateMessageRequest request,
        CancellationToken cancellationToken = default
    )
    {
        var body = BuildRequestBody(request);

        var response = await _retryPipeline
            .ExecuteAsync(
                async ct =>
                {
                    return await SendAsync(body, ct).ConfigureAwait(false);
                },
                cancellationToken
            )
            .ConfigureAwait(false);
        // The response is disposed on every path, including when error mapping or parsing throws.
        try
        {
            var responseBody = await response
                .Content.ReadAsStringAsync(cancellationToken)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw ProviderHttp.MapError(response, responseBody, ProviderName);
            }

            return ParseResponse(responseBody);
        }
        finally
        {
            response.Dispose();
        }
    }

    // ------------------------------------------------------------ request -----

    internal static JsonObject BuildRequestBody(CreateMessageRequest request)
    {
        // The body is rebuilt from the request each call, so nothing here is shared with the
        // caller's objects except through DeepClone below.
        var body = new JsonObject { ["contents"] = ToGeminiContents(request.Messages) };

        if (request.System is { } system)
        {
            body["systemInstruction"] = new JsonObject
            {
                ["parts"] = new JsonArray(new JsonObject { ["text"] = system.ToString() }),
            };
        }

        // An empty tool list sends no "tools" key at all rather than an empty declaration array.
        if (request.Tools is { Count: > 0 } tools)
        {
            body["tools"] = new JsonArray(
                new JsonObject
                {
                    ["functionDeclarations"] = new JsonArray(
                        tools.Select(ToFunctionDeclaration).ToArray()
                    ),
                }
            );
        }

        // generationConfig is attached only when at least one setting is present, so a request
        // with neither limit omits it.
        var generationConfig = new JsonObject();
        if (request.MaxTokens is { } maxTokens)
        {
            generationConfig["maxOutputTokens"] = maxTokens;
        }

        if (request.Temperature is { } temperature)
        {
            generationConfig["temperature"] = (double)temperature;
        }

        if (generationConfig.Count > 0)
        {
            body["generationConfig"] = generationConfig;
        }

        // Provider options are applied last, so a key such as "generationConfig" or "contents"
        // replaces the value built above. Values are cloned because a JsonNode can have only one
        // parent.
        foreach (
            var (key, value) in request.ProviderOptions ?? new Dictionary<string, JsonNode?>()
        )
        {
            body[key] = value?.DeepClone();
        }

        return body;
    }

    /// <summary>
    /// Every non-assistant role maps to "user", so tool results travel in user turns as Gemini
    /// expects.
    /// </summary>
    internal static JsonArray ToGeminiContents(IReadOnlyList<Message> messages)
    {
        var contents = new JsonArray();

        foreach (var message in messages)
        {
            var parts = new JsonArray();
            foreach (var block in message.Content)
            {
                AddParts(parts, block);
            }

            contents.Add(
                new JsonObject
                {
                    ["role"] = message.Role == MessageRole.Assistant ? "model" : "user",
                    ["parts"] = parts,
                }
            );
        }

        return contents;
    }

    /// <summary>
    /// Block types not listed, and images or documents whose source is not base64, add no part and
    /// are dropped silently.
    /// </summary>
    private static void AddParts(JsonArray parts, ContentBlock block)
    {
        switch (block)
        {
            case TextBlock text:
                parts.Add(new JsonObject { ["text"] = text.Text });
                break;
            case ImageBlock { Source: Base64ImageSource image }:
                parts.Add(InlineData(ImageMimeType(image.MediaType), image.Data));
                break;
            case DocumentBlock { Source: Base64PdfSource document }:
                parts.Add(InlineData(document.MediaType, document.Data));
                break;
            case ToolUseBlock toolUse:
                parts.Add(
                    new JsonObject
                    {
                        ["functionCall"] = new JsonObject
                        {
                            ["name"] = toolUse.Name,
                            ["args"] = toolUse.Input.DeepClone(),
                        },
                    }
                );
                break;
            case AudioBlock:
                throw new NotSupportedException(
                    "Audio input is only supported on OpenAI-compatible providers."
                );
            case ToolResultBlock toolResult:
                AddToolResultParts(parts, toolResult);
                break;
        }
    }

    private static void AddToolResultParts(JsonArray parts, ToolResultBlock toolResult)
    {
        // Audio nested in a tool result fails the whole request, matching the top-level audio
        // case.
        if (toolResult.Content.Any(nested => nested is AudioBlock))
        {
            throw new NotSupportedException(
                "Audio input is only supported on OpenAI-compatible providers."
            );
        }

        // Only text blocks feed "output"; multiple texts are joined with newlines, and no text
        // gives an empty string.
        var output = new List<string>();
        foreach (var text in toolResult.Content.OfType<TextBlock>())
        {
            output.Add(text.Text);
        }

        parts.Add(
            new JsonObject
            {
                ["functionResponse"] = new JsonObject
                {
                    ["name"] = StripToolCallIndex(toolResult.ToolUseId),
                    ["response"] = new JsonObject
                    {
                        ["output"] = string.Join("\n", output),
                        ["isError"] = toolResult.IsError,
                    },
                },
            }
        );

        // Gemini has no way to embed an image or document inside a function response,
        // so render them as sibling inlineData parts.
        foreach (var image in toolResult.Content.OfType<ImageBlock>())
        {
            // Nested images are always labelled image/png regardless of their media type, unlike
            // top-level images which use ImageMimeType.
            if (image.Source is Base64ImageSource encoded)
            {
                parts.Add(InlineData("image/png", encoded.Data));
            }
        }

        foreach (var document in toolResult.Content.OfType<DocumentBlock>())
        {
            if (document.Source is Base64PdfSource pdf)
            {
                parts.Add(InlineData(pdf.MediaType, pdf.Data));
            }
        }
    }

    private static JsonObject InlineData(string mimeType, string data) =>
        new()
        {
            ["inlineData"] = new JsonObject { ["mimeType"] = mimeType, ["data"] = data },
        };

    private static string ImageMimeType(ImageMediaType mediaType) =>
        mediaType switch
        {
            ImageMediaType.Jpeg => "image/jpeg",
            ImageMediaType.Gif => "image/gif",
            ImageMediaType.Webp => "image/webp",
            _ => "image/png",
        };

    /// <summary>
    /// Recovers the function name from a synthesized tool-use id by stripping the
    /// trailing <c>"_&lt;index&gt;"</c> suffix that <see cref="ToToolUseBlock"/> appends.
    /// Ids without a numeric suffix are returned unchanged.
    /// </summary>
    internal static string StripToolCallIndex(string toolUseId)
    {
        // A separator at index 0 is left alone so an id like "_3" does not strip to an empty name.
        // Example: "click_2" gives "click", "my_tool" stays "my_tool".
        var separator = toolUseId.LastIndexOf('_');
        if (
            separator <= 0
            || !toolUseId[(separator + 1)..].All(static character => char.IsAsciiDigit(character))
        )
        {
            return toolUseId;
        }

        return toolUseId[..separator];
    }

    private static JsonObject ToFunctionDeclaration(ToolDefinition tool)
    {
        // Deep-clone the input schema so the tool definition's own schema is never
        // mutated by the keyword stripping below.
        var parameters = tool.InputSchema.DeepClone().AsObject();
        StripUnsupportedSchemaKeywords(parameters);

        return new JsonObject
        {
            ["name"] = tool.Name,
            ["description"] = tool.Description,
            ["parameters"] = parameters,
        };
    }

    /// <summary>
    /// Recursively removes the <c>default</c> and <c>additionalProperties</c> keywords,
    /// which Gemini's schema subset rejects.
    /// </summary>
    private static void StripUnsupportedSchemaKeywords(JsonNode? node)
    {
        // Removal is applied at every depth, so a property literally named "default" inside
        // "properties" is removed too. Other node kinds are leaves and are left untouched.
        switch (node)
        {
            case JsonObject obj:
                obj.Remove("default");
                obj.Remove("additionalProperties");
                // Children are copied to a list first because the recursion removes keys and the
                // object cannot be mutated while enumerating it.
                foreach (
                    var child in obj.Select(property => property.Value).OfType<JsonNode?>().ToList()
                )
                {
                    StripUnsupportedSchemaKeywords(child);
                }

                break;
            case JsonArray array:
                foreach (var child in array.OfType<JsonNode?>())
                {
                    StripUnsupportedSchemaKeywords(child);
                }

                break;
        }
    }

    // ------------------------------------------------------------ response -----

    internal static Message ParseResponse(string responseBody)
    {
        var root =
            JsonNode.Parse(responseBody)
            ?? throw new ApiException(
                "Empty response from the Gemini API.",
                provider: ProviderName
            );

        // Only the first candidate is used; any others are ignored.
        if (root["candidates"]?[0] is not { } candidate)
        {
            throw new ApiException(
                "Gemini response contains no candidates.",
                provider: ProviderName,
                responseBody: responseBody
            );
        }

        var content = ParseContentBlocks(candidate);
        var stopReason = ParseStopReason(candidate, content.Any(block => block is ToolUseBlock));

        return new Message
        {
            Role = MessageRole.Assistant,
            Content = content,
            StopReason = stopReason,
            Usage = ParseUsage(root),
        };
    }

    private static List<ContentBlock> ParseContentBlocks(JsonNode candidate)
    {
        var content = new List<ContentBlock>();
        var toolCallIndex = 0;

        // A candidate with no content or parts yields an empty message rather than an error. Parts
        // that are neither text nor a function call are skipped.
        var parts = candidate["content"]?["parts"]?.AsArray() ?? [];
        foreach (var part in parts)
        {
            if (part?["text"]?.GetValue<string>() is { } text)
            {
                content.Add(new TextBlock { Text = text });
            }
            else if (part?["functionCall"] is { } functionCall)
            {
                // The index counts only function calls, so the ids in one reply are unique even
                // when the same function is called twice, e.g. "click_0" and "click_1".
                content.Add(ToToolUseBlock(functionCall, toolCallIndex++));
            }
        }

        return content;
    }

    private static ToolUseBlock ToToolUseBlock(JsonNode functionCall, int toolCallIndex)
    {
        // A function call without a name throws here.
        var name = functionCall["name"]!.GetValue<string>();
        return new ToolUseBlock
        {
            // Gemini function calls carry no id, so synthesize one from the name and the
            // call's index; StripToolCallIndex recovers the name from it.
            Id = $"{name}_{toolCallIndex}",
            Name = name,
            Input = functionCall["args"]?.DeepClone().AsObject() ?? [],
        };
    }

    /// <summary>
    /// Explicit limit and safety reasons win over tool use; any other reason, including STOP or
    /// none, becomes ToolUse when the reply holds a function call.
    /// </summary>
    private static StopReason ParseStopReason(JsonNode candidate, bool hasToolCalls) =>
        candidate["finishReason"]?.GetValue<string>() switch
        {
            "MAX_TOKENS" => Messages.StopReason.MaxTokens,
            "SAFETY" or "PROHIBITED_CONTENT" or "BLOCKLIST" => Messages.StopReason.Refusal,
            _ when hasToolCalls => Messages.StopReason.ToolUse,
            _ => Messages.StopReason.EndTurn,
        };

    private static Messages.Usage? ParseUsage(JsonNode root)
    {
        if (root["usageMetadata"] is not { } usage)
        {
            return null;
        }

        // promptTokenCount includes cachedContentTokenCount, so subtract the cache-read
        // share.
        var promptTokens = usage["promptTokenCount"]?.GetValue<long>() ?? 0;
        var cacheRead = usage["cachedContentTokenCount"]?.GetValue<long>() ?? 0;
        // The third value is always 0.
        return new Messages.Usage(
            Math.Max(0, promptTokens - cacheRead),
            usage["candidatesTokenCount"]?.GetValue<long>() ?? 0,
            0,
            cacheRead
        );
    }

    // -------------------------------------------------------------- HTTP -----

    private async Task<HttpResponseMessage> SendAsync(
        JsonObject body,
        CancellationToken cancellationToken
    )
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint)
        {
            Content = ProviderHttp.JsonContent(body.ToJsonString()),
        };

        // The key goes in a header rather than the query string; TryAddWithoutValidation skips
        // header format checks.
        request.Headers.TryAddWithoutValidation("x-goog-api-key", _apiKey);

        return await ProviderHttp
            .SendAsync(_httpClient, request, cancellationToken)
            .ConfigureAwait(false);
    }
}
