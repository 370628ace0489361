using BridaVan.App.Http;
using BridaVan.DesignSystem;
using BridaVan.Shared;
using BridaVan.Shared.Network;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.UI.Components.Settings;

/// <summary>
/// Proxy config form -- field bodies only; the embedder owns the heading/footer. When
/// <c>InlineActions</c> is true it also renders its OWN Save / Save-and-test buttons, so
/// Settings (inline buttons) and Onboarding (buttons hidden, the wizard's own button drives
/// Save) share the exact same form. The status and route lines always render (info tone,
/// StatusTone.Error when it is a problem).
/// </summary>
public partial class ProxySettingsForm : ComponentBase
{
    /// <summary>
    /// When true, renders the form's OWN “Save” and “Save & test connection” buttons. Defaults to
    /// <c>true</c>; an embedder with exactly one owned primary action turns this off and drives
    /// <c>SaveAsync</c> itself.
    /// </summary>
    [Parameter] public bool InlineActions { get; set; } = true;

    /// <summary>
    /// Invoked after a successful save — lets an embedder (Onboarding) decide when to proceed.
    /// </summary>
    [Parameter] public EventCallback OnSaved { get; set; }

    [Inject] private IServiceProvider Sp { get; set; } = default!;

    /// <summary>
    /// Resolved on every access rather than injected directly, because GetService returns null
    /// where the service is not registered and the form then renders nothing.
    /// </summary>
    private NetworkProxyService? Service => Sp.GetService<NetworkProxyService>();

    /// <summary>
    /// The settings the fields were last loaded from or saved as, so a save applies only the
    /// fields edited here and keeps what another save changed meanwhile.
    /// </summary>
    private ProxySettings? _original;
    private ProxyMode _mode;
    private bool _testing;
    private string? _status;
    private bool _statusIsError;
    private string? _routeInfo;

    protected override void OnInitialized()
    {
        if (Service is null)
        {
            return; // windows-only service not registered on this platform
        }

        var current = Service.Current;
        _original = current;
        _mode = current.Mode;
        // Migration: rows from before the field existed (never re-saved) may hold the old
        // Negotiate-as-default value, which used to launch the Windows sign-in window from
        // any connect — a blank credential then looks like "unauthorized". Map them to the
        // new default, which never prompts unless a proxy actually asks with NTLM/Kerberos.
        _authMode = current.AuthMode == ProxyAuthMode.WindowsIntegrated ? ProxyAuthMode.Auto : current.AuthMode;
        // Null fields from storage become empty strings so the inputs bind cleanly; Blank turns
        // them back into null when saving.
        _address = current.Address ?? "";
        _bypass = current.BypassList ?? "";
        _username = current.Username ?? "";
        _password = current.Password ?? "";
        UpdateRouteInfo();
    }

    // SelectChoice choices -- order is the dropdown order.
    private static readonly IReadOnlyList<Choice<ProxyMode>> ModeChoices =
    [
        new(ProxyMode.System, "Use system proxy (recommended)"),
        new(ProxyMode.Manual, "Manual proxy address"),
        new(ProxyMode.Direct, "No proxy (direct connection)"),
    ];

    // "Never authenticate" sends no Proxy-Auth header: the proxy can still authenticate at
    // the CONNECT tunnel (→ tunnel 407, shown). The old default, Negotiate, instead launched
    // the Windows sign-in window on every connect and — without a Windows-integrated cache —
    // looked like the proxy refused the credential ("unauthorized").
    private static readonly IReadOnlyList<Choice<ProxyAuthMode>> AuthChoices =
    [
        new(ProxyAuthMode.Auto, "Automatic (recommended)"),
        new(ProxyAuthMode.Credentials, "Username and password"),
        new(ProxyAuthMode.None, "Never authenticate"),
    ];

    /// <summary>
    /// Auth strategy is its own field now — default Automatic (Windows single sign-on),
    /// because a machine-wide "use Windows credentials" proxy setting leaves the field
    /// blank: an inherited default must never silently mean "send no credentials".
    /// The enum's 0 stays "Never authenticate" (see ProxyAuthMode).
    /// </summary>
    private ProxyAuthMode _authMode = ProxyAuthMode.Auto;
    private string _address = "";
    private string _bypass = "";
    private string _username = "";
    private string _password = "";

