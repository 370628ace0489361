using BridaVan.Drivers.Provisioning;

// ─────────────────────────────────────────────────────────────────────
//  Provider registry — which backend settles a given (type, platform)
//
//  The DTI extension contract pivots on (TargetType, Platform) alone: the extension decides
//  local-vs-cloud from Type, and iOS-vs-Android from Platform. So routing must pivot on
//  (type, platform) too — only the BridaVan credentials differ between an emulator and a hosted
//  device, and those are already query parameters on the handler.
// ─────────────────────────────────────────────────────────────────────

namespace BridaVan.DeviceManagement.Provisioning;

/// <summary>Resolves which connect-target provider serves a target, and which targets are offered.</summary>
public sealed class TargetProviderRegistry
{
    /// <summary>
    /// Provider id for a target — <c>ios</c>, <c>android</c>, or <c>idp</c>. Throws for targets no
    /// provider serves yet (physical devices, desktop).
    /// </summary>
    public string ResolveProvider(TargetSpec target) => (target.Type, target.Platform) switch
    {
        (TargetType.Device, Platform.Ios) => "ios",
        (TargetType.Device, Platform.Android) => "android",
        (TargetType.Cloud, _) => "idp",
        _ => throw new NotSupportedException($"No provider is mapped for target {target.Type}/{target.Platform}/{target.Form}."),
    };

    /// <summary>The targets offered in the Connect dialog, in display order.</summary>
    public IReadOnlyList<TargetOption> AvailableTargets() =>
    [
        new(TargetType.Device,
            new TargetSpec(TargetType.Device, Platform.Android, FormFactor: FormFactor.Tablet),
            "Android emulator",
            ProviderId: "android",
            ProviderLabel: "Local Machine",
            ProviderCategory.LocalMachine),
        new(TargetType.Device,
            new TargetSpec(TargetType.Device, Platform.Ios, FormFactor: FormFactor.Phone),
            "iOS simulator",
            ProviderId: "ios",
            ProviderLabel: "Local Machine",
            ProviderCategory.LocalMachine),
    ];
}
