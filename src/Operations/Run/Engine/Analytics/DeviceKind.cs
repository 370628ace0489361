namespace BridaVan.Operations.Run.Engine.Analytics;

/// <summary>
/// Kind of device being tested. An enum rather than a string: there are only a few
/// device types in the product, which matches the narrow invariant of an enum.
/// </summary>
// The testing surface kind, carried on run started/completed. This is
// a wire enum — adding a kind needs a schema change.
#pragma warning disable CA1027 // fixed shared wire dictionary
public enum DeviceKind {
	/// <summary>
	/// Wire enum carried on run started and completed; adding a kind needs a schema change, and
	/// Other catches the rest.
	/// </summary>
	ThisComputer,
	RemoteComputer,
	RemoteVm,
	WebBrowser,
	AndroidDevice,
	AndroidEmulator,
	IosSimulator,
	Companion,
	Environment,
	Other
}
#pragma warning restore CA1027