    /// <summary>
    /// Whitespace-only input is stored as null, anything else trimmed: "  host:3128 " becomes
    /// "host:3128", "   " becomes null.
    /// </summary>
    private static string? Blank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Saves and reports the outcome in-component ('Save & test' reads <c>_statusIsError</c>
    /// instead of going OK on a failed save).
    /// </summary>
    public async Task SaveAsync()
    {
        if (Service is null)
        {
            return;
        }

        // Manual mode needs an address; this check runs before anything is saved, so an invalid
        // form never replaces the stored settings.
        if (_mode == ProxyMode.Manual && string.IsNullOrWhiteSpace(_address))
        {
            _status = "A proxy address is required for a manual proxy.";
            _statusIsError = true;
            StateHasChanged();
            return;
        }

        try
        {
            var settings = new ProxySettings
            {
                Mode = _mode,
                Address = Blank(_address),
                BypassList = Blank(_bypass),
                AuthMode = _mode == ProxyMode.Direct ? ProxyAuthMode.None : _authMode,
                Username = Blank(_username),
                Password = _password.Length == 0 ? null : _password,
            };
            await Service.SaveAsync(settings, _original);
            // The form now shows what it saved, so its next save is measured against that.
            _original = settings;
            _status = "Saved — applies to new connections immediately.";
            _statusIsError = false;
            // The route line is refreshed only after a successful save, so it always describes
            // what is stored, not what is typed.
            UpdateRouteInfo();
            // OnSaved runs inside the try, so an exception from the embedder's handler that
            // Boundary tolerates is reported as a save failure.
            await OnSaved.InvokeAsync();
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            _status = $"Couldn't save proxy settings: {ex.Message}";
            _statusIsError = true;
        }

        // Called in both outcomes because SaveAsync may be invoked by an embedder outside a UI
        // event.
        StateHasChanged();
    }

    /// <summary>Save then probe <c>auth.bridavan.com</c> through the configured proxy.</summary>
    public async Task TestAsync()
    {
        // The _testing guard drops re-entrant clicks while a probe is in flight; it is cleared
        // only in the finally below.
        if (Service is null || _testing)
        {
            return;
        }

        await SaveAsync();
        // SaveAsync reports failure only through _statusIsError, so it is checked here; without
        // this a failed save would still run a probe against the old settings.
        if (_statusIsError)
        {
            return;
        }

        _testing = true;
        _status = "Testing connection…";
        StateHasChanged();
        try
        {
            // The 15-second timeout bounds how long the form shows "Testing…" when a proxy
            // swallows the request.
            using var http = AppHttp.Client().WithTimeout(TimeSpan.FromSeconds(15)).Build();
            using var response = await http.GetAsync("https://auth.bridavan.com/.well-known/openid-configuration");
            if (response.IsSuccessStatusCode)
            {
                _status = "Connection OK — BridaVan services are reachable with these settings.";
                _statusIsError = false;
            }
            else
            {
                // HTTP error responses are not exceptions -- explain them here.
                HttpErrorExplainer.Explanation? explain = HttpErrorExplainer.TryExplain(response.StatusCode, authenticationFailed: false);
                // A status without an explanation still shows both code and name, for example
                // "HTTP 502 BadGateway."
                _status = explain is null
                    ? $"Unexpected response: HTTP {(int)response.StatusCode} {response.StatusCode}."
                    : $"{explain.Title} {explain.Advice}";
                _statusIsError = true;
            }
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // HttpClient's exceptions usually hide the real cause (e.g. a 407) in an inner
            // exception -- flatten the chain so the known-markers see it, and explain when we can.
            string flattened = FlattenMessages(ex);
            HttpErrorExplainer.Explanation? explain = HttpErrorExplainer.TryExplain(flattened);
            _status = explain is null ? flattened : $"{explain.Title} {explain.Advice}";
            _statusIsError = true;
        }
        finally
        {
            _testing = false;
            StateHasChanged();
        }
    }

    // "A — B — C" over the whole exception chain — without this a wrapped HttpRequestException
    // (like Blazor's "An error occurred while fetching login metadata") hides the actual cause
    // (e.g. a 407) in InnerException, which the known-markers wouldn't see.
    private static string FlattenMessages(Exception ex)
    {
        var parts = new List<string>();
        // Walks InnerException to the end, so for outer "A" wrapping "B" the result is "A — B",
        // and the innermost cause is always included.
        for (Exception? cur = ex; cur is not null; cur = cur.InnerException)
        {
            parts.Add(cur.Message);
        }

        return string.Join(" — ", parts);
    }

    private void UpdateRouteInfo()
    {
        try
        {
            // Route resolution errors only hide the route line; they must never break
            // initialisation or a save.
            var proxy = NetworkProxyService.ResolveProxyFor(new Uri("https://auth.bridavan.com"));
            _routeInfo = proxy is null
                ? "auth.bridavan.com is currently reached directly (no proxy)."
                : $"auth.bridavan.com is currently routed via {proxy}.";
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            _routeInfo = null;
        }
    }
}
