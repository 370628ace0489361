namespace BridaVan.Shared.Onboarding;

/// <summary>
/// Snapshot of device setup progress.
/// </summary>
public sealed record DeviceSetupStatus(
    DeviceSetupState State,
    string? Detail = null,
    int? Percent = null,
    TimeSpan? Remaining = null);

/// <summary>
/// Terminal outcome of a device setup attempt.
/// </summary>
#pragma warning disable CA1716
public sealed record DeviceSetupOutcome(
    TestTarget Target,
    DeviceSetupResult Result,
    DeviceSetupErrorClass ErrorClass,
    TimeSpan Duration,
    DeviceSetupOrigin StartedFrom);
#pragma warning restore CA1716
