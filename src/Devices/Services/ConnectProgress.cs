using BridaVan.Devices.Declarations.Provisioning;

namespace BridaVan.Devices.Services;

/// <summary>
/// One stage a connect passes through, reported while it runs rather than
/// only once it has finished or failed.
/// </summary>
/// <param name="DeviceName">The device being connected.</param>
/// <param name="Step">The stage the connect has reached.</param>
/// <param name="Phase">
/// The provisioning stage — installing the plugin, the system image, the emulator — when
/// <paramref name="Step"/> is <see cref="ConnectStep.Provisioning"/>, with its byte progress
/// while it downloads; otherwise the step names the whole phase.
/// </param>
public sealed record ConnectProgress(string DeviceName, ConnectStep Step, ProvisionProgress? Phase = null);
