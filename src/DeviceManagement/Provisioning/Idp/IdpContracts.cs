// Local DTOs mirroring the BridaVan-IDP API (BridaVan.IDP.Core / BridaVan.IDP.Controller). Property names
// are the API's own — serialize with camelCase to match the wire format.

namespace BridaVan.DeviceManagement.Provisioning.Idp;

/// <summary>POST /Vms body — the preset-based overload (the slim, non-admin path).</summary>
public sealed record CreateVmRequest
{
    /// <summary>0 = GCP, 1 = OCI.</summary>
    public int CloudProvider { get; init; }
    public string? MachineType { get; init; }
    public string? SourceImage { get; init; }
    public int? DiskSizeGb { get; init; }
    public int? TerminationMinutes { get; init; }
    /// <summary>Server preset id (e.g. <c>gcp_android_n2d_8</c>) resolved from the user's cost tier.</summary>
    public string? PresetId { get; init; }
    public string? PresetName { get; init; }
}

/// <summary>202 Accepted body for the mutating endpoints — used to poll status.</summary>
public sealed record JobCreatedResponse
{
    /// <summary>
    /// Defaults to empty so a body without jobId still deserializes; ReadJobIdAsync rejects the
    /// empty value.
    /// </summary>
    public string JobId { get; init; } = "";
    public string? Message { get; init; }
}
