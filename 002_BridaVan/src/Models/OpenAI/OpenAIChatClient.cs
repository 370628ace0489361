using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using BridaVan.Messages;
using BridaVan.Retry;
using BridaVan.Tools;
using Polly;

namespace BridaVan.Models.OpenAI;

/// <summary>
/// Minimal client for the cloud chat-completions API (messages in, one assistant message
/// out). Requests and responses speak the Anthropic message model.
/// </summary>
internal sealed class OpenAIChatClient
{
    private readonly HttpClient _httpClient;
    private readonly Uri _endpoint;
    private readonly IReadOnlyDictionary<string, string> _defaultHeaders;
    private readonly ResiliencePipeline<HttpResponseMessage> _retryPipeline;
    private readonly string _providerName;
    private readonly IVlmAuthenticationProvider? _authentication;

    public OpenAIChatClient(
        Uri endpoint,
        IReadOnlyDictionary<string, string> defaultHeaders,
        RetryOptions retryOptions,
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

    public async Task<Message> CreateMessageAsync(
        string modelId,
        CreateMessageRequest request,
        CancellationToken cancellationToken = default)
    {
        // The body is built once, outside the retry, so every attempt sends the same JSON.
        // SendAsync still builds a new HttpRequestMessage per attempt, because HttpClient refuses
        // to send the same request message twice.
        var body = BuildRequestBody(modelId, request);

        var response = await _retryPipeline
            .ExecuteAsync(
                async ct => await SendAsync(body, ct).ConfigureAwait(false),
                cancellationToken)
            .ConfigureAwait(false);

        using (response)
        {
            // The body is read before the status check so that MapError can include the server's
            // error text.
            var responseBody = await response.Content
                .ReadAsStringAsync(cancellationToken)
                .ConfigureAwait(false);

            // Only the response the pipeline finally returns reaches this point. A non-success
            // status here becomes a provider exception and is not parsed.
            if (!response.IsSuccessStatusCode)
            {
                throw ProviderHttp.MapError(response, responseBody, _providerName);
            }

            return ParseResponse(responseBody, _providerName);
        }
    }

    /// <summary>Lists the ids of the models the endpoint offers (GET on the models list endpoint).</summary>
    public async Task<IReadOnlyList<string>> ListModelsAsync(
        Uri modelsEndpoint,
        CancellationToken cancellationToken = default)
    {
        var response = await _retryPipeline
            .ExecuteAsync(
                async ct => await SendGetAsync(modelsEndpoint, ct).ConfigureAwait(false),
                cancellationToken)
            .ConfigureAwait(false);

        using (response)
        {
            var responseBody = await response.Content
                .ReadAsStringAsync(cancellationToken)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                throw ProviderHttp.MapError(response, responseBody, _providerName);
            }

            return ProviderHttp.ParseModelList(responseBody, _providerName).Ids;
        }
    }

    /// <summary>Serializes a request as an OpenAI chat-completions body.</summary>
    internal static JsonObject BuildRequestBody(string modelId, CreateMessageRequest request)
    {
        // Only a single complete JSON reply can be parsed, so streaming is always switched off.
        var body = new JsonObject
        {
            ["model"] = modelId,
            ["messages"] = ToOpenAIMessages(
                EmptyTextBlocks.Strip(request.Messages),
                request.System),
            ["stream"] = false,
        };

        if (request.MaxTokens is { } maxTokens)
        {
            body["max_completion_tokens"] = maxTokens;
        }

        if (request.Temperature is { } temperature)
        {
            body["temperature"] = (double)temperature;
        }

        // An empty tool list leaves the key out entirely rather than sending an empty array.
        if (request.Tools is { Count: > 0 } tools)
        {
            body["tools"] = new JsonArray(tools.Select(ToOpenAITool).ToArray());
        }

        // Provider-specific options go in verbatim, overriding anything defined above.
        foreach (var (key, value) in request.ProviderOptions ?? new Dictionary<string, JsonNode?>())
        {
            // A JsonNode can belong to only one parent, so the caller's node is cloned. A null
            // value writes JSON null under the key rather than removing it.
            body[key] = value?.DeepClone();
        }

        return body;
    }

