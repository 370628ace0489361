// Stand-in for AdvancedSharpAdbClient's SyncService: file push/pull over adb's sync protocol
// (SEND/DATA/DONE and RECV/DATA/DONE records with little-endian 32-bit lengths).
using System.Buffers.Binary;
using System.Text;
using AdvancedSharpAdbClient.Models;

namespace AdvancedSharpAdbClient;

public class SyncService : IDisposable
{
    private const int MaxChunk = 64 * 1024;
    private readonly AdbClient _client;
    private readonly DeviceData _device;
    private AdbSocket? _socket;

    public SyncService(AdbClient client, DeviceData device)
    {
        _client = client;
        _device = device;
    }

    private async Task<AdbSocket> OpenAsync(CancellationToken cancellationToken)
    {
        if (_socket is null)
        {
            var socket = new AdbSocket(_client.EndPoint);
            await socket.SetDeviceAsync(_device, cancellationToken).ConfigureAwait(false);
            await socket.SendAdbRequestAsync("sync:", cancellationToken).ConfigureAwait(false);
            await socket.ReadAdbResponseAsync(cancellationToken).ConfigureAwait(false);
            _socket = socket;
        }
        return _socket;
    }

    /// <summary>
    /// useV2 is ignored in this stub, whereas the library switches to its version 2 sync records
    /// when it is set.
    /// </summary>
    public async Task PushAsync(Stream stream, string remotePath, UnixFileStatus permission, DateTimeOffset timestamp,
        Action<long>? progress = null, bool useV2 = false, CancellationToken cancellationToken = default)
    {
        var socket = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await SendRecordAsync(socket, "SEND", Encoding.UTF8.GetBytes($"{remotePath},{(int)permission}"), cancellationToken).ConfigureAwait(false);
        var buffer = new byte[MaxChunk];
        long sent = 0;
        int read;
        while ((read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            await SendRecordAsync(socket, "DATA", buffer.AsSpan(0, read).ToArray(), cancellationToken).ConfigureAwait(false);
            progress?.Invoke(sent += read);
        }
        await SendHeaderAsync(socket, "DONE", (int)timestamp.ToUnixTimeSeconds(), cancellationToken).ConfigureAwait(false);
        var (id, length) = await ReadHeaderAsync(socket, cancellationToken).ConfigureAwait(false);
        var message = length > 0 ? Encoding.UTF8.GetString(await socket.ReadExactlyAsync(length, cancellationToken).ConfigureAwait(false)) : "";
        if (id != "OKAY")
        {
            throw new AdbException($"push to {remotePath} failed: {message}");
        }
    }

    /// <summary>
    /// useV2 is ignored here as well.
    /// </summary>
    public async Task PullAsync(string remotePath, Stream stream, Action<long>? progress = null, bool useV2 = false,
        CancellationToken cancellationToken = default)
    {
        var socket = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await SendRecordAsync(socket, "RECV", Encoding.UTF8.GetBytes(remotePath), cancellationToken).ConfigureAwait(false);
        long received = 0;
        while (true)
        {
            var (id, length) = await ReadHeaderAsync(socket, cancellationToken).ConfigureAwait(false);
            if (id == "DONE")
            {
                return;
            }
            var data = await socket.ReadExactlyAsync(length, cancellationToken).ConfigureAwait(false);
            if (id != "DATA")
            {
                throw new AdbException($"pull of {remotePath} failed: {Encoding.UTF8.GetString(data)}");
            }
            await stream.WriteAsync(data, cancellationToken).ConfigureAwait(false);
            progress?.Invoke(received += length);
        }
    }

    private static async Task SendRecordAsync(AdbSocket socket, string id, byte[] data, CancellationToken cancellationToken)
    {
        await SendHeaderAsync(socket, id, data.Length, cancellationToken).ConfigureAwait(false);
        await socket.WriteAsync(data, cancellationToken).ConfigureAwait(false);
    }

    private static Task SendHeaderAsync(AdbSocket socket, string id, int value, CancellationToken cancellationToken)
    {
        var header = new byte[8];
        Encoding.ASCII.GetBytes(id, header);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), value);
        return socket.WriteAsync(header, cancellationToken);
    }

    private static async Task<(string Id, int Length)> ReadHeaderAsync(AdbSocket socket, CancellationToken cancellationToken)
    {
        var header = await socket.ReadExactlyAsync(8, cancellationToken).ConfigureAwait(false);
        return (Encoding.ASCII.GetString(header, 0, 4), BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4)));
    }

    public void Dispose() => _socket?.Dispose();
}
