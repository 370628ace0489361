using System.ComponentModel;
using System.Globalization;
using BridaVan.Devices.Declarations.Drafts;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.McpServer.Hosting;
using BridaVan.Projects.Devices;
using BridaVan.TestCenter.Domain;
using ModelContextProtocol.Server;

namespace BridaVan.McpServer.Tools;
using McpServer = ModelContextProtocol.Server.McpServer;

/// <summary>
/// The tools BridaVan Desktop's Devices page offers, adding a device to a project's devices.json or changing one: the computer (its own or
/// another one's, AgentOS on it), a web browser, an Android device, an Android emulator and, on macOS, an iOS simulator, a group of devices
/// and a device reached through a companion.
/// </summary>
[McpServerToolType]
public sealed class DeviceTools(ProjectDevices devices)
{
	/// <summary>The setting value the tools receive to clear the field back to its default.</summary>
	private const string Clear = "none";

	/// <summary>
	/// The revision returned is the one save_device takes to detect a change made in between.
	/// </summary>
	[McpServerTool(Name = "get_device", ReadOnly = true), Description(
		"Reads one device of a project: its kind, its settings by the names save_device takes, and the revision of devices.json.")]
	public async Task<DeviceRead> GetDeviceAsync(
		[Description("The project's folder path.")] string project,
		[Description("The device's id, from list_devices.")] string id,
		CancellationToken cancellationToken)
	{
		(DeviceEntry entry, Revision revision) = await devices.GetAsync(ProjectFolders.Existing(project), id, cancellationToken);
		return DeviceRead.Of(entry, revision);
	}

	[McpServerTool(Name = "save_device", Destructive = true), Description(
		"Adds a device to a project, or changes the one id names, as the Devices page of BridaVan Desktop does. Saving an android_emulator or an " +
		"ios_simulator (macOS) creates it: BridaVan makes the emulator or simulator when the device is first connected or a run starts on it. " +
		"A field left empty keeps the stored value, or takes the default of a new device; 'none' clears a text field. computer: " +
		"this computer without host, another computer by host and port (AgentOS on it). web_browser: browser, start_url, headless. android_device: " +
		"serial from adb devices. android_emulator: system_image, device_definition, headless. ios_simulator: device_type, runtime, " +
		"headless; with host and port, one an idb_companion serves. environment: members, the ids of its devices. companion and " +
		"remote_vm take their fields as settings, each 'name=value'. companion (a phone behind an BridaVan Companion): model, viewport_width, viewport_height, " +
		"companion_host, companion_port, capture_label, capture_width, capture_height, xmin, xmax, ymin, ymax; a new one starts as BridaVan Desktop's editor " +
		"does, and a change of the model, the viewport or the capture size centres the viewport in the capture again unless the settings " +
		"name xmin to ymax. remote_vm (a cloud machine of the BridaVan IDP, for an BridaVan account only): cloud_provider, lifecycle, " +
		"preset, or machine_type, source_image and disk_size_gb, and termination_minutes. The IDP API key is set by the user in BridaVan " +
		"Desktop under Settings, Internal; this tool never reads or writes it. list_device_options lists the values.")]
	public async Task<DeviceRead> SaveDeviceAsync(
		[Description("The project's folder path.")] string project,
		[Description("computer, web_browser, android_device, android_emulator, ios_simulator, environment, companion or remote_vm.")]
		string kind,
		[Description("The device's name; required for a new device, whose id comes from it.")] string name = "",
		[Description("The id of the device to change, from list_devices; empty to add one.")] string id = "",
		[Description("What the device is for.")] string description = "",
		[Description("What the agent is told about the device.")] string device_prompt = "",
		[Description("web_browser: chromium, firefox or webkit.")] string browser = "",
		[Description("web_browser: the page it opens first, a full URL.")] string start_url = "",
		[Description("web_browser, android_emulator, ios_simulator: true for no window, false for one.")] string headless = "",
		[Description("android_emulator: the system image's package id, such as system-images;android-34;google_apis;arm64-v8a.")]
		string system_image = "",
		[Description("android_emulator: the hardware profile, such as pixel_9.")] string device_definition = "",
		[Description("ios_simulator: the iOS runtime's identifier; none for the newest installed.")] string runtime = "",
		[Description("ios_simulator: the device type, such as iPhone 15.")] string device_type = "",
		[Description("android_device: the adb serial, such as emulator-5554 or 192.168.1.20:5555.")] string serial = "",
		[Description("computer: another computer's host; ios_simulator: the Mac of the idb_companion.")] string host = "",
		[Description("computer, ios_simulator with a host: the port; 0 keeps the stored one or takes the default.")] int port = 0,
		[Description("environment: the ids of its devices, in order.")] string[]? members = null,
		[Description("companion, remote_vm, web_browser: the fields to change, each as 'name=value', such as " +
			"'capture_label=USB Video: USB Video' or, for a Chromium browser, 'window_width=1280' with 'window_height=800' " +
			"(the size its window opens at); 'name=none' clears one, and fields left out keep their values.")]
		string[]? settings = null,
		[Description("The revision get_device gave; empty saves over whatever devices.json holds now.")] string revision = "",
		CancellationToken cancellationToken = default)
	{
		// Text fields go through Keep. Blank becomes null and keeps the stored value or the
		// default, and "none" becomes empty and clears. A port of 0 or below becomes null, and
		// headless goes through Flag. An empty revision becomes null for the save.
		DeviceDraft draft = new(ProjectDevices.KindOf(kind))
		{
			Id = Keep(id),
			Name = Keep(name),
			Description = Keep(description),
			DevicePrompt = Keep(device_prompt),
			Browser = Keep(browser),
			StartUrl = Keep(start_url),
			Headless = Flag(headless),
			SystemImage = Keep(system_image),
			DeviceDefinition = Keep(device_definition),
			Runtime = Keep(runtime),
			DeviceType = Keep(device_type),
			Serial = Keep(serial),
			Host = Keep(host),
			Port = port <= 0 ? null : port,
			Members = members,
			Settings = Settings(settings)
		};
		(DeviceEntry entry, Revision saved) = await devices.SaveAsync(ProjectFolders.Existing(project), draft,
			revision.Length > 0 ? new Revision(revision) : null, cancellationToken);
		// The returned revision is the new one, so a following save passes it back.
		return DeviceRead.Of(entry, saved);
	}

