using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.App.Http;
using BridaVan.Shared;

namespace BridaVan.Tools.Web
{
    /// <summary>
    /// The address Playwright is asked to download its browsers from: every request the
    /// Playwright driver sends arrives on this process's own loopback address and is answered by
    /// asking a download host with the app's own HTTP client. Http-only on purpose — it only
    /// listens on loopback.
    /// </summary>
    internal sealed class PlaywrightDownloadMirror : IAsyncDisposable
    {
        /// <summary>
        /// Where downloads are asked for, in this order, unless other upstreams are passed.
        /// </summary>
        internal static readonly IReadOnlyList<Uri> PlaywrightMirrors =
        [
            new("https://cdn.playwright.dev/dbazure/download/playwright/"),
            new("https://playwright.download.prss.microsoft.com/dbazure/download/playwright/"),
            new("https://cdn.playwright.dev/"),
        ];

        /// <summary>
        /// The client that asks the upstreams, with a timeout long enough for a browser download.
        /// </summary>
        private static readonly HttpClient SharedHttp =
            AppHttp.Client().WithTimeout(TimeSpan.FromMinutes(30)).Build();

        /// <summary>
        /// How long any one request waits for its upstream's headers before the mirror answers
        /// for it.
        /// </summary>
        internal static readonly TimeSpan DefaultAnswerTimeout = TimeSpan.FromSeconds(20);

        private readonly HttpListener _listener;
        private readonly HttpClient _http;
        private readonly IReadOnlyList<Uri> _upstreams;
        private readonly TimeSpan _answerTimeout;
        private readonly Task _serving;
        private readonly CancellationTokenSource _stop = new();
        /// <summary>
        /// Filled by the serving loop and read at disposal, so every access is under a lock on the
        /// list itself.
        /// </summary>
        private readonly List<Task> _answering = [];

        private PlaywrightDownloadMirror(
            HttpListener listener,
            Uri address,
            HttpClient http,
            IReadOnlyList<Uri> upstreams,
            TimeSpan answerTimeout
        )
        {
            _listener = listener;
            Address = address;
            _http = http;
            _upstreams = upstreams;
            _answerTimeout = answerTimeout;
            // The serving loop starts as soon as the instance exists, because the listener was
            // already started in Start.
            _serving = ServeAsync();
        }

        /// <summary>The mirror's own loopback address: what the installer is pointed at.</summary>
        public Uri Address { get; }

        /// <summary>
        /// Why the last request could not be answered with its file; cleared when a file is
        /// relayed. The reason the user is shown when the install fails.
        /// </summary>
        public string? LastFailure { get; private set; }

        /// <summary>
        /// Binds a free loopback port and starts answering downloads. <paramref name="upstreams"/>
        /// defaults to <see cref="PlaywrightMirrors"/>; <paramref name="http"/> and
        /// <paramref name="answerTimeout"/> exist for tests.
        /// </summary>
        public static PlaywrightDownloadMirror Start(
            IReadOnlyList<Uri>? upstreams = null,
            HttpClient? http = null,
            TimeSpan? answerTimeout = null
        )
        {
            // Loopback only, and never the LAN address: the driver's local request for a file must
            // not pass through any system proxy.
            // The prefix is the path-free form, `http://127.0.0.1:<port>/`: HttpListener treats a
            // prefix with segments as its own path routing, so a prefix built from the driver's
            // upstream URL (`…/builds/`) would never see the driver's own downloads, which ask
            // the mirror for `PLAYWRIGHT_DOWNLOAD_HOST`'s path.
            var address = new UriBuilder(Uri.UriSchemeHttp, IPAddress.Loopback.ToString(), FreeLoopbackPort()).Uri;
            // Added in its trailing-slash form, which HttpListener requires of a prefix.
            var listener = new HttpListener { Prefixes = { address.ToString() } };
            // Can throw when the probed port was taken in between; the caller turns that into
            // AgentOSException.
            listener.Start();
            return new PlaywrightDownloadMirror(listener, address, http ?? SharedHttp, upstreams ?? PlaywrightMirrors, answerTimeout ?? DefaultAnswerTimeout);
        }

        private static int FreeLoopbackPort()
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            try
            {
                return ((IPEndPoint)probe.LocalEndpoint).Port;
            }
            finally
            {
                // The probe is released before the listener binds, which leaves a gap in which
                // another process can take the port.
                probe.Stop();
            }
        }

