using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using global::BridaVan.Messages;
using global::BridaVan.Tools;
using Polly;

namespace BridaVan.Models.OpenAI;

/// <summary>
/// A thin client for the OpenAI Chat Completions API.
/// </summary>
/// <remarks>
/// Does not support streaming and does not propagate the reasoning tokens emitted by reasoning
/// models due to data retention (reasoning content is retained only through the Responses API,
/// which is why the LLM streaming and reasoning updates are supported by <c>OpenAIResponsesClient</c>).
/// </remarks>
internal sealed class OpenAIChatClient
{
    private readonly HttpClient _httpClient;
    private readonly Uri _endpoint;
    private readonly IReadOnlyDictionary<string, string> _defaultHeaders;
    private readonly ResiliencePipeline<HttpResponseMessage> _retryPipeline;
    private readonly string _providerName;
    private readonly IVlmAuthenticationProvider? _authentication;

    /// <summary>
    /// The retry pipeline is built once here and shared by every call. When no HttpClient is
    /// passed, the shared ProviderHttp client is used, and this class never disposes either one.
    /// </summary>
    public OpenAIChatClient(
        Uri endpoint,
        IReadOnlyDictionary<string, string> defaultHeaders,
        global::BridaVan.Retry.RetryOptions retryOptions,
        string providerName,
        HttpClient? httpClient = null,
        IVlmAuthenticationProvider? authentication = null)
    {
        _endpoint = endpoint;
        _defaultHeaders = defaultHeaders;
        _retryPipeline = retryOptions.BuildHttpPipeline();
        _providerName = providerName;
        _httpClient = httpClient ?? ProviderHttp.SharedHttpClient;
        _authentication = authentication;
    }

    /// <summary>
    /// Sends one non-streaming completion. The body is built once, outside the retry pipeline, so
    /// every attempt sends the same JSON.
    /// </summary>
    public async Task<Message> CreateMessageAsync(
        string modelId,
        CreateMessageRequest request,
        CancellationToken cancellationToken = default)
    {
        var body = BuildRequestBody(modelId, request);

        using var response = await _retryPipeline.ExecuteAsync(async ct =>
            await SendAsync(body, ct).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);

        // The body is read before the status check so that a failed response can be mapped to an
        // error carrying the provider's own message.
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        // Reached when the pipeline hands back a non-success response, for example once its
        // retries run out.
        if (!response.IsSuccessStatusCode)
        {
            throw ProviderHttp.MapError(response, responseBody, _providerName);
        }

        return ParseResponse(responseBody, _providerName);
    }

    /// <summary>
    /// Lists the ids of all models exposed by an OpenAI-compatible <c>/models</c> endpoint.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListModelsAsync(Uri modelsEndpoint, CancellationToken cancellationToken = default)
    {
        // Uses the same retry and error handling as CreateMessageAsync, but sends a GET to the
        // given models endpoint instead of the chat endpoint.
        using var response = await _retryPipeline.ExecuteAsync(async ct =>
            await SendGetAsync(modelsEndpoint, ct).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);

        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            throw ProviderHttp.MapError(response, responseBody, _providerName);
        }

