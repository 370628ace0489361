namespace BridaVan.Devices.Declarations.Provisioning;

/// <summary>A tool a provisioner or setup runs (adb, avdmanager, simctl, sdkmanager…) failed.</summary>
/// <param name="owner">The provisioner or setup that ran it.</param>
/// <param name="tool">The tool's name.</param>
/// <param name="exitCode">Its exit code, when it exited with a failure.</param>
/// <param name="message">What did not happen.</param>
/// <param name="detail">What the tool said, appended to the message.</param>
public sealed class ToolFailedException(string owner, string tool, int? exitCode, string message, string? detail = null)
    : Exception(string.IsNullOrWhiteSpace(detail) ? message : message + "\n" + detail)
{
    public string Owner { get; } = owner;
    public string Tool { get; } = tool;
    public int? ExitCode { get; } = exitCode;
    public string? Detail { get; } = detail;
}

/// <summary>A tool a provisioner or setup needs is not installed or cannot be found.</summary>
/// <param name="owner">The provisioner or setup that needs it.</param>
/// <param name="tool">What is missing ("adb", "A JDK").</param>
/// <param name="remedy">How the user gets it.</param>
public sealed class ToolMissingException(string owner, string tool, string remedy)
    : Exception($"{tool} was not found. {remedy}")
{
    public string Owner { get; } = owner;
    public string Tool { get; } = tool;
    public string Remedy { get; } = remedy;
}

/// <summary>Another operation holds what this one needs (an SDK folder, a setup).</summary>
/// <param name="setupId">The provisioner or setup that is busy.</param>
/// <param name="sdkRoot">What is held (an SDK folder, a setup).</param>
/// <param name="message">What the user is told.</param>
/// <param name="innerException">The cause, if any.</param>
public sealed class ProvisionerBusyException(string setupId, string sdkRoot, string message, Exception? innerException = null)
    : Exception(message, innerException)
{
    public string Owner { get; } = setupId;
    public string Resource { get; } = sdkRoot;
}

/// <summary>An instance was removed but something of it stayed behind on disk.</summary>
public sealed class InstanceResidueException(string provider, string handle, string path, string message, Exception? innerException = null)
    : Exception(message, innerException)
{
    public string Provider { get; } = provider;
    public string Handle { get; } = handle;

    /// <summary>The file or folder that could not be removed.</summary>
    public string Path { get; } = path;
}

/// <summary>An instance exists but cannot be used (and is reported rather than created over).</summary>
public sealed class InstanceUnusableException(string provider, string handle, string reason)
    : Exception(reason)
{
    public string Provider { get; } = provider;
    public string Handle { get; } = handle;
}
