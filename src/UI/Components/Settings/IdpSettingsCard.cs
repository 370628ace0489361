namespace BridaVan.UI.Components.Settings;

using BridaVan.Devices.Declarations.Setup;
using BridaVan.DeviceManagement.Provisioning.Idp;
using BridaVan.Devices.Materialization.Idp;
using BridaVan.Devices.Services;
using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Shared;
using BridaVan.Shared.Auth;

using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

using System;
using System.Threading.Tasks;

// The IDP (Remote VM) key, as one settings section. IDP access is BridaVan's alone, so the section
// stays out of sight for everyone else; the key itself is stored encrypted by the device layer.
public class IdpSettingsCard : ComponentBase
{
    [Inject]
    private AuthenticationStateProvider AuthState { get; set; } = null!;

    [Inject]
    private IServiceProvider Sp { get; set; } = null!;

    private string _key = "";
    private string _endpoint = "";
    private bool _hasKey;
    private bool _saving;
    private string? _message;
    private bool _idpAllowed;
    private string? _inUse; // the endpoint sent now
    private string? _configured; // the override set in this panel, or null for the default
    private bool _confirmRemove;

    // The IDP credentials service. Null where it isn't registered, and then the whole section hides.
    private IIdpCredentials? _creds => Sp.GetService<IIdpCredentials>();

    private string? _console => _creds?.ConsoleUrl;

    // Whether the displayed endpoint differs from the saved override.
    private bool EndpointChanged => !string.Equals(Blank(_endpoint), _configured, StringComparison.OrdinalIgnoreCase);

    // Whether the saved override differs from what is sent now — a restart applies it.
    private bool RestartPending =>
        !string.Equals(_configured ?? _creds?.DefaultEndpoint, _inUse, StringComparison.OrdinalIgnoreCase);

    protected override async Task OnInitializedAsync()
    {
        var auth = await AuthState.GetAuthenticationStateAsync();
        // Only staff pass this check; everyone else gets no IDP section, though the confirm dialog
        // below is still rendered closed.
        this._idpAllowed = BridaVanEmployee.Is(auth.User);

        // Without the credentials service the section never renders, so no endpoint or key state
        // is loaded.
        if (this._creds is null)
        {
            return;
        }

        // The endpoint in use and the saved override are read separately because a saved change
        // only takes effect after a restart; RestartPending compares the two.
        this._inUse = await this._creds.GetEndpointAsync();
        this._configured = await this._creds.GetConfiguredEndpointAsync();
        // An empty box stands for "no override", matching how Blank turns empty input back into
        // null on save.
        this._endpoint = this._configured ?? "";
        try
        {
            // A failing key read still leaves the endpoint fields filled; the error shows as the
            // message and _hasKey stays false.
            this._hasKey = (await this._creds.GetApiKeyAsync())?.Length > 0;
        }
        catch (IdpApiException ex)
        {
            this._message = ex.Message;
        }
    }

    private static string? Blank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim().TrimEnd('/');

    private async Task SaveEndpointAsync()
    {
        if (this._creds is null)
        {
            return;
        }

        this._saving = true;
        this._message = null;
        try
        {
            // Passing null clears the override so the build's default applies.
            await this._creds.SetEndpointAsync(Blank(this._endpoint));
            // Read back rather than reused from the input, so the box shows exactly what was
            // stored.
            this._configured = await this._creds.GetConfiguredEndpointAsync();
            this._endpoint = this._configured ?? "";
            // The key is re-read because saving a new endpoint can remove a key entered for the
            // old one, as the field description tells the user.
            this._hasKey = (await this._creds.GetApiKeyAsync())?.Length > 0;
            this._message = "Endpoint saved.";
        }
        catch (Exception ex) when (BridaVan.Shared.Boundary.Tolerates(ex))
        {
            this._message = ex.Message;
        }
        finally
        {
            // Cleared in finally so the buttons re-enable even after a failure.
            this._saving = false;
        }

        // The saved endpoint changes the access check; force it now.
        await this.ReadAccessAsync();
    }