        /// <summary>
        /// Every request is answered concurrently, and the loop never awaits an answer: a mirror
        /// that awaited each download in turn would make every request wait for the one before it.
        /// </summary>
        private async Task ServeAsync()
        {
            while (!_stop.IsCancellationRequested)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
                {
                    // These exceptions are what a stopped or closed listener throws, so they end
                    // the loop rather than fail it.
                    return;
                }

                // Not awaited: each request is kept only so that disposal can wait for it.
                var answer = Task.Run(() => AnswerAsync(context));
                lock (_answering)
                {
                    _answering.Add(answer);
                }
            }
        }

        /// <summary>
        /// No answer is ever left unsent: a request that fails is answered with the reason, or
        /// aborted, so the driver never waits on it.
        /// </summary>
        private async Task AnswerAsync(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                // A request for the root gives an empty path, which resolves to the upstream base
                // itself.
                var path = context.Request.Url?.AbsolutePath.TrimStart('/') ?? "";
                var (status, explanation) = await RelayAsync(path, response).ConfigureAwait(false);
                if (status is null)
                {
                    // A null status means the file was already streamed into the response; all
                    // that remains is to close it.
                    response.Close();
                    return;
                }

                // Set before the body is written, so the reason is kept even if writing it fails.
                LastFailure = explanation;
                response.StatusCode = (int)status;
                var body = Encoding.UTF8.GetBytes(explanation);
                response.ContentLength64 = body.Length;
                // Written with the stop token, so disposal is not held up by a client that does
                // not read.
                await response.OutputStream.WriteAsync(body, _stop.Token).ConfigureAwait(false);
                response.Close();
            }
            catch (OperationCanceledException)
            {
                // Stopped by the mirror itself (install finished or was cancelled): this request is
                // over and nothing downstream is waiting on it, so an abort keeps the shutdown prompt.
                LastFailure = "The browser download stopped before it was complete.";
                // Abort rather than Close: the response may already be partly written, and a
                // closed one would look complete to the driver.
                response.Abort();
            }
            catch (Exception ex) when (Boundary.Tolerates(ex))
            {
                // Whatever failed to answer must not leave the driver waiting.
                LastFailure = "The browser download broke off: " + ex.Message;
                // Exceptions Boundary.Tolerates does not accept propagate into the answer task and
                // are surfaced when disposal awaits it.
                response.Abort();
            }
        }

        /// <summary>
        /// Asks each upstream in turn for the path and relays the first file one answers with.
        /// When none does, the status and explanation of the last failure are returned — unless a
        /// proxy asked for its login earlier, which is kept.
        /// </summary>
        private async Task<(HttpStatusCode? status, string explanation)> RelayAsync(string path, HttpListenerResponse response)
        {
            // Stays BadGateway with "No download mirror has …" only when there are no upstreams to
            // ask.
            HttpStatusCode status = HttpStatusCode.BadGateway;
            var explanation = $"No download mirror has {path}.";
            foreach (var upstream in _upstreams)
            {
                // Upstreams end in '/', so the relative path is appended to them. An upstream
                // without the slash would lose its last segment.
                var url = new Uri(upstream, path);
                var (answer, failure) = await AskAsync(url).ConfigureAwait(false);
                if (answer is null)
                {
                    (status, explanation) = KeepTheProxysRefusal((status, explanation), failure);
                    // Unlike a non-success status, a failed request has no response to dispose.
                    continue;
                }

                using (answer)
                {
                    if (!answer.IsSuccessStatusCode)
                    {
                        // A proxy's refusal is an answer for the *install* too: the next upstream
                        // would be asked through the same proxy.
                        (status, explanation) = KeepTheProxysRefusal(
                            (status, explanation),
                            (answer.StatusCode, Refused(url, answer.StatusCode, answer.ReasonPhrase))
                        );
                        continue;
                    }

                    // Cleared before streaming, so a failure while copying, recorded in
                    // AnswerAsync, replaces it.
                    LastFailure = null;
                    if (answer.Content.Headers.ContentLength is { } length)
                    {
                        // Copied only when the upstream declares a length; otherwise HttpListener
                        // sends the body chunked.
                        response.ContentLength64 = length;
                    }

                    response.StatusCode = (int)HttpStatusCode.OK;
                    await using var body = await answer.Content.ReadAsStreamAsync(_stop.Token).ConfigureAwait(false);
                    await body.CopyToAsync(response.OutputStream, _stop.Token).ConfigureAwait(false);
                    // The empty explanation is never used, because a null status tells the caller
                    // nothing more needs to be written.
                    return (null, "");
                }
            }

            // Example: first upstream 407, second unreachable; the 407 explanation is the one
            // returned.
            return (status, explanation);
        }

        /// <summary>
        /// Asks an upstream for the file, bounded by the answer timeout: an upstream that answers
        /// nothing would otherwise hold the install call inside the driver.
        /// </summary>
        private async Task<(HttpResponseMessage? answer, (HttpStatusCode status, string reason) failure)> AskAsync(Uri url)
        {
            // Linked to the stop token, so disposal cancels a pending request as well as the
            // timeout does.
            using var answer = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            // The timeout covers only the wait for headers. The body is read later, with the stop
            // token alone.
            answer.CancelAfter(_answerTimeout);
            try
            {
                // Headers first: the body is streamed, not buffered, and buffering it would hang as
                // long as the file takes.
                return (await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, answer.Token).ConfigureAwait(false), default);
            }
            catch (OperationCanceledException) when (!_stop.IsCancellationRequested)
            {
                // Only a cancellation the mirror did not ask for counts as a timeout. One caused
                // by stopping propagates to AnswerAsync, which aborts.
                return (null, (HttpStatusCode.GatewayTimeout, $"{url.Host} did not answer within {_answerTimeout.TotalSeconds:0} s."));
            }
            catch (HttpRequestException ex)
            {
                // A status on the exception is reported as a refusal by the upstream, not as the
                // upstream being unreachable.
                if (ex.StatusCode is { } status)
                {
                    return (null, (status, Refused(url, status, null)));
                }

                return (null, (HttpStatusCode.BadGateway, Unreachable(url, ex)));
            }
        }

        /// <summary>
        /// Keeps a proxy's request for its login once it has been seen: that is what the user
        /// must be told, not a later upstream's failure.
        /// </summary>
        private static (HttpStatusCode status, string explanation) KeepTheProxysRefusal(
            (HttpStatusCode status, string explanation) current,
            (HttpStatusCode status, string reason) next
        ) => current.status == HttpStatusCode.ProxyAuthenticationRequired ? current : next;

        private static string Unreachable(Uri url, HttpRequestException exception)
        {
            // A failed TLS handshake surfaces as an AuthenticationException inside the request
            // exception; it is given a reason of its own.
            if (exception.InnerException is AuthenticationException)
            {
                return $"The connection to {url.Host} is not trusted: its certificate does not come from a certificate authority this computer trusts. A proxy that inspects encrypted connections needs its root certificate installed on this computer; ask your IT for it, then try again.";
            }

            // The *root* cause — refused, timed out, reset — is what decides the fix, not the
            // wrapper around it.
            var cause = exception.GetBaseException();
            // Falls back to the wrapper's own message when it has no deeper cause.
            return $"Could not reach {url.Host}: {(cause is not null && !ReferenceEquals(cause, exception) ? cause.Message : exception.Message)}";
        }

        /// <summary>
        /// Explains a non-success answer, naming the fix when a proxy asks for its login.
        /// </summary>
        private static string Refused(Uri url, HttpStatusCode status, string? reason)
        {
            if (status == HttpStatusCode.ProxyAuthenticationRequired)
            {
                return $"The download from {url.Host} was refused by the proxy (407). Enter the proxy's login in Settings → Network → Proxy, then try again.";
            }

            // Trim drops the trailing space when no reason phrase was given, e.g. "502".
            var answer = $"{(int)status} {reason}".Trim();
            return $"The download from {url.Host} was refused ({answer}).";
        }

        public async ValueTask DisposeAsync()
        {
            // Cancelling first ends any copy or request in progress before the listener is closed
            // beneath it.
            await _stop.CancelAsync().ConfigureAwait(false);
            _listener.Stop();
            _listener.Close();
            // Awaited before the list is copied, so no answer can be added after the snapshot.
            await _serving.ConfigureAwait(false);
            Task[] answers;
            lock (_answering)
            {
                answers = [.. _answering];
            }

            // Answer tasks end normally for cancellation and tolerated failures, so this returns
            // once they have all finished.
            await Task.WhenAll(answers).ConfigureAwait(false);
            // Disposed last, after nothing is still reading its token.
            _stop.Dispose();
        }
    }
}