	[McpServerTool(Name = "remove_device", Destructive = true), Description(
		"Removes a device from a project, after the user agreed. Only the device goes: an emulator or simulator it made stays " +
		"on this computer, and BridaVan Desktop removes that on its Devices page.")]
	public async Task<string> RemoveDeviceAsync(
		McpServer server,
		[Description("The project's folder path.")] string project,
		[Description("The device's id, from list_devices.")] string id,
		[Description("True after the user agreed to the removal. Counts only when your client cannot ask the user itself.")]
		bool confirm = false,
		CancellationToken cancellationToken = default)
	{
		// RemoveAsync decides when to ask. Every question it asks carries the same confirm flag.
		await devices.RemoveAsync(ProjectFolders.Existing(project), id,
			(question, token) => UserConfirmation.ConfirmAsync(server, question, confirm, token), cancellationToken);
		return $"Removed the device {id}.";
	}

	[McpServerTool(Name = "list_device_options", ReadOnly = true), Description(
		"Lists what the fields of save_device can be set to for a kind: an android_emulator's system images and hardware profiles, an " +
		"ios_simulator's runtimes and device types (macOS), a web_browser's engines, a companion's phone models, a remote_vm's clouds and " +
		"lifecycles (its presets, machine types and images are the IDP console's). The catalogs of the Android and Xcode tools can take a minute: the answer comes " +
		"within seconds with what is installed and the defaults, and a later call has the rest.")]
	public async Task<IReadOnlyList<DeviceOption>> ListDeviceOptionsAsync(
		[Description("web_browser, android_emulator, ios_simulator, companion or remote_vm; the other kinds have no lists.")]
		string kind,
		CancellationToken cancellationToken)
	{
		ProvisionOptions options = await devices.OptionsAsync(kind, cancellationToken);
		return [.. options.Groups.Select(DeviceOption.Of)];
	}

	/// <summary>Trimmed; <see langword="null"/> when empty, and empty when it is the clearing value.</summary>
	private static string? Keep(string value)
	{
		string trimmed = value.Trim();
		// The match with Clear is case-sensitive. "  Pixel  " gives "Pixel", "" or "   " gives
		// null, "none" gives "", and "None" stays as the text "None".
		return trimmed.Length switch { 0 => null, _ when trimmed == Clear => string.Empty, _ => trimmed };
	}

	/// <summary>Settings as a dictionary, the placeholder mapped to blank.</summary>
	private static Dictionary<string, string>? Settings(string[]? entries)
	{
		// No entries give null. A list whose values are all blank still gives an empty dictionary.
		if (entries is null || entries.Length <= 0)
		{
			return null;
		}
		Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
		foreach (string entry in entries)
		{
			// The split is at the first '=', so a value may hold '='. For example, "a=b=c" gives
			// name "a" and value "b=c".
			int split = entry.IndexOf('=', StringComparison.Ordinal);
			// -1 means there is no '='. 0 means an empty name, as in "=x". Both are refused.
			if (split <= 0)
			{
				throw new ArgumentException($"A setting is 'name=value', not '{entry}'.");
			}
			// A blank value drops the entry, so the field keeps its value. "none" becomes "" and
			// clears it.
			string? value = Keep(entry[(split + 1)..]);
			if (value is not null)
			{
				// Names are trimmed and compared ignoring case, so a later "Model=x" overwrites an
				// earlier "model=y".
				values[entry[..split].Trim()] = value;
			}
		}
		return values;
	}

	/// <summary>A headless flag from true, yes, false or no; an empty one takes the default.</summary>
	private static bool? Flag(string value)
	{
		// Lowering makes "YES" or "False" count. Any other word throws instead of falling back to
		// the default.
		string lowered = value.Trim().ToLowerInvariant();
		return lowered switch
		{
			"" => null,
			"true" or "yes" => true,
			"false" or "no" => false,
			_ => throw new ArgumentException(string.Create(CultureInfo.InvariantCulture, $"headless is true or false, not '{value}'."))
		};
	}
}
