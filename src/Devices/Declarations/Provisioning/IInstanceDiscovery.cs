namespace BridaVan.Devices.Declarations.Provisioning;

using BridaVan.Devices.Declarations.Setup;

/// <summary>
/// One provider's discovery capability: find candidate live instances and build device profiles from them.
/// </summary>
public interface IInstanceDiscovery
{
    /// <summary>Stable discovery id.</summary>
    string DiscoveryId { get; }

    /// <summary>Prerequisites for this discovery.</summary>
    IReadOnlyList<ISetup> Needs { get; }

    /// <summary>Candidate live instances.</summary>
    Task<IReadOnlyList<InstanceCandidate>> DiscoverInstanceCandidatesAsync(CancellationToken cancellationToken = default);

    /// <summary>Builds the device profile for <paramref name="candidate"/> under <paramref name="profileId"/>.</summary>
    Task<DeviceProfile> BuildDeviceProfileAsync(InstanceCandidate candidate, string profileId, CancellationToken cancellationToken = default);
}
