using BridaVan.Messages;

namespace BridaVan.Conversations;

/// <summary>
/// Receives each message and returns the message to use, which may be a replaced one.
/// </summary>
public delegate ValueTask<Message> OnMessageCallback(Message message, Conversation conversation);
