namespace BridaVan.Messages;

/// <summary>Providers reject text blocks without text; these are dropped before sending.</summary>
public static class EmptyTextBlocks
{
    public static IReadOnlyList<Message> Strip(IReadOnlyList<Message> messages) =>
        messages.Select(message => message.Content.Any(IsEmpty)
            ? message with { Content = [.. message.Content.Where(block => !IsEmpty(block))] }
            : message).ToList();

    private static bool IsEmpty(ContentBlock block) => block is TextBlock text && string.IsNullOrWhiteSpace(text.Text);
}
