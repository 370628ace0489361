using System.Collections.Generic;
using System.Formats.Tar;
using System.IO.Compression;
using System.Net.Http;
using BridaVan.Interop.Idb;
using Google.Protobuf;
using Grpc.Core;
using Grpc.Net.Client;

namespace BridaVan.Tools.Ios;

/// <summary>
/// <see cref="IIdbBridge"/> over FB-IDB's <c>idb_companion</c> — the binary that speaks
/// the <c>CompanionService</c> gRPC API against simulator- or device-side CoreSimulator
/// backends. Runs on the Mac (or any host that can reach one over TCP); the wrapper
/// itself is OS-agnostic.
/// </summary>
internal sealed class IdbCompanionBridge : IIdbBridge, IDisposable
{
    // 1 GiB cap on gRPC messages in both directions.
    private const int MaxMessageSize = 1024 * 1024 * 1024;

    // 64 KiB matches idb CLI's chunk size for push uploads.
    private const int ChunkSize = 64 * 1024;

    private readonly string _host;
    private readonly int _port;
    private readonly GrpcChannel _channel;
    private readonly CompanionService.CompanionServiceClient _client;

    /// <summary>
    /// Opens a gRPC channel to a running <c>idb_companion --grpc-port</c>. The channel
    /// is created eagerly so the caller can hook <see cref="ConnectAsync"/> (or any
    /// other RPC) into its lifecycle; HTTP/2 keep-alive completes the handshake on
    /// first RPC.
    /// </summary>
    public IdbCompanionBridge(string host, int port)
    {
        _host = host;
        _port = port;
        // The address is plain http, so the channel speaks HTTP/2 without TLS. The stream window
        // is 16 MiB (16 << 20 = 16,777,216 bytes) so large screenshots and file transfers are not
        // throttled by the default flow-control window.
        _channel = GrpcChannel.ForAddress(
            $"http://{host}:{port}",
            new GrpcChannelOptions
            {
                MaxSendMessageSize = MaxMessageSize,
                MaxReceiveMessageSize = MaxMessageSize,
                HttpHandler = new SocketsHttpHandler
                {
                    InitialHttp2StreamWindowSize = 16 << 20,
                    EnableMultipleHttp2Connections = true,
                },
            });
        _client = new CompanionService.CompanionServiceClient(_channel);
    }

    /// <summary>Test seam — wraps a caller-provided channel (in-memory or test gRPC).</summary>
    internal IdbCompanionBridge(GrpcChannel channel, string host = "test", int port = 0)
    {
        _host = host;
        _port = port;
        _channel = channel;
        _client = new CompanionService.CompanionServiceClient(_channel);
    }

    /// <summary>
    /// Calls <c>Connect</c> and discards the response — purpose is purely diagnostic:
    /// a missing/wrong-port companion should fail with "can't reach", not on every
    /// downstream call.
    /// </summary>
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await _client.connectAsync(new ConnectRequest(), cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (RpcException e)
        {
            // The generated client propagates the underlying `RpcException` directly;
            // `e.Status.Detail` is the captain-readable part that points at the gRPC
            // failure rather than at idb itself. The detail surfaces both the host that
            // refused and the most likely root cause (companion not running for the
            // booted simulator).
            throw new AgentOSException(
                $"Cannot reach the idb_companion at {_host}:{_port}. " +
                "Make sure a companion is running on the Mac for the simulator you want to drive: " +
                "`idb_companion --udid <simulator-udid> --grpc-port <port>` (install via " +
                "`brew tap facebook/fb && brew install idb-companion`), the simulator is booted, " +
                $"and the port is reachable from this machine. The error message: {e.Status.Detail}",
                e);
        }
    }

