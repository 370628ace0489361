using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Operations.Run.Engine.Imaging;
using BridaVan.Operations.Run.Engine.Totp;
using BridaVan.Shared;
using BridaVan.Shared.Secrets;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace BridaVan.TestCenter.Components.Utils;

/// <summary>
/// Adds an authenticator (TOTP) secret, so a run can answer a two-factor prompt: the
/// <c>read_mfa_code</c> tool computes the code from the stored setup key.
///
/// The setup key is typed in by hand or read from a screenshot of the enrolment QR code; both paths fill the same key field.
/// The key is kept in the machine's secret store, never written into the project and never given to the agent — only the six-digit code it produces.
/// The field is cleared once the key is saved.
///
/// On hosts without secure storage the form is not offered; a warning says where to add the key instead.
/// </summary>
public class TotpAddEditor : ComponentBase
{
    [Inject] private ToastService Toast { get; set; } = null!;
    [Inject] private ProjectManager Project { get; set; } = null!;
    /// <summary>
    /// How a key is persisted is the secret store's concern, not this component's.
    /// </summary>
    [Inject] private ISecretStore Secrets { get; set; } = null!;

    /// <summary>
    /// Fired after the secret is written, so the host can refresh its secrets list.
    /// </summary>
    [Parameter] public EventCallback OnAdded { get; set; }

    [Parameter] public EventCallback OnCancel { get; set; }

    /// <summary>
    /// Checked before reading so an oversized file is refused with a message, and passed again as
    /// the read cap so no more than this is ever pulled into memory.
    /// </summary>
    private const long MaxImageBytes = 12 * ByteUnits.BytesPerMegabyte;
    private const string NameField = "name";
    private const string KeyField = "key";

    /// <summary>
    /// The three fields start empty rather than null, so the Trim and Length calls in saving and
    /// scanning never need a null check.
    /// </summary>
    private string _name = "";
    private string _setupKey = "";
    private string _description = "";

