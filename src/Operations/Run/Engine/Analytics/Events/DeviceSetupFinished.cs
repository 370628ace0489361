using System.ComponentModel.DataAnnotations;

namespace BridaVan.Operations.Run.Engine.Analytics.Events;

/// <summary>
/// A device setup finished (or was skipped).
/// </summary>
/// <param name="Target">Which surface was set up.</param>
/// <param name="Result">How the setup ended; maps to the stage outcome (<see cref="RunEnd"/>).</param>
/// <param name="ErrorClass">A coarse classification of the failure. <see cref="SetupErrorClass.None"/> when not failed.</param>
/// <param name="DurationS">Wall time of the setup.</param>
/// <param name="StartedFrom">Whether the run or the setup window initiated it.</param>
public sealed record DeviceSetupFinished(
	[Required] SetupTarget Target,
	[Required] SetupResult Result,
	[Required] SetupErrorClass ErrorClass,
	[Required][Range(0, int.MaxValue)] int DurationS,
	[Required] SetupOrigin StartedFrom
) : IDesktopEvent {
	/// <summary>
	/// The wire name of the event.
	/// </summary>
	public string Name => "desktop:device_setup_finished";
}
