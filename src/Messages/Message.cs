namespace BridaVan.Messages;

/// <summary>
/// One turn of a conversation: a role and its content blocks; a model's answer also carries why
/// it stopped and what it used.
/// </summary>
public sealed record Message
{
    public required MessageRole Role { get; init; }

    public IReadOnlyList<ContentBlock> Content { get; init; } = [];

    public StopReason? StopReason { get; init; }

    public StopDetails? StopDetails { get; init; }

    public Usage? Usage { get; init; }

    public static Message User(string text) => new() { Role = MessageRole.User, Content = [new TextBlock { Text = text }] };

    public static Message User(params IReadOnlyList<ContentBlock> content) => new() { Role = MessageRole.User, Content = content };

    public static Message Assistant(string text) => new() { Role = MessageRole.Assistant, Content = [new TextBlock { Text = text }] };

    public static Message Assistant(params IReadOnlyList<ContentBlock> content) => new() { Role = MessageRole.Assistant, Content = content };
}
