using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using BridaVan.Messages;
using Microsoft.Extensions.Logging;

namespace BridaVan;

/// <summary>
/// Holds named secrets and substitutes them in and out of text as it passes through the agent.
/// 
/// Secrets are referenced by name via <c>&lt;|secret|&gt;name&lt;|secret|&gt;</c> placeholders. The model is
/// shown only the placeholder, never the value: placeholders are replaced with real values at tool
/// execution, before text enters model context, conversation storage, tracing, or log output. Tool
/// outputs are scanned on the way back in, so any literal secret value that still reaches the
/// conversation (or the final result) is reverted to its placeholder.
/// </summary>
public sealed partial class SecretVault
{
    /// <summary>Values shorter than this are never redacted from tool outputs, to avoid mangling common words.</summary>
    private const int MinRedactionLength = 4;

    private readonly ILogger? _logger;

    // Name → secret, in a stable order for diagnostics and the system-prompt section.
    private readonly OrderedDictionary<string, Secret> _secrets = new();

    public SecretVault(IEnumerable<Secret>? secrets = null, ILogger? logger = null)
    {
        _logger = logger;
        foreach (var secret in secrets ?? [])
        {
            // Assigning by key means a later secret with the same name replaces the earlier value
            // but keeps the earlier one's position in the order.
            _secrets[secret.Name] = secret;
        }
    }

    public bool IsEmpty => _secrets.Count == 0;

    /// <summary>
    /// This returns a snapshot, so later changes to the vault don't show through it.
    /// </summary>
    public IReadOnlyList<string> Names => [.. _secrets.Keys];
    public IReadOnlyList<Secret> Secrets => [.. _secrets.Values];

    /// <summary>Returns a vault containing this vault's secrets followed by <paramref name="other"/>'s (other wins on name conflicts).</summary>
    public SecretVault Merge(SecretVault other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // This vault's logger is preferred; other's is used only when this one has none. Because
        // of the keyed assignment in the constructor, other's secret wins a name clash but sits
        // where this vault's secret was.
        return new SecretVault([.._secrets.Values, ..other._secrets.Values], _logger ?? other._logger);
    }

    /// <summary>Substitutes <c>&lt;|secret|&gt;name&lt;|secret|&gt;</c> placeholders with real values. Unknown names are left untouched.</summary>
    public string Substitute(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return _secrets.Count == 0 ? text : SubstituteString(text);
    }

    /// <summary>Substitutes placeholders in string values inside a JSON node, returning a new node.</summary>
    public JsonNode? Substitute(JsonNode? node)
    {
        return _secrets.Count == 0 ? node : TransformNode(node, SubstituteString);
    }

    /// <summary>Substitutes placeholders in string values inside a JSON object, returning a new object.</summary>
    public JsonObject Substitute(JsonObject input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // An empty vault returns the same instance, not a copy.
        return _secrets.Count == 0
            ? input
            : (JsonObject)TransformNode(input, SubstituteString)!;
    }

    /// <summary>Replaces literal secret values inside <paramref name="text"/> with their placeholders.</summary>
    public string Redact(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return _secrets.Count == 0 ? text : RedactString(text);
    }

    /// <summary>Redacts string values inside a JSON node, returning a new node.</summary>
    public JsonNode? Redact(JsonNode? node)
    {
        return _secrets.Count == 0 ? node : TransformNode(node, RedactString);
    }

    /// <summary>Returns a copy of the message with any literal secret values in its content redacted.</summary>
    public BridaVan.Messages.Message RedactMessage(BridaVan.Messages.Message message)
    {
        ArgumentNullException.ThrowIfNull(message);
        return _secrets.Count == 0
            ? message
            : message with { Content = RedactContent(message.Content) };
    }

    /// <summary>Redacts literal secret values in content blocks (and nested tool-result content / tool-use input).</summary>
    public IReadOnlyList<ContentBlock> RedactContent(IReadOnlyList<ContentBlock> content)
    {
        ArgumentNullException.ThrowIfNull(content);
        return _secrets.Count == 0
            ? content
            : [.. content.Select(RedactBlock)];
    }