    /// <summary>Queries the simulator metadata: udid, name, OS version, screen dimensions.</summary>
    public async Task<IosTargetInfo> DescribeAsync(CancellationToken cancellationToken = default)
    {
        var response = await _client.describeAsync(new TargetDescriptionRequest(), cancellationToken: cancellationToken).ConfigureAwait(false);
        var td = response.TargetDescription;
        // Screen dimensions may be absent from the response; sizes then fall back to 0 and density
        // to 1.0.
        var dims = td.ScreenDimensions;
        return new IosTargetInfo(
            Udid: td.Udid,
            Name: td.Name,
            State: td.State,
            OsVersion: td.OsVersion,
            ScreenWidth: (int)(dims?.Width ?? 0),
            ScreenHeight: (int)(dims?.Height ?? 0),
            ScreenWidthPoints: (int)(dims?.WidthPoints ?? 0),
            ScreenHeightPoints: (int)(dims?.HeightPoints ?? 0),
            Density: dims?.Density ?? 1.0);
    }

    /// <summary>
    /// Captures a full-screen screenshot of the booted simulator. The companion
    /// returns the encoded image bytes in <c>image_data</c>; we hand the buffer
    /// straight through without touching the pixel data.
    /// </summary>
    public async Task<(byte[] ImageData, string MimeType)> ScreenshotAsync(CancellationToken cancellationToken = default)
    {
        var response = await _client.screenshotAsync(new ScreenshotRequest(), cancellationToken: cancellationToken).ConfigureAwait(false);
        return (response.ImageData.ToByteArray(), response.ImageFormat);
    }

