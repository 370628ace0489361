using BridaVan.AppData.UserConfiguration;
using BridaVan.Configuration;

namespace BridaVan.Devices.Setup.Android;

/// <summary>
/// Which JDK this computer uses, stored in the user's local configuration.
/// <para>
/// The choice lives in its own section of the configuration, which merges its records into
/// the document and lets every other key stand.
/// </para>
/// </summary>
public sealed class AndroidToolchainSourceStore
{
    private readonly IConfigService? _config;
    private readonly UserConfigSection<AndroidConfig>? _section;

    public AndroidToolchainSourceStore(IConfigService? config)
    {
        _config = config;
        // Without a configuration service there is no section, and every read reports false and
        // every write does nothing.
        _section = _config is null ? null : new UserConfigSection<AndroidConfig>(_config);
    }

    /// <summary>True where there is a configuration to persist the choice in.</summary>
    public bool CanPersist => _config is not null;

    /// <summary>
    /// True only when the stored choice is Downloaded; no configuration also gives false.
    /// </summary>
    public async Task<bool> UseDownloadedJdkAsync(CancellationToken cancellationToken = default)
    {
        if (_section is null)
            return false;

        // Checked once up front; the read itself takes no token, so cancellation after this point
        // is not observed.
        cancellationToken.ThrowIfCancellationRequested();

        return (await _section.ReadAsync()).JdkSource == JdkSource.Downloaded;
    }

    /// <summary>Records whether the downloaded JDK is the one to use.</summary>
    public async Task SetUseDownloadedJdkAsync(
        bool useDownloaded, CancellationToken cancellationToken = default)
    {
        if (_section is null)
            return;

        // Cancellation is honoured only before the change starts.
        cancellationToken.ThrowIfCancellationRequested();

        // Merged with whatever else the configuration holds, rather than written whole.
        await _section.ChangeAsync(c => c with
        {
            JdkSource = useDownloaded ? JdkSource.Downloaded : JdkSource.Machine
        });
    }
}