    /// <summary>
    /// Renders the system-prompt section telling the model which placeholders are available, or
    /// an empty string when there are no secrets.
    /// </summary>
    public string SystemPromptSection()
    {
        if (_secrets.Count == 0)
        {
            return "";
        }

        var lines = string.Join(
            "\n",
            _secrets.Values.Select(secret =>
                $"- {secret.Placeholder}" + (secret.Description.Length > 0 ? $" — {secret.Description}" : "")));
        // First() cannot throw here because the empty case returned above.
        var examplePlaceholder = _secrets.Values.First().Placeholder;

        return $"""
               <AVAILABLE_SECRETS>
               The following secret placeholders are available. When you need to enter a sensitive value (e.g. a password), use the EXACT placeholder string shown below as the value (for example, as the text to type). The real value is substituted securely at execution time and is hidden from you. NEVER guess, invent, or ask for the actual value, and never write it out.

               {lines}

               Example — to enter the first secret with a typing tool, pass the text exactly as: {examplePlaceholder}
               </AVAILABLE_SECRETS>
               """;
    }

    /// <summary>
    /// The lazy match stops at the first closing marker, and '.' does not match a newline, so a
    /// placeholder must sit on one line.
    /// </summary>
    [GeneratedRegex(@"<\|secret\|>(.+?)<\|secret\|>")]
    private static partial Regex PlaceholderRegex();

    /// <summary>Applies a leaf transform to every string value in a JSON tree, preserving structure.</summary>
    private static JsonNode? TransformNode(JsonNode? node, Func<string, string> transform)
    {
        // Every branch returns a fresh node: objects and arrays are rebuilt, and non-string leaves
        // are deep-cloned. The result therefore has no parent and can be attached to another tree.
        return node switch
        {
            JsonObject obj => new JsonObject(
                obj.Select(property => KeyValuePair.Create(property.Key, TransformNode(property.Value, transform)))),
            JsonArray arr => new JsonArray([.. arr.Select(item => TransformNode(item, transform))]),
            JsonValue value when value.TryGetValue<string>(out var str) =>
                JsonValue.Create(transform(str)),
            null => null,
            _ => node.DeepClone()
        };
    }

    private string SubstituteString(string text)
    {
        return PlaceholderRegex().Replace(
            text,
            match =>
            {
                // Whitespace around the name is ignored, so "<|secret|> pw <|secret|>" resolves
                // the secret named "pw".
                var name = match.Groups[1].Value.Trim();
                if (_secrets.TryGetValue(name, out var secret))
                {
                    return secret.GetSecretValue();
                }

                _logger?.LogDebug("Unknown secret placeholder '{Name}' left unresolved", name);
                // Unknown names are returned verbatim, so the placeholder text survives for later
                // inspection.
                return match.Value;
            });
    }

    private string RedactString(string text)
    {
        var redacted = text;
        // Values are replaced in insertion order, so when one secret's value contains another's,
        // the outcome depends on which comes first.
        foreach (var secret in _secrets.Values)
        {
            var value = secret.GetSecretValue();
            // This skips empty values, which string.Replace rejects, and short ones, e.g. "abc".
            // The Contains check keeps the warning from being logged when nothing was replaced.
            if (value.Length < MinRedactionLength || !redacted.Contains(value, StringComparison.Ordinal))
            {
                continue;
            }

            redacted = redacted.Replace(value, secret.Placeholder, StringComparison.Ordinal);
            _logger?.LogWarning(
                "Redacted secret '{Name}' from content before it left the trusted boundary. "
                + "Reference secrets via their placeholder '{Placeholder}' instead of embedding the value in goals or tool outputs.",
                secret.Name,
                secret.Placeholder);
        }

        return redacted;
    }

    private ContentBlock RedactBlock(ContentBlock block)
    {
        return block switch
        {
            TextBlock text => text with { Text = RedactString(text.Text) },
            ToolResultBlock toolResult => toolResult with { Content = RedactContent(toolResult.Content) },
            ToolUseBlock toolUse => toolUse with
            {
                Input = (JsonObject)TransformNode(toolUse.Input, RedactString)!
            },
            _ => block
        };
    }
}