    private async Task SaveAsync()
    {
        // Whitespace-only input is ignored; the Save button is disabled for it too.
        if (this._creds is null || string.IsNullOrWhiteSpace(this._key))
        {
            return;
        }

        this._saving = true;
        this._message = null;
        try
        {
            // The key is trimmed, so pasted surrounding spaces or newlines are never stored.
            await this._creds.SetApiKeyAsync(this._key.Trim());
            this._hasKey = true;
            // The entry box is emptied after saving, so the secret does not stay in component
            // state.
            this._key = "";
            this._message = "Saved.";
        }
        catch (Exception ex) when (BridaVan.Shared.Boundary.Tolerates(ex))
        {
            this._message = ex.Message;
        }
        finally
        {
            this._saving = false;
        }

        // The key and the endpoint decide IDP readiness together — recheck now.
        await this.ReadAccessAsync();
    }

    private async Task RemoveConfirmedAsync()
    {
        // The dialog is closed before removal starts, so it cannot stay open across a failure.
        this._confirmRemove = false;
        await this.RemoveAsync();
    }

    private async Task RemoveAsync()
    {
        if (this._creds is null)
        {
            return;
        }

        // Unlike the save paths, _saving is not set here.
        try
        {
            await this._creds.ClearApiKeyAsync();
            this._hasKey = false;
            this._message = "Removed.";
        }
        catch (Exception ex) when (BridaVan.Shared.Boundary.Tolerates(ex))
        {
            this._message = ex.Message;
        }

        // Runs whether or not removal succeeded, so readiness reflects the actual stored state.
        await this.ReadAccessAsync();
    }

