using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Setup;
using BridaVan.TestCenter.Domain;


namespace BridaVan.Projects.Devices;

/// One project's devices, and the revision the list was read at.
public sealed record ProjectDeviceList(
    IReadOnlyList<DeviceEntry> Devices,
    Revision Revision);


/// Where one device's setup stands: its status, the operations it offers, and
/// the progress of one under way.
public sealed record DeviceSetupState(
    string Id,
    string Label,
    string Purpose,
    SetupStatus Status,
    IReadOnlyList<SetupOperation> Operations,
    SetupProgress? Progress);
