namespace BridaVan.Devices.Setup.Android;

/// <summary>
/// The raw findings about Windows virtualisation, gathered on the host.
/// </summary>
/// <remarks>
/// The interpretation - is there an accelerator at all, and is it usable - lives in <see cref="EmulatorAcceleration"/> and <see cref="AccelerationVerdict"/>.
/// </remarks>
/// <param name="HypervisorPresent">A hypervisor is installed.</param>
/// <param name="VmxOrSvm">The CPU offers VT-x/AMD-V, on or off in firmware.</param>
/// <param name="MayCreatePartitions">WHP partitions can be created.</param>
/// <param name="WhpxUsable">Whether WHPX is usable; <c>null</c> where that is unknown.</param>
public sealed record WindowsVirtualizationFacts(
    bool HypervisorPresent,
    bool VmxOrSvm,
    bool MayCreatePartitions,
    bool? WhpxUsable);
