namespace BridaVan.Devices.Setup.Android;

/// <summary>
/// One piece of the SDK, as the setup sees it: whether it is present, where, in which
/// version and from which source, with an optional warning and the version it can update to.
/// </summary>
public sealed record AndroidDependency(
    string Id,
    string Label,
    bool Present,
    string? Version,
    string? Path,
    ToolchainSource? Source,
    string? Warning = null,
    int? UpdateTo = null)
{
    /// <summary>The ids the toolchain's dependencies are keyed by.</summary>
    public const string SdkLocationId = "sdk-location";
    /// <summary>
    /// These ids match the Id of each AndroidDependency and must stay stable for anything keyed by
    /// them.
    /// </summary>
    public const string CommandLineToolsId = "cmdline-tools";
    public const string JdkId = "jdk";
    public const string EmulatorId = "emulator";
    public const string PlatformToolsId = "platform-tools";
}
