// Stand-in for AdvancedSharpAdbClient's AdbSocket: one TCP connection to the adb server speaking the
// host protocol (4-hex-digit length-prefixed requests, OKAY/FAIL replies).
using System.Net;
using System.Net.Sockets;
using System.Text;
using AdvancedSharpAdbClient.Models;

namespace AdvancedSharpAdbClient;

public class AdbSocket : IDisposable
{
    private readonly Socket _socket;
    private readonly NetworkStream _stream;

    public AdbSocket(EndPoint endPoint)
    {
        _socket = new Socket(endPoint.AddressFamily == AddressFamily.Unspecified ? AddressFamily.InterNetwork : endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        _socket.Connect(endPoint);
        _stream = new NetworkStream(_socket, ownsSocket: true);
    }

    /// <summary>Switches this connection to the device's transport.</summary>
    public async Task SetDeviceAsync(DeviceData device, CancellationToken cancellationToken = default)
    {
        await SendAdbRequestAsync("host:transport:" + device.Serial, cancellationToken).ConfigureAwait(false);
        await ReadAdbResponseAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task SendAdbRequestAsync(string request, CancellationToken cancellationToken = default)
    {
        var payload = Encoding.UTF8.GetBytes(request);
        await WriteAsync(Encoding.ASCII.GetBytes(payload.Length.ToString("X4")), cancellationToken).ConfigureAwait(false);
        await WriteAsync(payload, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Reads the server's OKAY, or throws with the message of a FAIL.</summary>
    public async Task ReadAdbResponseAsync(CancellationToken cancellationToken = default)
    {
        var status = Encoding.ASCII.GetString(await ReadExactlyAsync(4, cancellationToken).ConfigureAwait(false));
        if (status == "OKAY")
        {
            return;
        }
        var message = "";
        if (status == "FAIL")
        {
            var length = Convert.ToInt32(Encoding.ASCII.GetString(await ReadExactlyAsync(4, cancellationToken).ConfigureAwait(false)), 16);
            message = Encoding.UTF8.GetString(await ReadExactlyAsync(length, cancellationToken).ConfigureAwait(false));
        }
        throw new AdbException($"adb server replied {status}: {message}");
    }

    public async Task<int> ReadAsync(byte[] buffer, CancellationToken cancellationToken = default) =>
        await _stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);

    internal async Task<byte[]> ReadExactlyAsync(int count, CancellationToken cancellationToken)
    {
        var buffer = new byte[count];
        await _stream.ReadExactlyAsync(buffer, cancellationToken).ConfigureAwait(false);
        return buffer;
    }

    internal Task WriteAsync(byte[] data, CancellationToken cancellationToken) =>
        _stream.WriteAsync(data, cancellationToken).AsTask();

    public void Dispose() => _stream.Dispose();
}

public class AdbException(string message) : Exception(message);
