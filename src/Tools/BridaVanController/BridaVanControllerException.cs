namespace BridaVan.Tools.BridaVanController;

/// <summary>
/// Base type for controller failures, so callers can catch all of them through one type.
/// </summary>
public class BridaVanControllerException : AgentOSException
{
    public BridaVanControllerException(string message) : base(message)
    {
    }

    public BridaVanControllerException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

/// <summary>
/// An Agent OS controller action hit its wall-clock timeout on the target computer.
/// </summary>
public sealed class BridaVanControllerOperationTimeoutException : BridaVanControllerException
{
    public BridaVanControllerOperationTimeoutException(
        string message = "Controller action did not finish within the expected time window.",
        double? timeoutSeconds = null) : base(message)
    {
        // Null when the timeout length is not known.
        TimeoutSeconds = timeoutSeconds;
    }

    public double? TimeoutSeconds { get; }
}

/// <summary>
/// The target computer rejected a command as invalid.
/// </summary>
public sealed class BridaVanControllerInvalidCommandException : BridaVanControllerException
{
    public BridaVanControllerInvalidCommandException(string? details = null)
        : base(BuildMessage(details))
    {
        // An empty string is stored as null, so callers only need to test for null.
        Details = string.IsNullOrEmpty(details) ? null : details;
    }

    public string? Details { get; }

    private static string BuildMessage(string? details)
    {
        const string hint =
            "AgentOS: command validation failed on the target computer. " +
            "This is typically caused by a malformed command or a version mismatch; " +
            "updating the BridaVan controller to the latest version may resolve it.";

        // When present, the details follow the hint on a new line.
        return string.IsNullOrEmpty(details)
            ? hint
            : $"{hint}\nController details: {details}";
    }
}
