namespace BridaVan.Operations.Run.Engine.Analytics;

/// <summary>
/// The entitlement an event is attributed to: Hub (signed in, identified under the Hub account),
/// License (the paid publisher/enterprise product, which never identifies), or None (not
/// attributed). Mirrors the device_signed_in/device_signed_out entitlement dimension.
/// </summary>
// This attributes events in the taxonomy. The Desktop/CLI have no
// publisher-product (License) identity — they are BridaVan-account (Hub) or unidentified.
#pragma warning disable CA1027 // fixed shared wire dictionary
public enum EntitlementKind {
	/// <summary>
	/// Desktop and CLI only attribute to Hub or None; License is in the shared wire dictionary but
	/// these surfaces hold no such identity.
	/// </summary>
	Hub,
	License,
	None
}
#pragma warning restore CA1027
