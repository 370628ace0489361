namespace BridaVan.Messages;

/// <summary>The system prompt of a request.</summary>
public record SystemPrompt
{
    public string Prompt { get; init; } = "";

    public override string ToString() => Prompt;
}
