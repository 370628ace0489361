using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IdentityModel.OidcClient.Browser;

namespace BridaVan.Desktop.Core.Auth;

/// <summary>
/// Loopback HTTP server used as the OIDC redirect target.
/// Serves one request at a time and hands it to the caller so the browser
/// sign-in callback and the onboarding forward can share one listener.
/// </summary>
public sealed class LoopbackHttpListener : IDisposable
{
    /// <summary>
    /// Per-connection read limit, so a connection that opens but never sends cannot stall the
    /// accept loop, which serves one connection at a time.
    /// </summary>
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(5);

    private readonly TcpListener _listener;

    public LoopbackHttpListener(int port)
    {
        // Binds to loopback only. Start throws if the port is already taken, before any browser is
        // opened.
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
    }

    /// <summary>
    /// Waits for the next parseable HTTP request. Connections that fail the
    /// read or are not well-formed HTTP are dropped and the wait continues;
    /// an elapsed read timeout is such a drop, and the caller's overall
    /// sign-in timeout provides the eventual cancellation.
    /// </summary>
    public async Task<Request> GetRequestAsync(CancellationToken ct)
    {
        while (true)
        {
            // Cancelling ct ends the wait here with OperationCanceledException; it is not caught
            // in this method.
            var client = await _listener.AcceptTcpClientAsync(ct);
            var request = await TryReadRequestAsync(client, ct);
            if (request != null)
            {
                return request;
            }

            // Only dropped connections are closed here. A returned Request owns its client and
            // closes it when it responds.
            client.Dispose();
        }
    }

    private static async Task<Request?> TryReadRequestAsync(TcpClient client, CancellationToken ct)
    {
        try
        {
            // Linked so that either the caller's token or the read limit stops the read; the
            // filter below tells the two apart.
            using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            readCts.CancelAfter(ReadTimeout);
            var stream = client.GetStream();
            var buffer = new byte[16384];
            int total = 0;
            // Reads only up to the blank line ending the headers, or until 16 KiB are buffered.
            // The body is never read, and an oversized head is parsed from what fits.
            while (total < buffer.Length && !ContainsHeaderEnd(buffer, total))
            {
                int read = await stream.ReadAsync(buffer.AsMemory(total), readCts.Token);
                if (read == 0)
                {
                    break;
                }

                total += read;
            }

            // The peer closed without sending anything.
            if (total == 0)
            {
                return null;
            }

            var head = Encoding.ASCII.GetString(buffer, 0, total);
            int eol = head.IndexOf("\r\n", StringComparison.Ordinal);
            // "GET /cb?code=x HTTP/1.1" splits into three parts; a request line with fewer parts
            // is dropped.
            var parts = (eol >= 0 ? head[..eol] : head).Split(' ');
            if (parts.Length < 3)
            {
                return null;
            }

            var target = parts[1];
            // An absolute-form request target ("http://localhost:19331/cb")
            // is reduced to its path and query.
            if (target.StartsWith("http", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(target, UriKind.Absolute, out var uri))
            {
                target = uri.PathAndQuery;
            }

            // Targets without a leading slash, such as "*" or authority form, are dropped.
            return target.StartsWith('/') ? new Request(client, target) : null;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Read timeout elapsed; the peer is gone but the listener stays usable.
            return null;
        }
        catch (IOException)
        {
            return null;
        }
        catch (SocketException)
        {
            return null;
        }
    }

    private static bool ContainsHeaderEnd(byte[] buffer, int length)
    {
        // Starts at 3 because each match looks three bytes back; fewer than four bytes never
        // match.
        for (int i = 3; i < length; i++)
        {
            if (buffer[i] == '\n' && buffer[i - 1] == '\r' && buffer[i - 2] == '\n' && buffer[i - 3] == '\r')
            {
                return true;
            }
        }

        return false;
    }

    public void Dispose() => _listener.Dispose();

    /// <summary>One in-flight HTTP request; respond to close it.</summary>
    public sealed class Request
    {
        private readonly TcpClient _client;

        internal Request(TcpClient client, string pathAndQuery)
        {
            _client = client;
            PathAndQuery = pathAndQuery;
        }

        public string PathAndQuery { get; }

        public string Path
        {
            get
            {
                // "/cb?code=1" gives "/cb"; with no '?' the whole target is the path.
                int q = PathAndQuery.IndexOf('?');
                return q < 0 ? PathAndQuery : PathAndQuery[..q];
            }
        }

        /// <summary>True when the request query string carries this parameter.</summary>
        public bool HasQueryParam(string name)
        {
            int q = PathAndQuery.IndexOf('?');
            if (q < 0)
            {
                return false;
            }

            foreach (var pair in PathAndQuery[(q + 1)..].Split('&'))
            {
                int eq = pair.IndexOf('=');
                // A key without '=' still counts, so "?success" matches. Keys are unescaped and
                // compared case-sensitively; values are ignored.
                var key = Uri.UnescapeDataString(eq < 0 ? pair : pair[..eq]);
                if (string.Equals(key, name, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        public Task RespondNotFoundAsync(CancellationToken ct = default) =>
            RespondAsync("HTTP/1.1 404 Not Found", null, Array.Empty<byte>(), ct);

        public Task RespondRedirectAsync(string location, CancellationToken ct = default) =>
            RespondAsync("HTTP/1.1 302 Found", $"Location: {location}\r\n", Array.Empty<byte>(), ct);

        public Task RespondHtmlAsync(string html, CancellationToken ct = default) =>
            RespondAsync("HTTP/1.1 200 OK", "Content-Type: text/html; charset=utf-8\r\n", Encoding.UTF8.GetBytes(html), ct);

        /// <summary>
        /// Content-Length plus Connection: close let the browser know where the response ends. The
        /// client is disposed even if writing fails, so each Request is answered at most once.
        /// </summary>
        private async Task RespondAsync(string statusLine, string? extraHeaders, byte[] body, CancellationToken ct)
        {
            try
            {
                var head = new StringBuilder()
                    .Append(statusLine).Append("\r\n")
                    .Append(extraHeaders)
                    .Append("Content-Length: ").Append(body.Length).Append("\r\n")
                    .Append("Connection: close\r\n\r\n")
                    .ToString();
                var stream = _client.GetStream();
                await stream.WriteAsync(Encoding.ASCII.GetBytes(head), ct);
                await stream.WriteAsync(body, ct);
                await stream.FlushAsync(ct);
            }
            finally
            {
                _client.Dispose();
            }
        }
    }
}
