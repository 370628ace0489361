// Stand-in for AdvancedSharpAdbClient's AdbClient: host requests (version, devices) to the adb server.
using System.Net;
using System.Text;
using AdvancedSharpAdbClient.Models;

namespace AdvancedSharpAdbClient;

public class AdbClient(EndPoint endPoint)
{
    /// <summary>The adb server's usual local endpoint.</summary>
    public static EndPoint AdbServerEndPoint { get; } = new IPEndPoint(IPAddress.Loopback, 5037);

    public EndPoint EndPoint { get; } = endPoint;

    public async Task<int> GetAdbVersionAsync(CancellationToken cancellationToken = default)
    {
        var text = await HostQueryAsync("host:version", cancellationToken).ConfigureAwait(false);
        return Convert.ToInt32(text, 16);
    }

    /// <summary>
    /// Fills only Serial and State. The library's device list also carries model, product and other
    /// fields.
    /// </summary>
    public async Task<IEnumerable<DeviceData>> GetDevicesAsync(CancellationToken cancellationToken = default)
    {
        var text = await HostQueryAsync("host:devices", cancellationToken).ConfigureAwait(false);
        return text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => line.Split('\t'))
            .Select(parts => new DeviceData { Serial = parts[0], State = parts.Length > 1 ? parts[1] : "" })
            .ToList();
    }

    private async Task<string> HostQueryAsync(string request, CancellationToken cancellationToken)
    {
        using var socket = new AdbSocket(EndPoint);
        await socket.SendAdbRequestAsync(request, cancellationToken).ConfigureAwait(false);
        await socket.ReadAdbResponseAsync(cancellationToken).ConfigureAwait(false);
        var length = Convert.ToInt32(Encoding.ASCII.GetString(await socket.ReadExactlyAsync(4, cancellationToken).ConfigureAwait(false)), 16);
        return Encoding.UTF8.GetString(await socket.ReadExactlyAsync(length, cancellationToken).ConfigureAwait(false));
    }
}
