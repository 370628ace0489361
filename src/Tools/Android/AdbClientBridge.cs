using System.Net;
using System.Text;
using AdvancedSharpAdbClient;
using AdvancedSharpAdbClient.Models;

namespace BridaVan.Tools.Android;

/// <summary>
/// <see cref="IAdbBridge" /> implementation over the modern ADB server protocol, using
/// AdvancedSharpAdbClient. Shell output is captured fully as a byte
/// array then converted to text (or returned as-is for binary).
/// </summary>
internal sealed class AdbClientBridge : IAdbBridge
{
    private readonly EndPoint _endPoint;
    private readonly AdbClient _client;

    public AdbClientBridge(EndPoint? endPoint = null)
    {
        // With no endpoint given, uses the library's default local ADB server endpoint.
        _endPoint = endPoint ?? AdbClient.AdbServerEndPoint;
        _client = new AdbClient(_endPoint);
    }

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // A version query is used only as a reachability check; it throws if no ADB server is
        // listening at the endpoint.
        _ = await _client.GetAdbVersionAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<string>> GetDeviceSerialNumbersAsync(
        CancellationToken cancellationToken = default
    )
    {
        var devices = await _client.GetDevicesAsync(cancellationToken).ConfigureAwait(false);
        return [.. devices.Select(device => device.Serial)];
    }

    public async Task<string> ShellAsync(
        string serialNumber,
        string command,
        CancellationToken cancellationToken = default
    )
    {
        var bytes = await ShellBinaryAsync(serialNumber, command, cancellationToken)
            .ConfigureAwait(false);
        // Decoded as UTF-8 only after every byte has arrived, so a multi-byte character split
        // across two reads is never broken.
        return Encoding.UTF8.GetString(bytes);
    }

    public async Task<byte[]> ShellBinaryAsync(
        string serialNumber,
        string command,
        CancellationToken cancellationToken = default
    )
    {
        // Opens a dedicated socket per command instead of using the shared client, so output can
        // be read raw until the device closes the stream, with no newline or encoding handling.
        using var socket = new AdbSocket(_endPoint);
        await socket
            .SetDeviceAsync(new DeviceData { Serial = serialNumber }, cancellationToken)
            .ConfigureAwait(false);
        await socket.SendAdbRequestAsync("shell:" + command, cancellationToken).ConfigureAwait(false);
        // Consumes the server's OKAY/FAIL status before reading; without it the status bytes would
        // land at the front of the command output.
        await socket.ReadAdbResponseAsync(cancellationToken).ConfigureAwait(false);

        using var result = new MemoryStream();
        var buffer = new byte[16 * 1024];
        // Reads until the remote side closes the connection (a read of zero), so this only returns
        // once the shell command has finished.
        while (true)
        {
            var read = await socket.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read <= 0)
            {
                break;
            }
            result.Write(buffer, 0, read);
        }
        return result.ToArray();
    }

    public async Task PushAsync(
        string serialNumber,
        string localPath,
        string remotePath,
        CancellationToken cancellationToken = default
    )
    {
        using var sync = new SyncService(_client, new DeviceData { Serial = serialNumber });
        await using var source = File.OpenRead(localPath);
        await sync.PushAsync(
            source,
            remotePath,
            (UnixFileStatus)Convert.ToInt32("0644", 8),
            DateTimeOffset.Now,
            null,
            false,
            cancellationToken
        )
            .ConfigureAwait(false);
    }

    public async Task PullAsync(
        string serialNumber,
        string remotePath,
        string localPath,
        CancellationToken cancellationToken = default
    )
    {
        using var sync = new SyncService(_client, new DeviceData { Serial = serialNumber });
        await using var destination = File.Create(localPath);
        await sync.PullAsync(remotePath, destination, null, false, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Holds no unmanaged state: each shell call disposes its own socket, and each transfer
    /// disposes its own sync service.
    /// </summary>
    public void Dispose()
    {
    }
}
