using System;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// A selected device connected, but did not get ready to run: its execution
/// lease, its initialisation or one of its target leases failed.
/// </summary>
public sealed class DeviceNotReadyException : SurfaceBuildException
{
    /// <param name="deviceName">The device's own profile name, for the message.</param>
    /// <param name="innerException">What the connection reported.</param>
    public DeviceNotReadyException(string deviceName, Exception innerException) : base(
        $"'{deviceName}' is connected but did not get ready: {innerException.Message} " +
        "Connect it again in the Device Center, then start the run again.",
        innerException)
    {
        // The name is kept apart from the message, which also carries the inner message and the
        // remedy, so callers can read it without parsing text.
        DeviceName = deviceName;
    }

    /// <summary>Gets the device's own profile name.</summary>
    public string DeviceName { get; }
}
