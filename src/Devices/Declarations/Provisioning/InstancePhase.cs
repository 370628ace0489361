namespace BridaVan.Devices.Declarations.Provisioning;

/// <summary>
/// One step of an <see cref="InstanceOperation"/>: its id (unique within the operation), what the
/// UI shows while it runs, how long it may take unless the spec says otherwise, and what to tell
/// the user when it times out.
/// </summary>
public sealed record InstancePhase(string Id, string Label, TimeSpan DefaultTimeout, string? Hint = null);