    // Forces a fresh IDP access check so readiness follows this panel right away.
    private async Task ReadAccessAsync()
    {
        // "idp-access" must match the name the setup check is registered under; if it is not
        // found, nothing is rechecked.
        var access = this.Sp.GetService<SetupService>()?.Find("idp-access");
        if (access is not null)
        {
            await access.RecheckAsync();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Both conditions are needed: the section is for staff only and needs the credentials
        // service.
        if (this._idpAllowed && this._creds is not null)
        {
            __builder.OpenComponent<Section>(0);
            __builder.AddComponentParameter(1, nameof(Section.Title), (object?)"IDP (Remote VM)");
            __builder.AddComponentParameter(2, "ChildContent", new RenderFragment(__builder2 =>
            {
                __builder2.OpenElement(3, "div");
                __builder2.AddAttribute(4, "class", "flex items-center gap-2 text-xs text-muted-foreground");
                __builder2.AddMarkupContent(5, "<span>In use</span>\n                ");
                __builder2.OpenElement(6, "span");
                __builder2.AddAttribute(7, "class", "font-mono");
                __builder2.AddContent(8, this._inUse ?? "none");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(9, "\n                ");
                __builder2.OpenElement(10, "span");
                __builder2.AddAttribute(11, "class", "ml-auto");
                __builder2.OpenComponent<StatusMarker>(12);
                // Tone and label follow only whether a key is stored, not whether the endpoint
                // accepts it.
                __builder2.AddComponentParameter(13, nameof(StatusMarker.Tone), (object?)(this._hasKey ? StatusTone.Ready : StatusTone.Muted));
                __builder2.AddComponentParameter(14, nameof(StatusMarker.Label), (object?)(this._hasKey ? "Connected" : "No API key"));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(15, "\n\n            ");
                __builder2.OpenComponent<BbField>(16);
                __builder2.AddComponentParameter(17, "ChildContent", new RenderFragment(__builder3 =>
                {
                    __builder3.OpenComponent<BbFieldLabel>(18);
                    __builder3.AddComponentParameter(19, "For", (object?)"idp-endpoint");
                    __builder3.AddComponentParameter(20, "ChildContent", new RenderFragment(__builder4 =>
                    {
                        __builder4.AddContent(21, "Endpoint");
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(22, "\n                ");
                    __builder3.OpenComponent<CodeInput>(23);
                    __builder3.AddComponentParameter(24, nameof(CodeInput.Id), (object?)"idp-endpoint");
                    __builder3.AddComponentParameter(25, nameof(CodeInput.Type), (object?)InputType.Url);
                    __builder3.AddComponentParameter(26, nameof(CodeInput.UpdateTiming), (object?)UpdateTiming.OnInput);
                    __builder3.AddComponentParameter(27, "data-field", (object?)"idp-endpoint");
                    // With no build default, the placeholder shows an example address instead.
                    __builder3.AddComponentParameter(28, nameof(CodeInput.Placeholder), (object?)(this._creds.DefaultEndpoint ?? "https://idp.example/api"));
                    __builder3.AddComponentParameter(29, nameof(CodeInput.Value), (object?)this._endpoint);
                    __builder3.AddComponentParameter(30, nameof(CodeInput.ValueChanged), EventCallback.Factory.Create<string>(this, __value => this._endpoint = __value));
                    __builder3.AddComponentParameter(31, nameof(CodeInput.ValueExpression), (System.Linq.Expressions.Expression<Func<string>>)(() => this._endpoint));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(32, "\n                ");
                    __builder3.OpenComponent<BbFieldDescription>(33);
                    __builder3.AddComponentParameter(34, "ChildContent", new RenderFragment(__builder4 =>
                    {
                        __builder4.AddMarkupContent(35, "\n                    Empty uses this build's endpoint. A changed endpoint applies after a restart, and a key entered for the old one is removed.\n                ");
                    }));
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(36, "\n            ");
                __builder2.OpenElement(37, "div");
                __builder2.AddAttribute(38, "class", "flex items-center gap-2");
                __builder2.OpenComponent<BbButton>(39);
                __builder2.AddComponentParameter(40, nameof(BbButton.Variant), (object?)ButtonVariant.Outline);
                __builder2.AddComponentParameter(41, nameof(BbButton.Size), (object?)ButtonSize.Sm);
                // Disabled unless the normalised input differs from the saved override, ignoring
                // case and trailing slashes.
                __builder2.AddComponentParameter(42, nameof(BbButton.Disabled), (object?)(this._saving || !this.EndpointChanged));
                __builder2.AddComponentParameter(43, nameof(BbButton.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, this.SaveEndpointAsync));
                __builder2.AddComponentParameter(44, "ChildContent", new RenderFragment(__builder3 =>
                {
                    __builder3.AddContent(45, "Save endpoint");
                }));
                __builder2.CloseComponent();
                // Shown while the override, or the default when there is none, differs from the
                // endpoint in use.
                if (this.RestartPending)
                {
                    __builder2.OpenElement(46, "span");
                    __builder2.AddAttribute(47, "class", "text-xs text-muted-foreground");
                    __builder2.AddContent(48, "Restart BridaVan Desktop to use ");
                    __builder2.AddContent(49, this._configured ?? this._creds.DefaultEndpoint ?? "the build's endpoint");
                    __builder2.AddContent(50, ".");
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.AddMarkupContent(51, "\n\n            ");
                __builder2.OpenComponent<BbField>(52);
                __builder2.AddComponentParameter(53, "ChildContent", new RenderFragment(__builder3 =>
                {
                    __builder3.OpenComponent<BbFieldLabel>(54);
                    __builder3.AddComponentParameter(55, "For", (object?)"idp-key");
                    __builder3.AddComponentParameter(56, "ChildContent", new RenderFragment(__builder4 =>
                    {
                        __builder4.AddContent(57, "API key");
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(58, "\n                ");
                    __builder3.OpenComponent<CodeInput>(59);
                    __builder3.AddComponentParameter(60, nameof(CodeInput.Id), (object?)"idp-key");
                    __builder3.AddComponentParameter(61, nameof(CodeInput.Type), (object?)InputType.Password);
                    __builder3.AddComponentParameter(62, nameof(CodeInput.UpdateTiming), (object?)UpdateTiming.OnInput);
                    // A stored key is never read back into the box; the placeholder only says one
                    // exists.
                    __builder3.AddComponentParameter(63, nameof(CodeInput.Placeholder), (object?)(this._hasKey ? "•••••••• (stored) — paste a new key to replace" : "paste your IDP API key"));
                    __builder3.AddComponentParameter(64, nameof(CodeInput.Value), (object?)this._key);
                    __builder3.AddComponentParameter(65, nameof(CodeInput.ValueChanged), EventCallback.Factory.Create<string>(this, __value => this._key = __value));
                    __builder3.AddComponentParameter(66, nameof(CodeInput.ValueExpression), (System.Linq.Expressions.Expression<Func<string>>)(() => this._key));
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(67, "\n\n            ");
                __builder2.OpenElement(68, "div");
                __builder2.AddAttribute(69, "class", "flex items-center gap-2");
                __builder2.OpenComponent<BbButton>(70);
                __builder2.AddComponentParameter(71, nameof(BbButton.Variant), (object?)ButtonVariant.Default);
                __builder2.AddComponentParameter(72, nameof(BbButton.Size), (object?)ButtonSize.Sm);
                __builder2.AddComponentParameter(73, nameof(BbButton.Disabled), (object?)(this._saving || string.IsNullOrWhiteSpace(this._key)));
                __builder2.AddComponentParameter(74, nameof(BbButton.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, this.SaveAsync));
                __builder2.AddComponentParameter(75, "ChildContent", new RenderFragment(__builder3 =>
                {
                    __builder3.OpenComponent<LucideIcon>(76);
                    __builder3.AddComponentParameter(77, "Name", (object?)"check");
                    __builder3.AddComponentParameter(78, "Size", (object?)13);
                    __builder3.AddComponentParameter(79, "Class", (object?)"mr-1.5");
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(80, " Save\n                ");
                }));
                __builder2.CloseComponent();
                // Remove opens the confirm dialog first; the actual deletion runs only from
                // OnConfirm.
                if (this._hasKey)
                {
                    __builder2.OpenComponent<BbButton>(81);
                    __builder2.AddComponentParameter(82, nameof(BbButton.Variant), (object?)ButtonVariant.Outline);
                    __builder2.AddComponentParameter(83, nameof(BbButton.Size), (object?)ButtonSize.Sm);
                    __builder2.AddComponentParameter(84, nameof(BbButton.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, () => this._confirmRemove = true));
                    __builder2.AddComponentParameter(85, "ChildContent", new RenderFragment(__builder3 =>
                    {
                        __builder3.AddContent(86, "Remove");
                    }));
                    __builder2.CloseComponent();
                }
                if (this._message is not null)
                {
                    __builder2.OpenElement(87, "span");
                    __builder2.AddAttribute(88, "class", "text-xs text-muted-foreground");
                    __builder2.AddContent(89, this._message);
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.AddMarkupContent(90, "\n\n            ");
                __builder2.OpenElement(91, "p");
                __builder2.AddAttribute(92, "class", "text-xs text-muted-foreground");
                __builder2.AddMarkupContent(93, "\n                Generate a key in the IDP console under ");
                __builder2.AddMarkupContent(94, "<span class=\"font-medium\">API Keys</span>");
                // The dash only appears when a console link follows it.
                __builder2.AddContent(95, this._console is null ? "" : " —");
                if (this._console is not null)
                {
                    __builder2.OpenComponent<TextLink>(96);
                    __builder2.AddComponentParameter(97, nameof(TextLink.Href), (object?)this._console);
                    __builder2.AddComponentParameter(98, nameof(TextLink.External), (object?)true);
                    __builder2.AddComponentParameter(99, "ChildContent", new RenderFragment(__builder3 =>
                    {
                        __builder3.AddContent(100, "open IDP");
                    }));
                    __builder2.CloseComponent();
                }
                __builder2.AddMarkupContent(101, ".\n                It's stored encrypted on this machine and sent as ");
                __builder2.AddMarkupContent(102, "<span class=\"font-mono\">X-API-KEY</span>.\n            ");
                __builder2.CloseElement();
            }));
            __builder.CloseComponent();
        }

        // Rendered outside the gated section so the Open parameter alone controls it; it stays
        // closed unless Remove set _confirmRemove.
        __builder.OpenComponent<ConfirmDialog>(103);
        __builder.AddComponentParameter(104, nameof(ConfirmDialog.Open), (object?)this._confirmRemove);
        __builder.AddComponentParameter(105, nameof(ConfirmDialog.Title), (object?)"Remove the IDP API key?");
        __builder.AddComponentParameter(106, nameof(ConfirmDialog.Description), (object?)"It is deleted from this computer. Remote VM devices cannot be provisioned until a key is saved again.");
        __builder.AddComponentParameter(107, nameof(ConfirmDialog.ConfirmText), (object?)"Remove key");
        __builder.AddComponentParameter(108, nameof(ConfirmDialog.BusyText), (object?)"Removing…");
        __builder.AddComponentParameter(109, nameof(ConfirmDialog.Destructive), (object?)true);
        __builder.AddComponentParameter(110, nameof(ConfirmDialog.Irreversible), (object?)true);
        __builder.AddComponentParameter(111, nameof(ConfirmDialog.OnConfirm), EventCallback.Factory.Create(this, this.RemoveConfirmedAsync));
        __builder.AddComponentParameter(112, nameof(ConfirmDialog.OnCancel), EventCallback.Factory.Create(this, () => this._confirmRemove = false));
        __builder.CloseComponent();
    }
}
