using System;

namespace BridaVan;

/// <summary>Thrown by the BridaVan SDK when an AgentOS is not in the expected state.</summary>
public class AgentOSException : SurfaceException
{
    /// <summary>Creates an <see cref="AgentOSException"/>.</summary>
    public AgentOSException(string message)
        : base(message)
    {
    }

    /// <summary>Creates an <see cref="AgentOSException"/> with an inner exception.</summary>
    public AgentOSException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>Thrown when the Android controller APK cannot be located or downloaded.</summary>
public sealed class ControllerNotFoundException(string message) : AgentOSException(message);

/// <summary>Thrown when the Android controller APK cannot be installed.</summary>
public sealed class ControllerInstallException : AgentOSException
{
    /// <summary>Creates a <see cref="ControllerInstallException"/>.</summary>
    public ControllerInstallException(string message)
        : base(message)
    {
    }

    /// <summary>Creates a <see cref="ControllerInstallException"/> with an inner exception.</summary>
    public ControllerInstallException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
