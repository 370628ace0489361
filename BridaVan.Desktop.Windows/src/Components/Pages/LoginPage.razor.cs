using BridaVan.Desktop.Core.Auth;
using BridaVan.Desktop.Windows.Auth;
using BridaVan.DesignSystem.Components;
using BridaVan.Shared.Network;
using BridaVan.UI.Components.Settings;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.Desktop.Windows.Components.Pages;

[AllowAnonymous]
[Route("/Login")]
[Layout(typeof(BridaVan.TestCenter.Components.Layout.WelcomeLayout))]
public class LoginPage : ComponentBase
{
    private bool _isLoggingIn;
    private bool _autoLoginFired;
    private bool _showNetworkSettings;
    private string? _errorMessage;
    private HttpErrorExplainer.Explanation? _errorExplanation;
    private CancellationTokenSource? _loginCts;

    [SupplyParameterFromQuery]
    public bool AutoLogin { get; set; }

    [SupplyParameterFromQuery]
    public bool SignUp { get; set; }

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private DesktopAuthService AuthService { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CenteredStage>(0);
        builder.AddComponentParameter(1, "Logo", true);
        builder.AddComponentParameter(2, "Title", "BridaVan Desktop");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)BuildStageContent);
        builder.CloseComponent();
    }

    private void BuildStageContent(RenderTreeBuilder builder)
    {
        if (_isLoggingIn)
        {
            builder.AddMarkupContent(4, "<p class=\"text-sm text-muted-foreground text-center\">\n                Waiting for sign-in in your browser...\n            </p>\n            ");
            builder.OpenComponent<BbButton>(5);
            builder.AddComponentParameter(6, "Variant", ButtonVariant.Outline);
            builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleCancel));
            builder.AddComponentParameter(8, "Class", "w-full");
            builder.AddAttribute(9, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<LucideIcon>(10);
                content.AddComponentParameter(11, "Name", "x");
                content.AddComponentParameter(12, "Size", 16);
                content.AddComponentParameter(13, "Class", "mr-2");
                content.CloseComponent();
                content.AddMarkupContent(14, "\n                Cancel\n            ");
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(15, "\n            ");
            builder.AddMarkupContent(16, "<p class=\"text-xs text-muted-foreground text-center\">\n                A browser window has been opened. Complete the login there and this page will update automatically.\n            </p>");
        }
        else
        {
            builder.AddMarkupContent(17, "<p class=\"text-sm text-muted-foreground text-center\">\n                Sign in with your BridaVan account to access your workspaces and tasks.\n            </p>\n            ");
            builder.OpenComponent<BbButton>(18);
            builder.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleLoginAsync));
            builder.AddComponentParameter(20, "Class", "w-full");
            builder.AddAttribute(21, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<LucideIcon>(22);
                content.AddComponentParameter(23, "Name", "log-in");
                content.AddComponentParameter(24, "Size", 16);
                content.AddComponentParameter(25, "Class", "mr-2");
                content.CloseComponent();
                content.AddMarkupContent(26, "\n                Sign In\n            ");
            }));
            builder.CloseComponent();
            builder.OpenComponent<TextLink>(27);
            builder.AddComponentParameter(28, "Href", "/welcome");
            builder.AddComponentParameter(29, "Icon", "arrow-left");
            builder.AddComponentParameter(30, "Tone", BridaVan.DesignSystem.TextLinkTone.Muted);
            builder.AddComponentParameter(31, "Class", "text-xs");
            builder.AddAttribute(32, "ChildContent", (RenderFragment)(content => content.AddContent(33, "Back to all sign-in options")));
            builder.CloseComponent();
        }

        if (_errorMessage is not null)
        {
            builder.OpenComponent<BbAlert>(34);
            builder.AddComponentParameter(35, "Variant", AlertVariant.Warning);
            builder.AddComponentParameter(36, "Class", "w-full");
            builder.AddAttribute(37, "ChildContent", (RenderFragment)BuildErrorContent);
            builder.CloseComponent();
        }

        builder.OpenElement(54, "button");
        builder.AddAttribute(55, "type", "button");
        builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showNetworkSettings = !_showNetworkSettings));
        builder.AddAttribute(57, "class", "text-xs text-muted-foreground underline underline-offset-2 hover:text-foreground cursor-pointer transition-colors");
        builder.AddMarkupContent(58, "\n            Network settings\n        ");
        builder.CloseElement();

        if (_showNetworkSettings)
        {
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "bridavan-disclosure-body w-full");
            builder.OpenComponent<ProxySettingsForm>(61);
            builder.AddComponentParameter(62, "OnSaved", EventCallback.Factory.Create(this, HandleProxySaved));
            builder.CloseComponent();
            builder.CloseElement();
        }
    }

    private void BuildErrorContent(RenderTreeBuilder builder)
    {
        var explanation = _errorExplanation;
        if (explanation is not null)
        {
            builder.OpenComponent<BbAlertTitle>(38);
            builder.AddAttribute(39, "ChildContent", (RenderFragment)(content => content.AddContent(40, explanation.Title)));
            builder.CloseComponent();
            builder.AddMarkupContent(41, "\n                    ");
            builder.OpenComponent<BbAlertDescription>(42);
            builder.AddComponentParameter(43, "Class", "space-y-1.5");
            builder.AddAttribute(44, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(45, "p");
                content.AddContent(46, explanation.Advice);
                content.CloseElement();
                content.AddMarkupContent(47, "\n                        ");
                content.OpenElement(48, "p");
                content.AddAttribute(49, "class", "text-xs break-words");
                content.AddContent(50, _errorMessage);
                content.CloseElement();
            }));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<BbAlertDescription>(51);
        builder.AddAttribute(52, "ChildContent", (RenderFragment)(content => content.AddContent(53, _errorMessage)));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        if (AuthService.IsAuthenticated)
        {
            Navigation.NavigateTo("/", forceLoad: false);
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The browser flow starts at most once per page instance and only after the first render,
        // so the waiting state can show.
        if (!firstRender || !AutoLogin || _autoLoginFired) return;

        _autoLoginFired = true;
        await AuthorizeAsync(SignUp);
    }

    private Task HandleLoginAsync() => AuthorizeAsync(signUp: false);

    private async Task AuthorizeAsync(bool signUp)
    {
        // A second click while the browser flow is open is ignored, so only one flow and one
        // CancellationTokenSource exist at a time.
        if (_isLoggingIn) return;

        _isLoggingIn = true;
        _errorMessage = null;
        _errorExplanation = null;
        _loginCts = new CancellationTokenSource();
        // Renders the waiting view with its Cancel button before awaiting the browser, which can
        // take minutes.
        StateHasChanged();

        var result = signUp ? await AuthService.SignUpAsync(_loginCts.Token) : await AuthService.LoginAsync(_loginCts.Token);

        // Reset before the result is inspected, so every outcome, including cancel, returns to the
        // idle view.
        _isLoggingIn = false;
        _loginCts.Dispose();
        _loginCts = null;

        if (result.Success)
        {
            // The user finished in the browser, so the app window is raised before leaving the
            // page.
            WindowHelper.BringToFront();
            Navigation.NavigateTo("/", forceLoad: false);
        }
        else if (result.Error is not null)
        {
            _errorMessage = result.Error;
            _errorExplanation = HttpErrorExplainer.TryExplain(result.Error);
            // A recognised network error opens the proxy form, since a proxy setting is a likely
            // cause.
            if (_errorExplanation is not null)
                _showNetworkSettings = true;
            StateHasChanged();
        }
        else
        {
            // Cancelled — no error; return to the idle state.
            StateHasChanged();
        }
    }

    /// <summary>
    /// Does nothing when no flow is running, because _loginCts is null then.
    /// </summary>
    private void HandleCancel() => _loginCts?.Cancel();

    private void HandleProxySaved()
    {
        // Clears the old error, since it may not apply under the new proxy settings; the user
        // signs in again by hand.
        _errorMessage = null;
        _errorExplanation = null;
        StateHasChanged();
    }
}
