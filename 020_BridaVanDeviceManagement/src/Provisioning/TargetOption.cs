using BridaVan.Drivers.Provisioning;

// ─────────────────────────────────────────────────────────────────────
//  Target options — one catalog entry per buildable target
//
//  A TargetOption is the unit offered in the Connect dialog: a specific platform + form factor +
//  image/device, plus the provider that is responsible for it. Keeping the provider on the option
//  is what lets the dialog show one combined list while the backend stays provider-specific.
// ─────────────────────────────────────────────────────────────────────

namespace BridaVan.DeviceManagement.Provisioning;

/// <summary>One entry in the Connect dialog's target selector.</summary>
/// <param name="Type"><see cref="TargetType.Device"/> (local) or <see cref="TargetType.Cloud"/>.</param>
/// <param name="Target">The platform / form-factor / image the user gets from this option.</param>
/// <param name="Label">Human-readable label for the dropdown.</param>
/// <param name="ProviderId">
/// Routing key into the provider registry. Distinct from <see cref="ProviderCategory"/>: the
/// category is coarse ("Local Machine"), while this identifies the actual backend (a local Android
/// emulator vs, later, a hosted BridaVan device) and therefore which credentials and reach it needs.
/// </param>
/// <param name="ProviderLabel">Human-readable backend name, shown in the connected status.</param>
/// <param name="ProviderCategory">Grouping in the selector ("Local Machine" / "Cloud" / …).</param>
public sealed record TargetOption(
    TargetType Type,
    TargetSpec Target,
    string Label,
    string ProviderId,
    string ProviderLabel,
    ProviderCategory ProviderCategory
);
