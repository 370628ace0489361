using System.Threading.Tasks;

using BridaVan.DesignSystem.Components;

using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using static Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers;

namespace BridaVan.UI.Components.Settings;

/// <summary>
/// Settings > Access card: the signed-in user and a Log out action.
/// </summary>
public class SignedInCard : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthState { get; set; } = null!;

    /// <summary>
    /// Set only by the Log out button and cleared only by Cancel; confirming navigates away, so the
    /// dialog never needs to close itself.
    /// </summary>
    private bool _confirmLogout;
    private System.Security.Claims.ClaimsPrincipal? _user;
    private string? _email;

    override protected void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The card renders only once a user was captured in OnInitializedAsync; the confirm dialog
        // below renders regardless, held closed by _confirmLogout.
        if (_user != null) {
            __builder.OpenComponent<Section>(0);
            __builder.AddComponentParameter(1, "Title", "Signed in");
            __builder.AddAttribute(2, "ChildContent", (RenderFragment)(__builder2 =>
            {
            __builder2.OpenElement(3, "div");
            __builder2.AddAttribute(4, "class", "flex items-center justify-between gap-4");
            __builder2.OpenElement(5, "div");
            __builder2.AddAttribute(6, "class", "min-w-0");
            __builder2.OpenElement(7, "div");
            __builder2.AddAttribute(8, "class", "text-sm font-medium truncate");
            // Identity.Name can be null; AddContent then renders nothing and the email line still
            // shows.
            __builder2.AddContent(9, _user.Identity?.Name);
            __builder2.CloseElement();
            __builder2.AddMarkupContent(10, "\n                    ");
            __builder2.OpenElement(11, "div");
            __builder2.AddAttribute(12, "class", "text-xs text-muted-foreground break-all");
            __builder2.AddContent(13, _email);
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(14, "\n                ");
            __builder2.OpenComponent<BbButton>(15);
            __builder2.AddComponentParameter(16, "Variant", TypeCheck<ButtonVariant>(ButtonVariant.Outline));
            __builder2.AddComponentParameter(17, "Size", TypeCheck<ButtonSize>(ButtonSize.Sm));
            __builder2.AddComponentParameter(18, "Class", "shrink-0 text-destructive border-destructive/40 hover:text-destructive");
            __builder2.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create(this, (MouseEventArgs e) => _confirmLogout = true));
            __builder2.AddAttribute(20, "ChildContent", (RenderFragment)(__builder3 =>
            {
            __builder3.OpenComponent<LucideIcon>(21);
            __builder3.AddComponentParameter(22, "Name", "log-out");
            __builder3.AddComponentParameter(23, "Size", TypeCheck<int>(13));
            __builder3.AddComponentParameter(24, "Class", "mr-1.5");
            __builder3.CloseComponent();
            __builder3.AddMarkupContent(25, "\n                    Log out\n                ");
            }));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            }));
            __builder.CloseComponent();
        }
        __builder.OpenComponent<ConfirmDialog>(26);
        __builder.AddComponentParameter(27, "Open", TypeCheck<System.Boolean>(_confirmLogout));
        __builder.AddComponentParameter(28, "Title", "Log out?");
        __builder.AddComponentParameter(29, "Description", "This ends the session in BridaVan Desktop and in your browser. Signing in again asks for your credentials.");
        __builder.AddComponentParameter(30, "ConfirmText", "Log out");
        __builder.AddComponentParameter(31, "OnConfirm", EventCallback.Factory.Create(this, () =>
        {
            // The /Logout route handles ending the session; this component only confirms intent
            // and navigates there.
            Nav.NavigateTo("/Logout");
        }));
        __builder.AddComponentParameter(32, "OnCancel", EventCallback.Factory.Create(this, () => _confirmLogout = false));
        __builder.CloseComponent();
    }

    override protected async Task OnInitializedAsync()
    {
        // Awaited once at initialization, so a sign-out elsewhere does not hide the card until it
        // is created again.
        var state = await AuthState.GetAuthenticationStateAsync();
        // The email is read before the check so it is kept even when the user is not shown.
        _email = state.User.FindFirst("email")?.Value;
        // Both conditions are required: an authenticated principal without an "email" claim leaves
        // _user null and hides the card.
        if (state.User.Identity?.IsAuthenticated == true && _email != null)
        {
            _user = state.User;
        }
    }
}
