using System.Text.Json.Serialization;

namespace BridaVan.Devices.Materialization.Idp;

/// <summary>
/// Image information from the VM Provisioning API.
/// </summary>
public sealed record VmImageInfo
{
    /// <summary>
    /// Image name/identifier.
    /// </summary>
    public required string Name
    {
        // No JsonPropertyName here, so the serializer's naming policy decides which JSON key binds
        // to Name.
        get;
        init;
    }

    /// <summary>
    /// Baked image family, when the image is published as a family.
    /// </summary>
    [JsonPropertyName("family")]
    public string? Family
    {
        // Optional, so a response that omits family deserializes and leaves it null.
        get;
        init;
    }

    /// <summary>
    /// Cloud project that owns the image.
    /// </summary>
    [JsonPropertyName("project")]
    public required string Project
    {
        get;
        init;
    }

    /// <summary>
    /// Human-readable description of the image.
    /// </summary>
    [JsonPropertyName("description")]
    public required string Description
    {
        get;
        init;
    }

    /// <summary>
    /// Self-link for the image resource.
    /// </summary>
    [JsonPropertyName("selfLink")]
    public required string SelfLink
    {
        // Kept as an opaque string; nothing here parses or rebuilds the link.
        get;
        init;
    }

    /// <summary>
    /// CPU architecture of the image.
    /// </summary>
    [JsonPropertyName("architecture")]
    public required string Architecture
    {
        get;
        init;
    }
}
