namespace BridaVan;

/// <summary>Root of all BridaVan SDK-specific exceptions.</summary>
public class BridaVanException : Exception
{
    /// <summary>Initializes a new instance of the <see cref="BridaVanException"/> class.</summary>
    public BridaVanException(string message) : base(message)
    {
    }

    /// <summary>Initializes a new instance of the <see cref="BridaVanException"/> class.</summary>
    public BridaVanException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

/// <summary>A consumer-supplied SDK input (URL, connector, app name, …) is invalid.</summary>
public sealed class ConfigurationException : BridaVanException
{
    /// <summary>Initializes a new instance of the <see cref="ConfigurationException"/> class.</summary>
    public ConfigurationException(string message) : base(message)
    {
    }
}

/// <summary>Errors raised while executing an automation goal (<see cref="ComputerAgent"/> types).</summary>
public class AutomationException : BridaVanException
{
    /// <summary>Initializes a new instance of the <see cref="AutomationException"/> class.</summary>
    public AutomationException(string message) : base(message)
    {
    }

    /// <summary>Initializes a new instance of the <see cref="AutomationException"/> class.</summary>
    public AutomationException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

/// <summary>The model stopped because it reached its maximum output token budget.</summary>
public sealed class MaxTokensExceededException : AutomationException
{
    /// <summary>
    /// The limit is embedded in the message and kept as a property so handlers need not parse the
    /// text.
    /// </summary>
    public MaxTokensExceededException(int maxTokens)
        : base($"Model response exceeded the maximum of {maxTokens} tokens.")
    {
        MaxTokens = maxTokens;
    }

    /// <summary>Configured maximum number of output tokens.</summary>
    public int MaxTokens { get; }
}

/// <summary>The model refused to follow the request.</summary>
public sealed class ModelRefusalException : AutomationException
{
    /// <summary>
    /// Takes no arguments; the message is fixed so every refusal reads the same.
    /// </summary>
    public ModelRefusalException()
        : base("The model refused to continue with the goal.")
    {
    }
}

/// <summary>The agent called an explicit failure tool to stop the automation.</summary>
public sealed class AgentReportedFailureException : AutomationException
{
    /// <summary>
    /// The message is the text the agent supplied when calling the failure tool.
    /// </summary>
    public AgentReportedFailureException(string message)
        : base(message)
    {
    }
}
