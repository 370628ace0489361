using BridaVan.Messages;

namespace BridaVan.Conversations;

/// <summary>
/// Callback for handling messages in a conversation.
/// </summary>
/// <param name="message">The message to process.</param>
/// <param name="conversation">The current conversation context.</param>
/// <returns>The processed message.</returns>
public delegate ValueTask<Message> OnMessageCallback(Message message, Conversation conversation);
