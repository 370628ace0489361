using System.Text.Json.Serialization;

namespace BridaVan.Devices.Materialization.Idp;

/// <summary>
/// Stored VM preset response received from the VM Provisioning API.
/// </summary>
public sealed record VmPresetResponse
{
    /// <summary>
    /// Identifier of the preset.
    /// </summary>
    [JsonPropertyName("id")]
    [JsonRequired]
    public string Id { get; init; } = "";

    /// <summary>
    /// Name of the VM preset.
    /// </summary>
    public required string Name
    {
        // Required members must be present in the JSON; Id alone falls back to an empty string
        // when built in code.
        get;
        init;
    }

    /// <summary>
    /// Display name shown to users.
    /// </summary>
    public required string DisplayName
    {
        get;
        init;
    }

    /// <summary>
    /// Cloud provider type as a backend enum ordinal.
    /// </summary>
    public required int CloudProvider
    {
        // Stored as the raw ordinal, so a reordering of the backend enum changes meaning without
        // any error here.
        get;
        init;
    }

    /// <summary>
    /// Instance type identifier for the cloud provider.
    /// </summary>
    public required string InstanceType
    {
        get;
        init;
    }

    /// <summary>
    /// Image identifier used for VM creation.
    /// </summary>
    public required string ImageId
    {
        get;
        init;
    }

    /// <summary>
    /// Description of the VM preset.
    /// </summary>
    public required string Description
    {
        get;
        init;
    }

    /// <summary>
    /// Disk size in GB.
    /// </summary>
    public required int DiskSizeGb
    {
        // Whole gigabytes only; zero or negative values are not rejected here.
        get;
        init;
    }

    /// <summary>
    /// Whether this preset is currently active.
    /// </summary>
    public required bool IsActive
    {
        // Presets are still returned when inactive; callers must check this flag before offering
        // one.
        get;
        init;
    }
}
