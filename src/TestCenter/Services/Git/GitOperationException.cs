namespace BridaVan.TestCenter.Services.Git;

/// <summary>A git operation that failed, with a message meant for the user.</summary>
public sealed class GitOperationException : Exception
{
    /// <summary>
    /// The message goes to the user as is, so it should read as advice.
    /// </summary>
    public GitOperationException(string message) : base(message)
    {
    }

    public GitOperationException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
