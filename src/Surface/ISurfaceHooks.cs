using BridaVan.Imaging;

namespace BridaVan.Surface;

/// <summary>
/// The observation interface of a surface. Implement it to forward target changes,
/// screenshots and notices to a listener such as a WebSocket.
/// </summary>
public interface ISurfaceHooks
{
	/// <summary>
	/// A target joined; delivered once per target, when the surface is bound.
	/// </summary>
	void OnTargetAdded(ITarget target) { }

	/// <summary>A target can be acted on, at binding or again later.</summary>
	void OnTargetReady(ITarget target) { }

	/// <summary>A target can no longer respond, for now.</summary>
	void OnTargetLost(ITarget target) { }

	/// <summary>The target was removed from the surface and will not return.</summary>
	void OnTargetRemoved(ITarget target) { }

	/// <summary>
	/// A target was screenshotted: its current image.
	/// </summary>
	void OnScreenshot(ITarget target, ImageData image) { }

	/// <summary>
	/// A notice about a target, for the agent.
	/// </summary>
	void OnNotice(ITarget target, string text) { }
}