    /// <summary>
    /// Converts messages to the OpenAI chat format. Assistant tool-use become
    /// <c>tool_calls</c> on the assistant message; tool results become <c>role:"tool"</c>
    /// messages. Images and documents ride on <c>image_url</c> / <c>file</c> parts in the
    /// user message; images inside a tool result travel on a follow-up user message, as
    /// the OpenAI format requires.
    /// </summary>
    internal static JsonArray ToOpenAIMessages(
        IReadOnlyList<Message> messages,
        SystemPrompt? system)
    {
        var result = new JsonArray();

        // When present, the system prompt is always the first message.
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
            // Every role other than Assistant is converted as a user message.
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

    private static void ConvertAssistantMessage(Message message, JsonArray result)
    {
        // Text blocks are joined with "\n". A message carrying only tool calls gets null content.
        var text = new List<string>();
        var toolCalls = new JsonArray();
        foreach (var block in message.Content)
        {
            switch (block)
            {
                case TextBlock t:
                    text.Add(t.Text);
                    break;
                case ToolUseBlock tool:
                    var call = new JsonObject
                    {
                        ["id"] = tool.Id,
                        ["type"] = "function",
                        ["function"] = new JsonObject
                        {
                            ["name"] = tool.Name,
                            ["arguments"] = tool.Input.ToJsonString(),
                        },
                    };
                    // This echoes back the extra_content that ParseResponse captured from the
                    // reply.
                    if (tool.ExtraContent is { } extraContent)
                    {
                        call["extra_content"] = extraContent.DeepClone();
                    }

                    toolCalls.Add(call);
                    break;
            }
        }

        var assistant = new JsonObject
        {
            ["role"] = "assistant",
            ["content"] = text.Count > 0 ? string.Join("\n", text) : null,
        };
        if (toolCalls.Count > 0)
        {
            assistant["tool_calls"] = toolCalls;
        }

        result.Add(assistant);
    }

    private static void ConvertUserMessage(Message message, JsonArray result)
    {
        // Tool messages are appended while the blocks are walked, so they come before this
        // message's user parts and keep their order. This places them directly after the assistant
        // message whose tool_calls they answer.
        var userParts = new JsonArray();
        var toolResultParts = new JsonArray();
        foreach (var block in message.Content)
        {
            switch (block)
            {
                case ToolResultBlock tool:
                    // A tool message carries plain text only. Images and documents are moved to a
                    // later user message, and other kinds of block are skipped.
                    var toolText = new List<string>();
                    foreach (var content in tool.Content)
                    {
                        switch (content)
                        {
                            case TextBlock t:
                                toolText.Add(t.Text);
                                break;
                            case ImageBlock image:
                                toolResultParts.Add(ImageToOpenAI(image));
                                break;
                            case DocumentBlock document:
                                toolResultParts.Add(DocumentToOpenAI(document));
                                break;
                        }
                    }

                    // A tool result with no text still produces a tool message, with an empty
                    // string as content.
                    result.Add(new JsonObject
                    {
                        ["role"] = "tool",
                        ["tool_call_id"] = tool.ToolUseId,
                        ["content"] = string.Join("\n", toolText),
                    });
                    break;
                case TextBlock t:
                    userParts.Add(new JsonObject
                    {
                        ["type"] = "text",
                        ["text"] = t.Text,
                    });
                    break;
                case ImageBlock image:
                    userParts.Add(ImageToOpenAI(image));
                    break;
                case DocumentBlock document:
                    userParts.Add(DocumentToOpenAI(document));
                    break;
                case AudioBlock audio:
                    userParts.Add(AudioToOpenAI(audio));
                    break;
            }
        }

        // A message made only of tool results produces no user message of its own.
        if (userParts.Count > 0)
        {
            result.Add(new JsonObject
            {
                ["role"] = "user",
                ["content"] = userParts,
            });
        }

        // This goes after the tool messages, so the images stay after the calls they belong to.
        if (toolResultParts.Count > 0)
        {
            result.Add(new JsonObject
            {
                ["role"] = "user",
                ["content"] = toolResultParts,
            });
        }
    }

    private static JsonObject ImageToOpenAI(ImageBlock block)
    {
        // A base64 JPEG becomes "data:image/jpeg;base64,<data>". Any other source type throws.
        var url = block.Source switch
        {
            Base64ImageSource base64 => $"data:{MediaTypeString(base64.MediaType)};base64,{base64.Data}",
            UrlImageSource source => source.Url,
            _ => throw new NotSupportedException(
                $"Unsupported image source {block.Source!.GetType().Name}."),
        };
        return new JsonObject
        {
            ["type"] = "image_url",
            ["image_url"] = new JsonObject { ["url"] = url },
        };
    }

    /// <summary>
    /// Only base64 PDF sources are accepted. The filename is always "document.pdf".
    /// </summary>
    private static JsonObject DocumentToOpenAI(DocumentBlock block) =>
        block.Source is Base64PdfSource base64
            ? new JsonObject
            {
                ["type"] = "file",
                ["file"] = new JsonObject
                {
                    ["filename"] = "document.pdf",
                    ["file_data"] = $"data:{base64.MediaType};base64,{base64.Data}",
                },
            }
            : throw new NotSupportedException(
                $"Unsupported document source {block.Source.GetType().Name}.");

    private static JsonObject AudioToOpenAI(AudioBlock block) =>
        block.Source is Base64AudioSource base64
            ? new JsonObject
            {
                ["type"] = "input_audio",
                ["input_audio"] = new JsonObject
                {
                    ["data"] = base64.Data,
                    ["format"] = AudioFormatString(base64.MediaType),
                },
            }
            : throw new NotSupportedException(
                $"Unsupported audio source {block.Source!.GetType().Name}.");

    /// <summary>
    /// Media types not listed here fall back to "mp3".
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
    /// Media types not listed here fall back to "image/png".
    /// </summary>
    private static string MediaTypeString(ImageMediaType mediaType) => mediaType switch
    {
        ImageMediaType.Jpeg => "image/jpeg",
        ImageMediaType.Gif => "image/gif",
        ImageMediaType.Webp => "image/webp",
        _ => "image/png",
    };

    /// <summary>
    /// The schema is cloned because a JsonNode cannot have two parents.
    /// </summary>
    private static JsonObject ToOpenAITool(ToolDefinition tool) => new()
    {
        ["type"] = "function",
        ["function"] = new JsonObject
        {
            ["name"] = tool.Name,
            ["description"] = tool.Description,
            ["parameters"] = tool.InputSchema.DeepClone(),
        },
    };

    /// <summary>
    /// Parses an OpenAI chat-completions response into the Anthropic message model:
    /// tool calls become <see cref="ToolUseBlock"/>s; usage counts cached input tokens
    /// separately, matching Anthropic semantics.
    /// </summary>
    internal static Message ParseResponse(string responseBody, string providerName)
    {
        // Parse throws on malformed JSON and returns null for a literal "null" body.
        var document = JsonNode.Parse(responseBody)
            ?? throw new ApiException(
                "Empty response from the chat completions API.",
                null,
                providerName);
        // Only the first choice is read. Any other choices are ignored.
        var choice = document["choices"]?[0]
            ?? throw new ApiException(
                "Chat completions response contains no choices.",
                null,
                providerName,
                responseBody);
        var choiceMessage = choice["message"];

        var content = new List<ContentBlock>();
        // Missing, null or empty text adds no TextBlock.
        var text = choiceMessage?["content"]?.GetValue<string>();
        if (!string.IsNullOrEmpty(text))
        {
            content.Add(new TextBlock { Text = text });
        }

        foreach (var call in choiceMessage?["tool_calls"]?.AsArray() ?? [])
        {
            var function = call!["function"]!;
            // Missing arguments are treated as "{}". A literal "null" parses to an empty object.
            var arguments = function["arguments"]?.GetValue<string>() ?? "{}";
            JsonObject input;
            try
            {
                input = JsonNode.Parse(arguments)?.AsObject() ?? [];
            }
            catch (System.Text.Json.JsonException)
            {
                // Keep the raw text so the model sees what it produced on the next round.
                input = new JsonObject { ["raw_arguments"] = arguments };
            }

            content.Add(new ToolUseBlock
            {
                Id = call["id"]!.GetValue<string>(),
                Name = function["name"]!.GetValue<string>(),
                Input = input,
                // Round-tripped verbatim for providers that require it.
                ExtraContent = call["extra_content"] as JsonObject is { } extraContent
                    ? (JsonObject)extraContent.DeepClone()
                    : null,
            });
        }

        Usage? usage = null;
        if (document["usage"] is { } usageNode)
        {
            // Cached tokens are taken out of the input count, so 1200 prompt tokens with 1000
            // cached give 200 input and 1000 cached. Max keeps input at zero if cached exceeds
            // prompt. The third count is always 0.
            var promptTokens = usageNode["prompt_tokens"]?.GetValue<long>() ?? 0;
            var cachedTokens = usageNode["prompt_tokens_details"]?["cached_tokens"]?.GetValue<long>() ?? 0;
            usage = new Usage(
                Math.Max(0, promptTokens - cachedTokens),
                usageNode["completion_tokens"]?.GetValue<long>() ?? 0,
                0L,
                cachedTokens);
        }

        return new Message
        {
            Role = MessageRole.Assistant,
            Content = content,
            StopReason = MapFinishReason(choice["finish_reason"]?.GetValue<string>()),
            Usage = usage,
        };
    }

    /// <summary>
    /// A null reason stays null. Any unlisted value, including "stop", maps to EndTurn.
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
    /// Authentication is applied on every attempt, so a provider can refresh credentials between
    /// retries.
    /// </summary>
    private async Task<HttpResponseMessage> SendGetAsync(Uri uri, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        await ProviderHttp.ApplyAuthenticationAsync(
            request, _defaultHeaders, _authentication, cancellationToken).ConfigureAwait(false);
        return await ProviderHttp.SendAsync(_httpClient, request, cancellationToken).ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> SendAsync(JsonObject body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint)
        {
            Content = ProviderHttp.JsonContent(body.ToJsonString()),
        };
        await ProviderHttp.ApplyAuthenticationAsync(
            request, _defaultHeaders, _authentication, cancellationToken).ConfigureAwait(false);
        return await ProviderHttp.SendAsync(_httpClient, request, cancellationToken).ConfigureAwait(false);
    }
}
