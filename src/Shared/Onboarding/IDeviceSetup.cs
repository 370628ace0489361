namespace BridaVan.Shared.Onboarding;

/// <summary>
/// Runs BridaVan's own parts of getting a test target ready across every shell.
/// </summary>
public interface IDeviceSetup
{
    /// <summary>Raised whenever the status shown anywhere changes.</summary>
    event Action Changed;

    /// <summary>Raised once an attempt has finished — any shell uses this to fire after-effects off an attempt it didn't drive.</summary>
    event Action<DeviceSetupOutcome> Finished;

    /// <summary>Current status of <paramref name="target"/>.</summary>
    DeviceSetupStatus StatusOf(TestTarget target);

    /// <summary>Start setting up every target in <paramref name="targets"/> that isn't ready yet.</summary>
    void Start(IEnumerable<TestTarget> targets, DeviceSetupOrigin origin);

    /// <summary>
    /// Re-check targets reported handled from outside, by BridaVan's background server rather than by anything this driver started.
    /// </summary>
    Task ResumeCheckAsync(IReadOnlyList<TestTarget> picked);
}