    private string? _scanError;
    /// <summary>
    /// While true, the upload area is swapped for a spinner, so a second image cannot be dropped in
    /// during a scan.
    /// </summary>
    private bool _scanning;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FullPageEditor>(0);
        builder.AddComponentParameter(1, "Parent", "Secrets");
        builder.AddComponentParameter(2, "Title", "Add authenticator");
        builder.AddComponentParameter(3, "Description", "Lets a test answer a two-factor prompt: the page shows the code, and the read_mfa_code tool reads it during a run.");
        builder.AddComponentParameter(4, "SaveText", "Add authenticator");
        builder.AddComponentParameter(5, "SavingText", "Adding…");
        // Saving is disabled outright without secure storage; the form body is not rendered
        // either, so no key can be typed on such a host.
        builder.AddComponentParameter(6, "CanSave", Secrets.IsAvailable);
        builder.AddComponentParameter(7, "OnSave", new Func<Task<IReadOnlyList<EditorError>>>(SaveAsync));
        builder.AddComponentParameter(8, "OnCancel", EventCallback.Factory.Create(this, OnCancel));
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(content =>
        {
            if (!Secrets.IsAvailable)
            {
                RenderNoSecureStorage(content);
                return;
            }
            RenderAuthenticatorSection(content);
            RenderSetupKeySection(content);
        }));
        builder.CloseComponent();
    }

    private static void RenderNoSecureStorage(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbAlert>(10);
        builder.AddComponentParameter(11, "Variant", AlertVariant.Warning);
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(alert =>
        {
            alert.OpenComponent<BbAlertTitle>(0);
            alert.AddAttribute(1, "ChildContent", Text("This host has no secure storage"));
            alert.CloseComponent();
            alert.OpenComponent<BbAlertDescription>(2);
            alert.AddAttribute(3, "ChildContent", (RenderFragment)(description => description.AddMarkupContent(0,
                "A setup key is not a password you can rotate cheaply: whoever holds it can produce " +
                "valid codes for as long as the enrolment lives. Writing it into the project, where it " +
                "would be committed, is the one thing this must never do — so on this host it is not " +
                "offered rather than done badly. Add it in <strong>BridaVan Desktop</strong>, which keeps " +
                "it in the machine's keychain; the authenticator then travels with the project for " +
                "everyone who opens it there.")));
            alert.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderAuthenticatorSection(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Section>(20);
        builder.AddComponentParameter(21, "Title", "Authenticator");
        builder.AddAttribute(22, "ChildContent", (RenderFragment)(section =>
        {
            section.OpenComponent<BbField>(0);
            section.AddAttribute(1, "ChildContent", (RenderFragment)(field =>
            {
                RenderLabel(field, "totp-name", "Name");
                field.OpenComponent<CodeInput>(10);
                field.AddComponentParameter(11, "Id", "totp-name");
                field.AddComponentParameter(12, "Placeholder", "admin");
                field.AddComponentParameter(13, "AriaLabel", "Authenticator name");
                field.AddComponentParameter(14, "Value", _name);
                field.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _name = value));
                field.AddComponentParameter(16, "ValueExpression", (Expression<Func<string>>)(() => _name));
                field.CloseComponent();
                RenderFieldError(field, NameField);
            }));
            section.CloseComponent();

            section.OpenComponent<BbField>(2);
            section.AddAttribute(3, "ChildContent", (RenderFragment)(field =>
            {
                RenderLabel(field, "totp-description", "Description (optional)");
                field.OpenComponent<BbInput>(10);
                field.AddComponentParameter(11, "Id", "totp-description");
                field.AddComponentParameter(12, "Placeholder", "Vendor portal, admin account");
                field.AddComponentParameter(13, "AriaLabel", "Description");
                field.AddComponentParameter(14, "Value", _description);
                field.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _description = value));
                field.AddComponentParameter(16, "ValueExpression", (Expression<Func<string>>)(() => _description));
                field.CloseComponent();
            }));
            section.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderSetupKeySection(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Section>(40);
        builder.AddComponentParameter(41, "Title", "Setup key");
        builder.AddComponentParameter(42, "Description", "The key is kept in this machine's secret store. It is never written into the project and never given to the agent — only the six-digit code it produces.");
        builder.AddAttribute(43, "ChildContent", (RenderFragment)(section =>
        {
            section.OpenComponent<BbField>(0);
            section.AddAttribute(1, "ChildContent", (RenderFragment)(field =>
            {
                RenderLabel(field, "totp-key", "Setup key");
                field.OpenComponent<CodeInput>(10);
                field.AddComponentParameter(11, "Id", "totp-key");
                // Rendered as a password field so the key is not left on screen once entered or
                // filled from a QR image.
                field.AddComponentParameter(12, "Type", InputType.Password);
                field.AddComponentParameter(13, "Placeholder", "JBSWY3DPEHPK3PXP");
                field.AddComponentParameter(14, "AriaLabel", "Setup key");
                field.AddComponentParameter(15, "Value", _setupKey);
                field.AddComponentParameter(16, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _setupKey = value));
                field.AddComponentParameter(17, "ValueExpression", (Expression<Func<string>>)(() => _setupKey));
                field.CloseComponent();
                field.OpenComponent<BbFieldDescription>(20);
                field.AddAttribute(21, "ChildContent", (RenderFragment)(description => description.AddMarkupContent(0,
                    "The site shows it beside the QR code, as <em>manual entry key</em> or " +
                    "<em>can't scan the QR code?</em>. Spacing and dashes do not matter.")));
                field.CloseComponent();
                RenderFieldError(field, KeyField);
            }));
            section.CloseComponent();

            section.OpenComponent<OrDivider>(2);
            section.CloseComponent();

            section.OpenComponent<BbField>(3);
            section.AddAttribute(4, "ChildContent", (RenderFragment)RenderQrField);
            section.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderQrField(RenderTreeBuilder field)
    {
        RenderLabel(field, null, "Read it from the QR code");
        if (_scanning)
        {
            field.OpenElement(10, "div");
            field.AddAttribute(11, "class", "flex items-center gap-2 text-sm text-muted-foreground");
            field.OpenComponent<BbSpinner>(12);
            field.AddComponentParameter(13, "Size", default(SpinnerSize));
            field.CloseComponent();
            field.AddContent(14, " Reading the QR code…");
            field.CloseElement();
        }
        else
        {
            field.OpenComponent<UploadArea>(20);
            field.AddComponentParameter(21, "Accept", "image/png,image/jpeg");
            field.AddComponentParameter(22, "MaxFileSize", MaxImageBytes);
            field.AddComponentParameter(23, "Hint", "A screenshot of the enrolment QR code is enough.");
            field.AddComponentParameter(24, "OnFilesAdded", EventCallback.Factory.Create<IReadOnlyList<IBrowserFile>>(this, ReadQrAsync));
            field.CloseComponent();
        }
        // Shown under either branch, so an error from the last scan stays visible until the next
        // upload clears it.
        if (_scanError is { Length: > 0 })
        {
            field.OpenComponent<InlineWarning>(30);
            field.AddAttribute(31, "ChildContent", Text(_scanError));
            field.CloseComponent();
        }
    }

    private static void RenderLabel(RenderTreeBuilder builder, string? forId, string text)
    {
        builder.OpenComponent<BbFieldLabel>(0);
        if (forId != null) builder.AddComponentParameter(1, "For", forId);
        builder.AddAttribute(2, "ChildContent", Text(text));
        builder.CloseComponent();
    }

    private static void RenderFieldError(RenderTreeBuilder builder, string field)
    {
        builder.OpenComponent<EditorFieldError>(30);
        builder.AddComponentParameter(31, "Field", field);
        builder.CloseComponent();
    }

    private static RenderFragment Text(string? text) => builder => builder.AddContent(0, text);

    private async Task ReadQrAsync(IReadOnlyList<IBrowserFile> files)
    {
        // An empty drop leaves the form, including any earlier scan error, untouched.
        if (files.Count == 0) return;
        // Cleared before the scan starts, so a stale message never sits beside a new result.
        _scanError = null;
        _scanning = true;
        try
        {
            // Only the first file is read; any further files in the same drop are ignored.
            var file = files[0];
            if (file.Size > MaxImageBytes)
            {
                _scanError = "That image is larger than 12 MB — a screenshot of the QR code is enough.";
                // Returning inside the try still runs the finally, so the spinner is always
                // switched off.
                return;
            }
            var content = await BrowserFiles.ReadAllBytesAsync(file, MaxImageBytes);

            var decoded = QrImages.Decode(content);
            if (decoded == null)
            {
                _scanError = "No QR code found in that image. Crop it tighter around the code, or type the setup key instead.";
                return;
            }

            var uri = OtpAuthUri.Parse(decoded);
            if (uri == null)
            {
                _scanError = "That QR code is not an authenticator enrolment code.";
                return;
            }

            // A scanned key replaces whatever was typed, and is then checked by the same rule as a
            // typed one when saving.
            _setupKey = uri.SetupKey;
            // A suggested name only fills an empty field, so a name typed before the scan is kept.
            if (_name.Length == 0) _name = uri.SuggestedName;
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // Only exceptions that Boundary.Tolerates accepts become a message under the upload
            // area; any others propagate.
            _scanError = $"Could not read that image: {ex.Message}";
        }
        finally
        {
            _scanning = false;
        }
    }

    private async Task<IReadOnlyList<EditorError>> SaveAsync()
    {
        // The trimmed name is what is checked and stored, so leading or trailing spaces never
        // become part of a secret's name.
        var name = _name.Trim();
        // Checks run in field order and stop at the first failure, so at most one error is
        // reported per save.
        if (name.Length == 0) return [new(null, NameField, "Name is required.")];
        if (!SecretNames.IsValid(name))
            return [new(null, NameField,
                "Names may contain letters, digits, underscores and dots, and must not start with a digit or a dot (a secret is referenced as ${NAME}).")];

        if (!TotpCodes.IsUsableSetupKey(_setupKey))
            return [new(null, KeyField,
                _setupKey.Trim().Length == 0
                    ? "Enter the setup key, or upload a screenshot of the QR code."
                    : "That is not a usable setup key. Re-copy the manual entry key from the site's two-factor setup.")];

        try
        {
            // A name collision is refused outright rather than replacing the existing secret.
            if ((await Secrets.ListAsync()).Any(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                return [new(null, NameField, $"{name} is already in use. Remove it first, or pick another name.")];

            // The key is stored trimmed, like the name and description.
            await Secrets.SetTotpAsync(name, _setupKey.Trim(), _description.Trim());
            // Cleared only after the store accepts the key; if SetTotpAsync throws, the key stays
            // so the user can retry.
            _setupKey = "";

            // Adding a two-factor prompt means wanting the agent to answer one, which is exactly what the tool is for.
            var project = Project.Current;
            // Skipped when no project is open; the secret is still saved.
            if (project != null) ToolsConfig.EnableUnlessDecided(project.FullPath, "read_mfa_code");

            Toast.Success($"Authenticator {name} added");
            await OnAdded.InvokeAsync();
            return [];
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // A store failure is shown against the key field, since the name was already checked.
            return [new(null, KeyField, ex.Message)];
        }
    }
}
