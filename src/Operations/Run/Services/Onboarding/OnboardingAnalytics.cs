using BridaVan.Operations.Run.Engine.Analytics;
using BridaVan.Shared;
using BridaVan.Shared.Entitlements;
using BridaVan.Shared.Onboarding;

namespace BridaVan.Operations.Run.Services.Onboarding;

/// <summary>
/// The wizard vocabulary collapsed to the taxonomy's enums. Kept apart from
/// the enums — those stay UI- and transport-free; the taxonomy is the product
/// event contract.
/// </summary>
public static class OnboardingAnalytics
{
    /// <summary>
    /// Mapped by member name, so every wizard value needs a taxonomy member with the same name or
    /// Enum.Parse throws.
    /// </summary>
    public static HeardAbout? Of(HeardAboutChannel? channel) =>
        channel is not { } c ? null : Enum.Parse<HeardAbout>(c.ToString());

    public static TesterRole? Of(OnboardingRole? role) =>
        role is not { } r ? null : Enum.Parse<TesterRole>(r.ToString());

    /// <summary>
    /// Any target not listed here, including ones added later, is reported as Android.
    /// </summary>
    public static SetupTarget Of(TestTarget target) => target switch
    {
        TestTarget.Desktop => SetupTarget.Desktop,
        TestTarget.Web => SetupTarget.Web,
        _ => SetupTarget.Android,
    };

    public static SetupResult Of(DeviceSetupResult result) => Enum.Parse<SetupResult>(result.ToString());

    public static SetupErrorClass Of(DeviceSetupErrorClass error) =>
        Enum.Parse<SetupErrorClass>(error.ToString());

    public static SetupOrigin Of(DeviceSetupOrigin origin) => Enum.Parse<SetupOrigin>(origin.ToString());

    /// <summary>
    /// Any entitlement that is neither hub nor license is reported as a trial.
    /// </summary>
    public static EntitlementKind KindOf(Entitlement entitlement) => entitlement switch
    {
        HubEntitlement => EntitlementKind.Hub,
        LicenseEntitlement => EntitlementKind.License,
        _ => EntitlementKind.None,
    };

    /// <summary>
    /// The model family of the effective model, as resolved by
    /// BridaVanModels.Current().
    /// </summary>
    public static BridaVanModelFamily FamilyOf(string? modelId)
    {
        var id = BridaVanModels.Current(modelId);
        if (id == BridaVanModels.Sonnet.Id) return BridaVanModelFamily.Sonnet;
        if (id == BridaVanModels.Opus.Id) return BridaVanModelFamily.Opus;
        if (id == BridaVanModels.Haiku.Id) return BridaVanModelFamily.Haiku;
        // Any id that matches none of the listed models falls through to OpenAi.
        return id == BridaVanModels.Gemini.Id ? BridaVanModelFamily.Gemini : BridaVanModelFamily.Other;
    }
}
