using System.Collections.Generic;

namespace BridaVan.Devices.Declarations.Provisioning;

/// <summary>
/// What one device's discovery scrape turned up: the candidates it found and the
/// discoveries it was not configured to run (limited, not failed).
/// </summary>
/// <remarks>
/// Each discovery is external reality — a CLI armada doesn't link, gateway calls it
/// must not block on — and the host owns the cache: it reads every device's last
/// result, so one device's scrape never delays another's. Discoveries that listed
/// fine but found nothing appear as <i>neither</i> a candidate nor a failure; parse
/// <see cref="DiscoveryFailure.Reason"/> text to render install hints, and let the
/// shared listing vocabulary carry detail where it can.
/// </remarks>
public sealed record DiscoveryResult(IReadOnlyList<InstanceCandidate> Found, IReadOnlyList<DiscoveryFailure> Failed);
