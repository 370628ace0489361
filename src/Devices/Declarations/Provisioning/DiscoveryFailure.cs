namespace BridaVan.Devices.Declarations.Provisioning;

/// <summary>
/// A discovery that could not produce a result, and the actionable reason — a tool that
/// is missing, a gateway that refused. Parse <see cref="Reason"/> text to render install
/// hints; detail beyond it belongs on the shared listing vocabulary, not here.
/// </summary>
public sealed record DiscoveryFailure(string DiscoveryId, string Reason);
