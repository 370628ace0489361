namespace BridaVan.Devices.Setup;

/// <summary>
/// Where the device setups' configuration parts live (the AgentOS controller, the Android SDK, the browsers): the CLI's
/// setting catalog is scanned over the assemblies it names, this one among them.
/// </summary>
public static class DeviceSetupConfigs;
