using System.ComponentModel;
using BridaVan.McpServer.Hosting;
using BridaVan.Projects.Devices;
using ModelContextProtocol.Server;

namespace BridaVan.McpServer.Tools;
using McpServer = ModelContextProtocol.Server.McpServer;

/// <summary>
/// The developer tools the BridaVan screens offer under the first steps holder, for the computer and the environments: what this computer
/// provides for each kind of device, and starting what adds to or removes from it.
/// </summary>
[McpServerToolType]
public sealed class DeviceSetupTools(DeviceSetups setups)
{
	/// <summary>
	/// recheck passes straight through to the setups. Each entry is mapped as it comes back.
	/// </summary>
	[McpServerTool(Name = "get_device_setups", ReadOnly = true), Description(
		"Lists what this computer needs for each kind of device: AgentOS for a computer, the browser builds for a web browser, " +
		"the Android SDK and platform-tools for Android, Xcode and idb_companion for iOS (macOS). Each has its status (unchecked, unsupported, " +
		"missing, installing, removing, present), why it is not present, the operations start_device_setup can run now, the progress of the " +
		"running one, and the steps the user does by hand. Call it again to follow an operation start_device_setup started.")]
	public async Task<IReadOnlyList<DeviceSetupRead>> GetDeviceSetupsAsync(
		[Description("True reads this computer again, so a tool the user installed by hand since counts. It takes a few seconds.")]
		bool recheck = false,
		CancellationToken cancellationToken = default) =>
		[.. (await setups.ReadAsync(recheck, cancellationToken)).Select(DeviceSetupRead.Of)];

	/// <summary>
	/// The server goes with the confirm flag, so the confirmation can ask the client itself. The
	/// flag is for clients that cannot ask. The setup returned is its state right after the start,
	/// so callers poll get_device_setups.
	/// </summary>
	[McpServerTool(Name = "start_device_setup", Destructive = true), Description(
		"Starts an operation of one setup in the background, after the user agreed, and returns the setup as it is then; follow it with " +
		"get_device_setups. The operations are the ones get_device_setups lists for the setup now: install, uninstall, or stop " +
		"for the one that runs. Stop needs no agreement. An operation marked onlyTheUser accepts a licence (the Android SDK): the user " +
		"agrees through your client, or does it in BridaVan Desktop → Settings → AgentOS; confirm does not count for it. " +
		"Xcode and idb_companion have no operations: their steps say what the user runs.")]
	public async Task<DeviceSetupRead> StartDeviceSetupAsync(
		McpServer server,
		[Description("The setup's id, from get_device_setups.")] string setup_id,
		[Description("The operation's id, from get_device_setups: install, uninstall or stop.")] string operation,
		[Description("True after the user agreed to the operation. Counts only when your client cannot ask the user itself, " +
			"and never for an operation marked onlyTheUser.")]
		bool confirm = false,
		CancellationToken cancellationToken = default) =>
		DeviceSetupRead.Of(await setups.StartAsync(setup_id, operation, UserConfirmation.For(server, confirm), cancellationToken));
}
