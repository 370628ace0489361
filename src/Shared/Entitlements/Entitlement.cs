namespace BridaVan.Shared.Entitlements;

/// <summary>What entitles this app to run: a hub sign-in or a verified licence key.</summary>
public abstract record Entitlement;

/// <summary>A user signed in with the BridaVan Hub.</summary>
/// <param name="IsBridaVanEmployee">Whether the user is one of BridaVan's own (<see cref="Auth.BridaVanEmployee"/>).</param>
public sealed record HubEntitlement(bool IsBridaVanEmployee) : Entitlement;

/// <summary>A licence key the licence server accepted for this computer's seat.</summary>
public sealed record LicenseEntitlement : Entitlement;
