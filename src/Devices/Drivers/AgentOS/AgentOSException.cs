namespace BridaVan.Devices.Drivers.AgentOS;

/// <summary>
/// Raised for failures on the AgentOS side; the optional inner exception keeps the underlying
/// cause.
/// </summary>
public class AgentOSException : Exception
{
    public AgentOSException(string message, Exception innerException = null)
        : base(message, innerException)
    {
    }
}
