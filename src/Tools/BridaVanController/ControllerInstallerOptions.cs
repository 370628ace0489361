namespace BridaVan.Tools.BridaVanController;

/// <summary>Options for installing the Controller.</summary>
/// <param name="InstallDirectory">The directory to install the Controller into.</param>
/// <param name="DownloadUrlFormat">A download source with its archive URL carrying a runtime-identifier (RID) placeholder.</param>
public sealed record ControllerInstallerOptions(
    string InstallDirectory,
    string DownloadUrlFormat = ControllerInstallerOptions.DefaultDownloadUrlFormat
)
{
    /// <summary>
    /// Default download URL format string.
    /// The <c>{0}</c> placeholder is replaced with a runtime-identifier (RID) that names the device architecture e.g. win-x64.
    /// </summary>
    public const string DefaultDownloadUrlFormat = "https://downloads.example/releases/UIController/26.7.1/RemoteDeviceController-26.7.1-{0}.zip";

    /// <summary>
    /// Maximum time the download may go without receiving any data before it is aborted.
    /// <para>
    /// The timer is re-armed after every chunk, so it bounds the <i>idle</i> time between chunks rather than the total download time -- large archives take as long as they take, but a stalled source fails fast.
    /// </para>
    /// </summary>
    public TimeSpan IdleTimeout { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Verifies an extracted release.
    /// </summary>
    public Func<string, string, CancellationToken, Task<string>> VerifyReleaseAsync { get; init; } =
        ControllerSignature.VerifyReleaseAsync;

    /// <summary>Renames the finished temporary install into place.</summary>
    public Action<string, string> MoveDirectory { get; init; } = Directory.Move;
}