    /// <summary>
    /// Streams a batch of <see cref="HIDEvent"/>s (touch-down, delay, touch-up, …) in
    /// a single client-stream RPC. The companion's <c>hid_event_for</c> handler (see
    /// <c>idb_companion.m:1016</c>) consumes one event at a time and never responds
    /// until the stream closes, so we must finish writing and complete the request
    /// stream before awaiting the response — holding both halves open at once would
    /// deadlock.
    /// </summary>
    public async Task SendHidEventsAsync(IReadOnlyList<HIDEvent> events, CancellationToken cancellationToken = default)
    {
        // The using disposes the call on every exit, so a failed write or cancellation cancels the
        // server-side call instead of leaving it open.
        using var call = _client.hid(cancellationToken: cancellationToken);
        foreach (var e in events)
        {
            await call.RequestStream.WriteAsync(e, cancellationToken).ConfigureAwait(false);
        }
        // Completing the request stream is what lets the companion reply; awaiting ResponseAsync
        // before this line would hang, because the companion sends nothing until the stream
        // closes.
        await call.RequestStream.CompleteAsync().ConfigureAwait(false);
        // Awaiting the response is what surfaces a server-side failure as an RpcException;
        // dropping it would let this method return before the companion has applied the events.
        await call.ResponseAsync.ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the simulator's accessibility tree as a JSON string, in nested format
    /// (parent-child structure under a single root). The companion uses AXe's
    /// <c>AccessibilityFetcher.transformedJSONFromPoint:displayId:nestedFormat:
    /// suppressFailureLogging:useLegacyTranslation:</c> under the hood — the same
    /// path <c>idb ui describe-all --json --nested</c> exercises.
    /// </summary>
    public async Task<string> AccessibilityInfoAsync(CancellationToken cancellationToken = default)
    {
        var request = new AccessibilityInfoRequest { Format = AccessibilityInfoRequest.Types.Format.Nested };
        var response = await _client.accessibility_infoAsync(request, cancellationToken: cancellationToken).ConfigureAwait(false);
        return response.Json;
    }

    /// <summary>
    /// Asks the booted simulator to open <paramref name="url"/> using its registered
    /// handlers — typical use is launching Safari at a web page or activating a third-
    /// party app's deep-link scheme.
    /// </summary>
    public async Task OpenUrlAsync(string url, CancellationToken cancellationToken = default)
    {
        var request = new OpenUrlRequest { Url = url };
        await _client.open_urlAsync(request, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Overrides the simulator's reported location without involving Apple's
    /// CoreLocation permission UI. Used by location-driven skill loops that want
    /// deterministic geo state.
    /// </summary>
    public async Task SetLocationAsync(double latitude, double longitude, CancellationToken cancellationToken = default)
    {
        var request = new SetLocationRequest
        {
            Location = new Interop.Idb.Location { Latitude = latitude, Longitude = longitude },
        };
        await _client.set_locationAsync(request, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Launches <paramref name="bundleId"/> on the booted simulator, optionally
    /// passing extra argv entries. The companion runs a <c>DuplexStreamingCall</c>
    /// even for one-shot launches — we send the start request, complete the request
    /// stream, and drain the (unused) response stream.
    /// </summary>
    public async Task LaunchAppAsync(string bundleId, IReadOnlyList<string>? args = null, CancellationToken cancellationToken = default)
    {
        using var call = _client.launch(cancellationToken: cancellationToken);
        var start = new LaunchRequest.Types.Start
        {
            BundleId = bundleId,
            // Bring the app to the foreground if it is already running.
            ForegroundIfRunning = true,
            // Don't wait for the app's output in the launch response.
            WaitFor = false,
        };
        if (args is not null)
            start.AppArgs.AddRange(args);

        await call.RequestStream.WriteAsync(new LaunchRequest { Start = start }, cancellationToken).ConfigureAwait(false);
        await call.RequestStream.CompleteAsync().ConfigureAwait(false);
        // Reading to the end lets the call finish normally and surfaces any error the companion
        // reports as an RpcException.
        await foreach (var _ in call.ResponseStream.ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            // Drain. WaitFor=false means the companion usually doesn't send anything
            // here.
        }
    }

    /// <summary>Terminates <paramref name="bundleId"/> on the booted simulator.</summary>
    public async Task TerminateAppAsync(string bundleId, CancellationToken cancellationToken = default)
    {
        var request = new TerminateRequest { BundleId = bundleId };
        await _client.terminateAsync(request, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the bundles installed on the booted simulator with their install type
    /// (<c>user</c>/<c>system</c>) and running state. <c>SuppressProcessState=false</c>
    /// so the response carries the <c>ProcessState</c> field we project to
    /// <see cref="IosAppInfo.IsRunning"/>.
    /// </summary>
    public async Task<IReadOnlyList<IosAppInfo>> ListAppsAsync(CancellationToken cancellationToken = default)
    {
        var request = new ListAppsRequest { SuppressProcessState = false };
        var response = await _client.list_appsAsync(request, cancellationToken: cancellationToken).ConfigureAwait(false);
        // Only the Running process state maps to IsRunning; every other state, including unknown,
        // reads as not running.
        return [.. response.Apps.Select(app => new IosAppInfo(
            BundleId: app.BundleId,
            Name: app.Name,
            InstallType: app.InstallType,
            Running: app.ProcessState == InstalledAppInfo.Types.AppProcessState.Running))];
    }

    /// <summary>
    /// Installs the <c>.app</c> bundle at <paramref name="localPath"/> onto the booted
    /// simulator via a streaming RPC (64 KiB chunks). The first request
    /// declares <c>Destination=APP</c>; the second carries the file basename hint;
    /// remaining requests carry the payload bytes.
    /// </summary>
    public async Task InstallAppAsync(string localPath, CancellationToken cancellationToken = default)
    {
        using var call = _client.install(cancellationToken: cancellationToken);

        // The destination frame must precede the name hint, and both must precede the payload
        // frames.
        await call.RequestStream
            .WriteAsync(new InstallRequest { Destination = InstallRequest.Types.Destination.App }, cancellationToken)
            .ConfigureAwait(false);
        await call.RequestStream
            .WriteAsync(new InstallRequest { NameHint = Path.GetFileName(localPath) }, cancellationToken)
            .ConfigureAwait(false);

        // File.OpenRead throws before any payload is sent if the path is missing, leaving the
        // started call to be cancelled by disposal.
        // A directory (an ordinary .app bundle) is sent as a gzipped tar that keeps the bundle
        // directory as its top-level entry.
        Stream file = Directory.Exists(localPath)
            ? new MemoryStream(CreateGzippedDirectoryTar(localPath))
            : File.OpenRead(localPath);
        await using (file.ConfigureAwait(false))
        {
            var buffer = new byte[ChunkSize];
            int read;
            // Each read may fill less than the buffer, so only the first read bytes are copied;
            // the buffer is reused between chunks, which is why the bytes are copied rather than
            // wrapped.
            while ((read = await file.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                var payload = new InstallRequest
                {
                    Payload = new Payload { Data = ByteString.CopyFrom(buffer, 0, read) },
                };
                await call.RequestStream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
            }
        }

        // The request stream is completed before draining; reading responses first could wait on a
        // companion that is still expecting data.
        await call.RequestStream.CompleteAsync().ConfigureAwait(false);
        // Drain responses (companion may emit progress frames during install) — we
        // don't surface progress here.
        await foreach (var _ in call.ResponseStream.ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
        }
    }

    /// <summary>Removes <paramref name="bundleId"/>'s app bundle from the booted simulator.</summary>
    public async Task UninstallAppAsync(string bundleId, CancellationToken cancellationToken = default)
    {
        var request = new UninstallRequest { BundleId = bundleId };
        await _client.uninstallAsync(request, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Pushes <paramref name="localPath"/> into <paramref name="remotePath"/> within
    /// the booted simulator's <c>FileContainer.root</c>. The payload is gzipped + tar-
    /// wrapped because the companion's <c>drainPushTransferData</c> only accepts that
    /// envelope. We produce the tarball in-memory (single-file payloads only).
    /// </summary>
    public async Task PushAsync(string localPath, string remotePath, CancellationToken cancellationToken = default)
    {
        using var call = _client.push(cancellationToken: cancellationToken);

        // Order matters: the destination frame goes first, then the frame declaring gzip
        // compression, then raw data frames.
        await call.RequestStream.WriteAsync(new PushRequest
        {
            Inner = new PushRequest.Types.Inner
            {
                DstPath = remotePath,
                Container = new FileContainer { Kind = FileContainer.Types.Kind.Root },
            },
        }, cancellationToken).ConfigureAwait(false);

        await call.RequestStream.WriteAsync(new PushRequest
        {
            Payload = new Payload { Compression = Payload.Types.Compression.Gzip },
        }, cancellationToken).ConfigureAwait(false);

        var tarBytes = CreateGzippedTar(localPath);
        // Splits the archive into ChunkSize slices; for a 150,000-byte archive this sends 65,536,
        // 65,536 and 18,928 bytes. An empty array sends no data frames.
        for (var offset = 0; offset < tarBytes.Length; offset += ChunkSize)
        {
            var len = Math.Min(ChunkSize, tarBytes.Length - offset);
            var payload = new PushRequest
            {
                Payload = new Payload { Data = ByteString.CopyFrom(tarBytes, offset, len) },
            };
            await call.RequestStream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
        }

        await call.RequestStream.CompleteAsync().ConfigureAwait(false);
        await call.ResponseAsync.ConfigureAwait(false);
    }

    /// <summary>
    /// Pulls <paramref name="remotePath"/> from the simulator's
    /// <c>FileContainer.root</c> and writes it to <paramref name="localPath"/>. The
    /// payload is a tar archive, gzipped when the companion says so; we unpack the
    /// first regular-file entry. Tar entries past the first are dropped — single-file
    /// pulls only.
    /// </summary>
    public async Task PullAsync(string remotePath, string localPath, CancellationToken cancellationToken = default)
    {
        var request = new PullRequest
        {
            SrcPath = remotePath,
            Container = new FileContainer { Kind = FileContainer.Types.Kind.Root },
        };
        using var call = _client.pull(request, cancellationToken: cancellationToken);

        var gzipped = false;
        using var payloadStream = new MemoryStream();
        await foreach (var response in call.ResponseStream.ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            var payload = response.Payload;
            if (payload is null)
                continue;
            // Payload is a oneof, so each frame carries either the compression marker or a data
            // slice, never both. A later compression frame overrides an earlier one.
            if (payload.SourceCase == Payload.SourceOneofCase.Compression)
                gzipped = payload.Compression == Payload.Types.Compression.Gzip;
            else if (payload.SourceCase == Payload.SourceOneofCase.Data)
                payload.Data.WriteTo(payloadStream);
        }

        // Rewinds to the start so the tar reader sees the bytes written above rather than an empty
        // tail.
        payloadStream.Position = 0;
        Stream source = gzipped
            ? new GZipStream(payloadStream, CompressionMode.Decompress)
            : payloadStream;
        await using (source.ConfigureAwait(false))
        {
            // copyData is false because entries are extracted at once while the reader is still on
            // them; the reader also owns and closes the source stream.
            await using var reader = new TarReader(source, leaveOpen: false);
            TarEntry? entry;
            while ((entry = await reader.GetNextEntryAsync(copyData: false, cancellationToken).ConfigureAwait(false)) is not null)
            {
                // Directory, link and other non-file entries are skipped; only the first regular
                // file is written, and the method returns right after it.
                if (entry.EntryType != TarEntryType.RegularFile)
                    continue;
                await entry.ExtractToFileAsync(localPath, overwrite: true, cancellationToken).ConfigureAwait(false);
                return;
            }
        }

        // Reached when the archive held no regular file at all, including an empty response.
        throw new AgentOSException($"Pulling '{remotePath}' returned no file — directory pulls are not supported.");
    }

    /// <summary>
    /// Brings the simulator window frontmost so subsequent coordinate-based input
    /// can reach the device. Required after any host-OS focus change (terminal,
    /// Claude UI, captain's mouse move) — without it, <c>axe tap</c> events go to
    /// whatever window happens to be frontmost.
    /// </summary>
    public async Task FocusAsync(CancellationToken cancellationToken = default)
    {
        await _client.focusAsync(new FocusRequest(), cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Disposes the channel in both constructors, including one passed to the test constructor, so
    /// callers must not reuse that channel afterwards.
    /// </summary>
    public void Dispose() => _channel.Dispose();

    /// <summary>
    /// Builds the whole gzipped tar in memory, so memory use grows with the file size, and the
    /// result must stay under the 1 GiB message cap only per chunk, not in total. The tar entry
    /// name is the basename alone, so the archive holds one flat file with no directory part.
    /// </summary>
    private static byte[] CreateGzippedTar(string localPath)
    {
        using var tarBuffer = new MemoryStream();
        // The gzip stream leaves tarBuffer open so it can be read after the compressor is
        // disposed; the writer closes the gzip stream, which flushes the gzip trailer.
        using (var gzip = new GZipStream(tarBuffer, CompressionLevel.Fastest, leaveOpen: true))
        using (var writer = new TarWriter(gzip, leaveOpen: false))
        {
            writer.WriteEntry(localPath, Path.GetFileName(localPath));
        }

        // ToArray runs only after both using blocks have ended; reading the buffer inside them
        // would miss the tar end-of-archive blocks and the gzip footer.
        return tarBuffer.ToArray();
    }

    private static byte[] CreateGzippedDirectoryTar(string localPath)
    {
        using var tarBuffer = new MemoryStream();
        using (var gzip = new GZipStream(tarBuffer, CompressionLevel.Fastest, leaveOpen: true))
        {
            TarFile.CreateFromDirectory(localPath, gzip, includeBaseDirectory: true);
        }

        return tarBuffer.ToArray();
    }
}
