namespace BridaVan;

/// <summary>Base for failures of the agent action/platform layer.</summary>
public class AgentOsException : BridaVanException
{
    /// <summary>Initializes a new instance of the <see cref="AgentOsException"/> class.</summary>
    public AgentOsException(string message) : base(message)
    {
    }

    /// <summary>Initializes a new instance of the <see cref="AgentOsException"/> class.</summary>
    public AgentOsException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

/// <summary>
/// The bundled BridaVan controller host binary could not be found. This is an installation fault (incomplete
/// package), independent of any network connectivity.
/// </summary>
public sealed class ControllerNotFoundException : AgentOsException
{
    /// <summary>Initializes a new instance of the <see cref="ControllerNotFoundException"/> class.</summary>
    public ControllerNotFoundException(string message) : base(message)
    {
    }
}

/// <summary>
/// The bundled BridaVan controller host binary exists but could not be installed (unzip, per-user extraction or
/// permissions failed). Network-independent — never a reachability problem.
/// </summary>
public sealed class ControllerInstallException : AgentOsException
{
    /// <summary>Initializes a new instance of the <see cref="ControllerInstallException"/> class.</summary>
    public ControllerInstallException(string message) : base(message)
    {
    }

    /// <summary>Initializes a new instance of the <see cref="ControllerInstallException"/> class.</summary>
    public ControllerInstallException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