        return ProviderHttp.ParseModelList(responseBody, _providerName).Ids;
    }

    /// <summary>
    /// Optional fields are written only when they are set, so the provider's own defaults apply
    /// otherwise.
    /// </summary>
    internal static JsonObject BuildRequestBody(string modelId, CreateMessageRequest request)
    {
        var body = new JsonObject
        {
            ["model"] = modelId,
            ["messages"] = ToOpenAIMessages(EmptyTextBlocks.Strip(request.Messages), request.System),
            ["stream"] = false,
        };

        // Newer models (gpt-5.x, o1/o3/o4 reasoning models) reject "max_tokens" — use the
        // current "max_completion_tokens" parameter instead.
        if (request.MaxTokens is { } maxTokens)
        {
            body["max_completion_tokens"] = maxTokens;
        }

        if (request.Temperature is { } temperature)
        {
            body["temperature"] = (double)temperature;
        }

        // An empty tool list sends no "tools" key at all rather than an empty array.
        if (request.Tools is { Count: > 0 } tools)
        {
            body["tools"] = new JsonArray(tools.Select(ToOpenAITool).ToArray<JsonNode?>());
        }

        // Provider options are merged as the final step so an operator can always override
        // (or extend, e.g. with arbitrary pass-through parameters) what the adapter generated.
        foreach (var (key, value) in request.ProviderOptions ?? new Dictionary<string, JsonNode?>())
        {
            // Cloning is needed because a JsonNode can have only one parent, and attaching the
            // caller's node here would tie it to this body. A null value writes an explicit JSON
            // null; it does not remove the key.
            body[key] = value?.DeepClone();
        }

        return body;
    }

    /// <summary>
    /// The system prompt, when present, is always the first entry. Every role other than Assistant
    /// is treated as a user message, and one message can expand into several entries.
    /// </summary>
    internal static JsonArray ToOpenAIMessages(IReadOnlyList<Message> messages, SystemPrompt? system)
    {
        var result = new JsonArray();

        if (system is not null)
        {
            result.Add(new JsonObject
            {
                ["role"] = "system",
                ["content"] = system.ToString(),
            });
        }

        foreach (var message in messages)
        {
            if (message.Role == MessageRole.Assistant)
            {
                ConvertAssistantMessage(message, result);
            }
            else
            {
                ConvertUserMessage(message, result);
            }
        }

        return result;
    }

    /// <summary>
    /// Text blocks are joined with "\n" and all tool calls follow them, so the original
    /// interleaving of text and tool use is lost. Other block types are dropped.
    /// </summary>
    private static void ConvertAssistantMessage(Message message, JsonArray result)
    {
        var textParts = new List<string>();
        var toolCalls = new JsonArray();

        foreach (var block in message.Content)
        {
            switch (block)
            {
                case TextBlock text:
                    textParts.Add(text.Text);
                    break;
                case ToolUseBlock toolUse:
                    var toolCall = new JsonObject
                    {
                        ["id"] = toolUse.Id,
                        ["type"] = FunctionToolType,
                        ["function"] = new JsonObject
                        {
                            ["name"] = toolUse.Name,
                            ["arguments"] = toolUse.Input.ToJsonString(),
                        },
                    };
                    // Google Gemini requires the "extra_content" (thought signatures) to be echoed
                    // back verbatim with the originating tool call.
                    if (toolUse.ExtraContent is not null)
                    {
                        toolCall["extra_content"] = toolUse.ExtraContent.DeepClone();
                    }
                    toolCalls.Add(toolCall);
                    break;
            }
        }

        // A message with only tool calls sends "content": null.
        var assistant = new JsonObject
        {
            ["role"] = "assistant",
            ["content"] = textParts.Count > 0 ? string.Join("\n", textParts) : null,
        };

        if (toolCalls.Count > 0)
        {
            assistant["tool_calls"] = toolCalls;
        }

        result.Add(assistant);
    }

    /// <summary>
    /// Each tool result is appended as soon as it is met, while ordinary content is only collected.
    /// All "tool" entries therefore come before the user entry, whatever order the blocks had.
    /// Audio inside a tool result is dropped.
    /// </summary>
    private static void ConvertUserMessage(Message message, JsonArray result)
    {
        // Tool results must come right after the assistant message that triggered them,
        // so they are split out while other content stays intact.
        var contentParts = new JsonArray();
        var trailingParts = new JsonArray();

        foreach (var block in message.Content)
        {
            switch (block)
            {
                case ToolResultBlock toolResult:
                    var textParts = new List<string>();
                    foreach (var part in toolResult.Content)
                    {
                        switch (part)
                        {
                            case TextBlock text:
                                textParts.Add(text.Text);
                                break;
                            case ImageBlock image:
                                // Tool results are text-only in the chat API: images are attached
                                // in a follow-up user message instead.
                                trailingParts.Add(ImageToOpenAI(image));
                                break;
                            case DocumentBlock document:
                                trailingParts.Add(DocumentToOpenAI(document));
                                break;
                        }
                    }

                    // A tool result with no text parts sends an empty string as its content.
                    result.Add(new JsonObject
                    {
                        ["role"] = "tool",
                        ["tool_call_id"] = toolResult.ToolUseId,
                        ["content"] = string.Join("\n", textParts),
                    });
                    break;
                case TextBlock text:
                    contentParts.Add(new JsonObject
                    {
                        ["type"] = "text",
                        ["text"] = text.Text,
                    });
                    break;
                case ImageBlock image:
                    contentParts.Add(ImageToOpenAI(image));
                    break;
                case DocumentBlock document:
                    contentParts.Add(DocumentToOpenAI(document));
                    break;
                case AudioBlock audio:
                    contentParts.Add(AudioToOpenAI(audio));
                    break;
            }
        }

        if (contentParts.Count > 0)
        {
            result.Add(new JsonObject
            {
                ["role"] = "user",
                ["content"] = contentParts,
            });
        }

        // Images and documents taken from tool results go in a second user entry after the
        // ordinary content. The resulting order is tool entries, then user content, then this
        // trailing entry.
        if (trailingParts.Count > 0)
        {
            result.Add(new JsonObject
            {
                ["role"] = "user",
                ["content"] = trailingParts,
            });
        }
    }

    private static JsonObject ImageToOpenAI(ImageBlock block)
    {
        // A base64 JPEG becomes "data:image/jpeg;base64,<data>". Any other source type throws,
        // which aborts building the whole request.
        var url = block.Source switch
        {
            Base64ImageSource base64 => $"data:{MediaTypeString(base64.MediaType)};base64,{base64.Data}",
            UrlImageSource urlSource => urlSource.Url,
            _ => throw new NotSupportedException($"Unsupported image source {block.Source.GetType().Name}."),
        };

        return new JsonObject
        {
            ["type"] = "image_url",
            ["image_url"] = new JsonObject { ["url"] = url },
        };
    }

    /// <summary>
    /// Only base64 PDF sources are accepted. Every document is sent with the fixed file name
    /// "document.pdf".
    /// </summary>
    private static JsonObject DocumentToOpenAI(DocumentBlock block)
    {
        if (block.Source is not Base64PdfSource pdf)
        {
            throw new NotSupportedException($"Unsupported document source {block.Source.GetType().Name}.");
        }

        return new JsonObject
        {
            ["type"] = "file",
            ["file"] = new JsonObject
            {
                ["filename"] = "document.pdf",
                ["file_data"] = $"data:{pdf.MediaType};base64,{pdf.Data}",
            },
        };
    }

    private static JsonObject AudioToOpenAI(AudioBlock block)
    {
        if (block.Source is not Base64AudioSource audio)
        {
            throw new NotSupportedException($"Unsupported audio source {block.Source.GetType().Name}.");
        }

        return new JsonObject
        {
            ["type"] = "input_audio",
            ["input_audio"] = new JsonObject
            {
                ["data"] = audio.Data,
                ["format"] = AudioFormatString(audio.MediaType),
            },
        };
    }

    /// <summary>
    /// Any media type not listed falls back to "mp3".
    /// </summary>
    private static string AudioFormatString(AudioMediaType mediaType) => mediaType switch
    {
        AudioMediaType.Wav => "wav",
        AudioMediaType.Ogg => "ogg",
        AudioMediaType.Webm => "webm",
        AudioMediaType.Flac => "flac",
        AudioMediaType.M4a => "m4a",
        _ => "mp3",
    };

    /// <summary>
    /// Any media type not listed, PNG included, maps to "image/png".
    /// </summary>
    private static string MediaTypeString(ImageMediaType mediaType) => mediaType switch
    {
        ImageMediaType.Jpeg => "image/jpeg",
        ImageMediaType.Gif => "image/gif",
        ImageMediaType.Webp => "image/webp",
        _ => "image/png",
    };

    private static JsonObject ToOpenAITool(ToolDefinition tool) => new()
    {
        ["type"] = FunctionToolType,
        ["function"] = new JsonObject
        {
            ["name"] = tool.Name,
            ["description"] = tool.Description,
            ["parameters"] = tool.InputSchema.DeepClone(),
        },
    };

    /// <summary>
    /// Only the first choice is read. A body that parses to JSON null is rejected, and a choice
    /// without "message" yields no content blocks.
    /// </summary>
    internal static Message ParseResponse(string responseBody, string providerName)
    {
        var root = JsonNode.Parse(responseBody)
            ?? throw new ApiException("Empty response from the chat completions API.", provider: providerName);
        var choice = root["choices"]?[0]
            ?? throw new ApiException(
                "Chat completions response contains no choices.",
                provider: providerName,
                responseBody: responseBody);
        var message = choice["message"];

        var content = ParseContentBlocks(message);
        var usage = ParseUsage(root);

        return new Message
        {
            Role = MessageRole.Assistant,
            Content = content,
            StopReason = MapFinishReason(choice["finish_reason"]?.GetValue<string>()),
            Usage = usage,
        };
    }

    private static List<ContentBlock> ParseContentBlocks(JsonNode? message)
    {
        var blocks = new List<ContentBlock>();
        // A missing or empty "content" produces no text block. When there is a text block, it
        // always comes before the tool-use blocks.
        var text = message?[ContentProperty]?.GetValue<string>();

        if (!string.IsNullOrEmpty(text))
        {
            blocks.Add(new TextBlock { Text = text });
        }

        var toolCalls = message?["tool_calls"]?.AsArray()
            ?? new JsonArray();

        foreach (var toolCall in toolCalls)
        {
            blocks.Add(ToToolUseBlock(toolCall!));
        }

        return blocks;
    }

    private static ToolUseBlock ToToolUseBlock(JsonNode toolCall)
    {
        var function = toolCall["function"]!;
        // A tool call without "arguments" is treated as an empty object.
        var argumentsRaw = function["arguments"]?.GetValue<string>() ?? "{}";

        return new ToolUseBlock
        {
            Id = toolCall["id"]!.GetValue<string>(),
            Name = function["name"]!.GetValue<string>(),
            Input = ParseArguments(argumentsRaw),
            // Google Gemini attaches thought signatures to tool calls; they must be echoed back verbatim.
            ExtraContent = toolCall["extra_content"] is JsonObject extraContent ? (JsonObject)extraContent.DeepClone() : null,
        };
    }

    /// <summary>
    /// The literal "null" becomes an empty object. Malformed JSON keeps the raw text instead of
    /// failing the turn, e.g. "{bad" becomes {"raw_arguments":"{bad"}.
    /// </summary>
    private static JsonObject ParseArguments(string argumentsRaw)
    {
        try
        {
            // OpenAI sends arguments as a JSON string; guard against malformed payloads.
            return JsonNode.Parse(argumentsRaw)?.AsObject() ?? new JsonObject();
        }
        catch (JsonException)
        {
            return new JsonObject { ["raw_arguments"] = argumentsRaw };
        }
    }

    /// <summary>
    /// Returns null, not zero counts, when the response has no "usage".
    /// </summary>
    private static Usage? ParseUsage(JsonNode root)
    {
        var usage = root["usage"];
        if (usage is null)
        {
            return null;
        }

        // prompt_tokens includes the cached tokens, so they are subtracted to get the uncached
        // input. For example, 1200 prompt tokens with 1000 cached give InputTokens 200 and
        // CacheReadInputTokens 1000. Math.Max keeps the result at 0 if cached ever exceeds prompt.
        var promptTokens = usage["prompt_tokens"]?.GetValue<long>() ?? 0;
        var cached = usage["prompt_tokens_details"]?["cached_tokens"]?.GetValue<long>() ?? 0;

        // Chat Completions has no KV cache *write* accounting, so those map to zero.
        return new Usage(
            InputTokens: Math.Max(0, promptTokens - cached),
            OutputTokens: usage["completion_tokens"]?.GetValue<long>() ?? 0,
            CacheCreationInputTokens: 0,
            CacheReadInputTokens: cached);
    }

    /// <summary>
    /// A missing finish reason stays null. "stop" and any unrecognised value map to EndTurn.
    /// </summary>
    private static StopReason? MapFinishReason(string? finishReason) => finishReason switch
    {
        null => null,
        "length" => StopReason.MaxTokens,
        "tool_calls" => StopReason.ToolUse,
        "content_filter" => StopReason.Refusal,
        _ => StopReason.EndTurn,
    };

    /// <summary>
    /// The pipeline calls this once per attempt, so each attempt gets a fresh request and fresh
    /// authentication. An HttpRequestMessage cannot be sent twice.
    /// </summary>
    private async Task<HttpResponseMessage> SendGetAsync(Uri uri, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        await ProviderHttp.ApplyAuthenticationAsync(request, _defaultHeaders, _authentication, cancellationToken).ConfigureAwait(false);
        return await ProviderHttp.SendAsync(_httpClient, request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Follows the same per-attempt rule as SendGetAsync, and the body is serialised again on every
    /// attempt.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(JsonObject body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint)
        {
            Content = ProviderHttp.JsonContent(body.ToJsonString()),
        };
        await ProviderHttp.ApplyAuthenticationAsync(request, _defaultHeaders, _authentication, cancellationToken).ConfigureAwait(false);
        return await ProviderHttp.SendAsync(_httpClient, request, cancellationToken).ConfigureAwait(false);
    }

    private const string ContentProperty = "content";
    private const string FunctionProperty = "function";
    private const string FunctionToolType = "function";
}
