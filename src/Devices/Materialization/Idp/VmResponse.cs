namespace BridaVan.Devices.Materialization.Idp;

/// <summary>A VM as the IDP API describes it (GET Vms/{id}).</summary>
public sealed record VmResponse
{
    public string Id { get; init; } = "";

    public string? Name { get; init; }

    /// <summary>0 creating, 1 running, 2 stopped, 3 starting, 4 stopping, 5 terminating, 6 terminated, 7 error.</summary>
    public int State { get; init; }

    public string? DnsHostname { get; init; }

    public string? IpAddress { get; init; }

    public string? SourceImage { get; init; }

    public string? MachineType { get; init; }

    public string? Zone { get; init; }

    /// <summary>When the platform terminates the VM by itself, if it is set to.</summary>
    public DateTimeOffset? ScheduledTerminationAt { get; init; }

    public string? AdminUsername { get; init; }

    public string? Password { get; init; }

    public string? ErrorMessage { get; init; }

    /// <summary>The address to dial: the DNS name, preferred over the IP address.</summary>
    public string? ReachableHost =>
        !string.IsNullOrWhiteSpace(DnsHostname) ? DnsHostname : !string.IsNullOrWhiteSpace(IpAddress) ? IpAddress : null;
}
