using BridaVan.Devices.Declarations;

namespace BridaVan.Devices.Declarations.Run;

/// <summary>
/// Context about the instance a run surface is currently driving, projected so
/// downstream connectors can resolve a workspace root without depending on the
/// host's BridaVanSurfaceContext type.
/// <para>
/// Defined here, in the no-dependency leaf, so any layer can talk about an
/// instance's workspace in the same vocabulary as <see cref="ScreenSize"/>.
/// </para>
/// </summary>
/// <param name="RunWorkspace">
/// The instance's run workspace root. Downstream connectors lay out their per-run
/// artefacts under <c>RunWorkspace/runs/&lt;RunId&gt;/</c>.
/// </param>
/// <param name="RunId">
/// The stable identifier of the current run. Null when no run is active. Connectors
/// only act when both <see cref="RunWorkspace"/> and <see cref="RunId"/> are present.
/// </param>
public sealed record RunSurfaceContext(string RunWorkspace, string? RunId = null);
