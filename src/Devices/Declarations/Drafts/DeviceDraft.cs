namespace BridaVan.Devices.Declarations.Drafts;

/// <summary>
/// A loose, field-by-field draft for one agent OS instance. All fields nullable; nothing is validated.
/// </summary>
/// <param name="Kind">What kind of device this agent OS controls.</param>
public sealed record DeviceDraft(DeviceDraftKind Kind)
{
    /// <summary>
    /// Every field may be null, so readers must treat a missing value as "not set" rather than as
    /// empty or zero.
    /// </summary>
    public string? Id { get; init; }

    /// <summary>The user-chosen name; empty until the user names it.</summary>
    public string? Name { get; init; }
    public string? Description { get; init; }
    public string? DevicePrompt { get; init; }
    public string? Browser { get; init; }
    public string? StartUrl { get; init; }
    public bool? Headless { get; init; }
    public string? SystemImage { get; init; }
    public string? DeviceDefinition { get; init; }
    public string? Runtime { get; init; }
    public string? DeviceType { get; init; }
    public string? Serial { get; init; }
    public string? Host { get; init; }
    public int? Port { get; init; }
    /// <summary>
    /// Members and Settings stay null when absent; an empty collection is a distinct, explicit
    /// value.
    /// </summary>
    public IReadOnlyList<string>? Members { get; init; }
    public IReadOnlyDictionary<string, string>? Settings { get; init; }
}
