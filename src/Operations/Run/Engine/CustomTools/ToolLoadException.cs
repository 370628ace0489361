namespace BridaVan.Operations.Run.Engine.CustomTools;

/// <summary>
/// Raised when a custom tool cannot be loaded; the message and any inner exception carry the cause.
/// </summary>
public sealed class ToolLoadException : Exception
{
    public ToolLoadException(string message) : base(message)
    {
    }

    public ToolLoadException(string message, Exception inner) : base(message, inner)
    {
    }
};
