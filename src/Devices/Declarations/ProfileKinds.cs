namespace BridaVan.Devices.Declarations;

/// <summary>The known <see cref="DeviceProfile.Kind"/> values.</summary>
public static class ProfileKinds
{
    /// <summary>The agent OS — a computer running it.</summary>
    public const string AgentOS = "agent-os";

    /// <summary>A browser on a machine.</summary>
    public const string WebBrowser = "web-browser";

    /// <summary>An Android endpoint.</summary>
    public const string Android = "android";

    /// <summary>An iOS endpoint.</summary>
    public const string Ios = "ios";

    /// <summary>The companion.</summary>
    public const string Companion = "companion";

    /// <summary>A virtual-OS desktop the agent OS drives.</summary>
    public const string Environment = "environment";
}
