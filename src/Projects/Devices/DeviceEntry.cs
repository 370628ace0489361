namespace BridaVan.Projects.Devices;

/// <summary>One device the station holds.</summary>
/// <param name="Id">Its id in the declarations.</param>
/// <param name="Name">A display name.</param>
/// <param name="Kind"><c>phone</c>, <c>desktop</c> or <c>browser</c> — what it is of.</param>
/// <param name="Settings">Its declared settings.</param>
public sealed record DeviceEntry(
    string Id,
    string Name,
    string Kind,
    IReadOnlyList<BridaVan.Devices.Declarations.Drafts.DeviceSetting> Settings
);
