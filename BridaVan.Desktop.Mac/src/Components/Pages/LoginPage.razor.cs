using BridaVan.Desktop.Core.Auth;
using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Desktop.Mac.Auth;
using BridaVan.Shared.Network;
using BridaVan.TestCenter.Components.Layout;
using BridaVan.UI.Components.Settings;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.Desktop.Mac.Components.Pages;

/// <summary>
/// Login page: signs in (or signs up) through the system browser. Supports
/// auto-start via query parameters, a Cancel button while waiting, and network
/// settings that open automatically when an error can be explained.
/// </summary>
[Route("/Login")]
[AllowAnonymous]
[Layout(typeof(WelcomeLayout))]
public class LoginPage : ComponentBase
{
    /// <summary>
    /// Services are injected by the renderer before OnInitialized runs, so the null-forgiving
    /// defaults are never read.
    /// </summary>
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private DesktopAuthService AuthService { get; set; } = default!;

    /// <summary>
    /// Bound from the query string, for example /Login?AutoLogin=true&amp;SignUp=true starts a
    /// sign-up as soon as the page renders.
    /// </summary>
    [SupplyParameterFromQuery]
    public bool AutoLogin { get; set; }

    [SupplyParameterFromQuery]
    public bool SignUp { get; set; }

    private bool _isLoggingIn;
    /// <summary>
    /// Guards against a second automatic attempt if the first render is ever reported again for
    /// this instance.
    /// </summary>
    private bool _autoLoginFired;
    private bool _showNetworkSettings;
    private string? _errorMessage;
    private HttpErrorExplainer.Explanation? _errorExplanation;
    /// <summary>
    /// Non-null only while a browser sign-in is pending; Cancel uses it, and it is disposed and
    /// cleared once the attempt returns.
    /// </summary>
    private CancellationTokenSource? _loginCts;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<CenteredStage>(0);
        __builder.AddComponentParameter(1, "Logo", true);
        __builder.AddComponentParameter(2, "Title", "BridaVan Desktop");
        __builder.AddAttribute(3, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder2) =>
        {
            // While a sign-in is pending only Cancel is offered, so a second attempt cannot be
            // started from the UI.
            if (_isLoggingIn)
            {
                __builder2.AddMarkupContent(4, "<p class=\"text-sm text-muted-foreground text-center\">\n                Waiting for sign-in in your browser...\n            </p>\n            ");
                __builder2.OpenComponent<BbButton>(5);
                __builder2.AddComponentParameter(6, "Variant", ButtonVariant.Outline);
                __builder2.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleCancel));
                __builder2.AddComponentParameter(8, "Class", "w-full");
                __builder2.AddAttribute(9, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder3) =>
                {
                    __builder3.OpenComponent<LucideIcon>(10);
                    __builder3.AddComponentParameter(11, "Name", "x");
                    __builder3.AddComponentParameter(12, "Size", 16);
                    __builder3.AddComponentParameter(13, "Class", "mr-2");
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(14, "\n                Cancel\n            ");
                }));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(15, "\n            ");
                __builder2.AddMarkupContent(16, "<p class=\"text-xs text-muted-foreground text-center\">\n                A browser window has been opened. Complete the login there and this page will update automatically.\n            </p>");
            }
            else
            {
                __builder2.AddMarkupContent(17, "<p class=\"text-sm text-muted-foreground text-center\">\n                Sign in with your BridaVan account to access your workspaces and tasks.\n            </p>\n            ");
                __builder2.OpenComponent<BbButton>(18);
                __builder2.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleLoginAsync));
                __builder2.AddComponentParameter(20, "Class", "w-full");
                __builder2.AddAttribute(21, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder3) =>
                {
                    __builder3.OpenComponent<LucideIcon>(22);
                    __builder3.AddComponentParameter(23, "Name", "log-in");
                    __builder3.AddComponentParameter(24, "Size", 16);
                    __builder3.AddComponentParameter(25, "Class", "mr-2");
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(26, "\n                Sign In\n            ");
                }));
                __builder2.CloseComponent();
                __builder2.OpenComponent<TextLink>(27);
                __builder2.AddComponentParameter(28, "Href", "/welcome");
                __builder2.AddComponentParameter(29, "Icon", "arrow-left");
                __builder2.AddComponentParameter(30, "Tone", TextLinkTone.Muted);
                __builder2.AddComponentParameter(31, "Class", "text-xs");
                __builder2.AddAttribute(32, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder3) =>
                {
                    __builder3.AddContent(33, "Back to all sign-in options");
                }));
                __builder2.CloseComponent();
            }

            if (_errorMessage is not null)
            {
                __builder2.OpenComponent<BbAlert>(34);
                __builder2.AddComponentParameter(35, "Variant", AlertVariant.Danger);
                __builder2.AddComponentParameter(36, "Class", "w-full");
                __builder2.AddAttribute(37, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder3) =>
                {
                    // With an explanation, the title and advice come first and the raw error text
                    // follows in small print; otherwise only the raw text is shown.
                    if (_errorExplanation is not null)
                    {
                        __builder3.OpenComponent<BbAlertTitle>(38);
                        __builder3.AddAttribute(39, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder4) =>
                        {
                            __builder4.AddContent(40, _errorExplanation!.Title);
                        }));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(41, "\n                    ");
                        __builder3.OpenComponent<BbAlertDescription>(42);
                        __builder3.AddComponentParameter(43, "Class", "space-y-1.5");
                        __builder3.AddAttribute(44, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder4) =>
                        {
                            __builder4.OpenElement(45, "p");
                            __builder4.AddContent(46, _errorExplanation!.Advice);
                            __builder4.CloseElement();
                            __builder4.AddMarkupContent(47, "\n                        ");
                            __builder4.OpenElement(48, "p");
                            __builder4.AddAttribute(49, "class", "text-xs break-words");
                            __builder4.AddContent(50, _errorMessage);
                            __builder4.CloseElement();
                        }));
                        __builder3.CloseComponent();
                        // Returns from the fragment lambda only, so the plain description below is
                        // skipped and the rest of the page still renders.
                        return;
                    }

                    __builder3.OpenComponent<BbAlertDescription>(51);
                    __builder3.AddAttribute(52, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder4) =>
                    {
                        __builder4.AddContent(53, _errorMessage);
                    }));
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
            }

            __builder2.OpenElement(54, "button");
            __builder2.AddAttribute(55, "type", "button");
            // The toggle is local state; the event callback re-renders the component after the
            // click.
            __builder2.AddAttribute<MouseEventArgs>(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                _showNetworkSettings = !_showNetworkSettings;
            }));
            __builder2.AddAttribute(57, "class", "text-xs text-muted-foreground underline underline-offset-2 hover:text-foreground cursor-pointer transition-colors");
            __builder2.AddMarkupContent(58, "\n            Network settings\n        ");
            __builder2.CloseElement();

            // Opened by the toggle or automatically when an error has a network explanation.
            if (_showNetworkSettings)
            {
                __builder2.OpenElement(59, "div");
                __builder2.AddAttribute(60, "class", "bridavan-disclosure-body w-full");
                __builder2.OpenComponent<ProxySettingsForm>(61);
                // Saving proxy settings clears the error shown, because the old message may no
                // longer apply.
                __builder2.AddComponentParameter(62, "OnSaved", EventCallback.Factory.Create(this, HandleProxySaved));
                __builder2.CloseComponent();
                __builder2.CloseElement();
            }
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// An already signed-in user never sees this page and is sent straight to home.
    /// </summary>
    protected override void OnInitialized()
    {
        if (AuthService.IsAuthenticated)
        {
            Navigation.NavigateTo("/", forceLoad: false);
        }
    }

    /// <summary>
    /// Auto-login waits until after the first render so the waiting message and Cancel button can
    /// appear while the browser is open.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
        {
            return;
        }

        if (!AutoLogin)
        {
            return;
        }

        if (_autoLoginFired)
        {
            return;
        }

        _autoLoginFired = true;
        // SignUp only matters on the automatic path; the Sign In button always passes false.
        await AuthorizeAsync(signUp: SignUp);
    }

    /// <summary>
    /// Manual button path; it always logs in and never signs up.
    /// </summary>
    private Task HandleLoginAsync() => AuthorizeAsync(signUp: false);

    private async Task AuthorizeAsync(bool signUp)
    {
        // Drops re-entrant calls, such as a click landing while the auto-login is still running.
        if (_isLoggingIn)
        {
            return;
        }

        _isLoggingIn = true;
        _errorMessage = null;
        _errorExplanation = null;
        _loginCts = new CancellationTokenSource();
        // Re-render now so the waiting view shows before the awaited browser flow blocks this
        // method.
        StateHasChanged();

        var result = signUp
            ? await AuthService.SignUpAsync(_loginCts.Token)
            : await AuthService.LoginAsync(_loginCts.Token);

        // State is reset before the result is checked, so success, error and cancellation all
        // leave the page idle.
        _isLoggingIn = false;
        _loginCts.Dispose();
        _loginCts = null;

        if (result.Success)
        {
            // Bring focus back to the app window after the browser sign-in.
            MacWindowHelper.BringToFront();
            Navigation.NavigateTo("/", forceLoad: false);
        }
        else if (result.Error is not null)
        {
            _errorMessage = result.Error;
            // Explanation is optional; when one is found, network settings are opened too, since
            // the failure can likely be fixed there.
            _errorExplanation = HttpErrorExplainer.TryExplain(result.Error);
            if (_errorExplanation is not null)
            {
                _showNetworkSettings = true;
            }
            StateHasChanged();
        }
        else
        {
            StateHasChanged();
        }
    }

    /// <summary>
    /// Only signals the token; AuthorizeAsync still finishes and resets the page state itself.
    /// </summary>
    private void HandleCancel()
    {
        _loginCts?.Cancel();
    }

    private void HandleProxySaved()
    {
        _errorMessage = null;
        _errorExplanation = null;
        StateHasChanged();
    }
}
