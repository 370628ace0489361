using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Shared;
using BridaVan.TestCenter.Components.Utils;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.TestCenter.Components.Pages.Utils;

[global::Microsoft.AspNetCore.Components.RouteAttribute("/utils/integrations")]
public partial class UtilsIntegrations : ComponentBase, IDisposable
{
    private readonly LoopHandlers _loop = new();

    [Inject]
    private ToastService Toast { get; set; } = default!;

    [Inject]
    private IntegrationConnectService Connect { get; set; } = default!;

    [Inject]
    private ProjectManager Project { get; set; } = default!;

    private IReadOnlyList<Integration> _integrations = [];
    private IReadOnlySet<string> _needsReconnect = new System.Collections.Generic.HashSet<string>();

    private string _preset = MailProviderPresets.All[0].Key;
    private string _email = "";
    private string? _displayName = "";
    private string _imapHost = "";
    private string _imapPort = "993";
    private string _smtpHost = "";
    private string _smtpPort = "587";
    private string _username = "";
    private string _password = "";

    // When non-null, disabling the account would leave the listed tools, which rely only on it, without an account —
    // the list is shown and confirmed before anything is written.
    private (Integration Integration, IReadOnlyList<string> Tools)? _confirmDisable;

    private bool _showAdd;

    private int _rowEpoch;

    private bool _reconnecting;
    private bool _busy;
    private string? _addError;
    private ListDetail? _list;
    private Integration? _confirmRemove;

    // Snapshot of the edited fields taken when a detail dialog opens; the dirty check compares against it.
    private string _openedWith = "";

    /// <summary>
    /// The unit separator cannot be typed into these inputs, so two different field sets cannot
    /// join to the same string. With a comma, ("a,b", "c") and ("a", "b,c") would compare equal.
    /// </summary>
    private string EditedFields() => string.Join('\u001F', _preset, _email, _displayName, _imapHost, _imapPort,
        _smtpHost, _smtpPort, _username, _password);

    // "new" for the add/connect dialog; "account:{email}" for one detail dialog per connected account (reconnect).
    private static string KeyOf(string? email) => email is null ? "new" : "account:" + email.ToLowerInvariant();

    /// <summary>
    /// The reconnect key uses the email being edited. KeyOf lowercases it, so it matches the key
    /// used when the row's Reconnect button opened the dialog.
    /// </summary>
    private string? OpenKey => _showAdd ? KeyOf(_reconnecting ? _email : null) : null;

    private bool IsDirty() => _showAdd && EditedFields() != _openedWith;

    /// <summary>
    /// The singular and plural wording follows the tool count. With nothing pending, the text is
    /// empty.
    /// </summary>
    private string DisableConsequence => _confirmDisable is not { } p
        ? ""
        : p.Tools.Count == 1
            ? "This tool relies only on this account, so disabling it will disable it too:"
            : "These tools rely only on this account, so disabling it will disable them too:";

    // Opens a detail dialog through the list (or directly while the list isn't rendered) and snapshots the fields
    // for the dirty check.
    private Task OpenDetailAsync(string key, Action open)
    {
        void OpenAndSnapshot()
        {
            open();
            // The snapshot is taken after open() has reset or prefilled the fields. A freshly
            // opened dialog therefore starts clean: the preset hosts, or a reconnect's prefilled
            // servers, do not count as edits.
            _openedWith = EditedFields();
        }

        if (_list is null) { OpenAndSnapshot(); return Task.CompletedTask; }
        // While the list is rendered, opening goes through it by key, and the snapshot runs only
        // when the list invokes the callback. If the list never opens the dialog, the previous
        // snapshot stays.
        return _list.OpenAsync(key, EventCallback.Factory.Create(this, OpenAndSnapshot));
    }

    // Page header "Connect Account" button.
    private Task OpenAddDialogAsync() => OpenDetailAsync(KeyOf(null), ShowAdd);

    // Account row "Reconnect" button.
    private Task OpenReconnectDialogAsync(Integration integration) =>
        OpenDetailAsync(KeyOf(integration.Account.Email), () => ShowReconnect(integration));

    // Two dialog variants share the same inputs — Add starts from an empty form on a chosen provider preset,
    // Reconnect prefills them from an existing account (same email, refreshed credentials).
    private void ShowAdd()
    {
        _reconnecting = false;
        // _displayName is nullable, but the chained assignment resets it to an empty string like
        // the others.
        _email = _displayName = _username = _password = "";
        // The preset resets before ApplyPreset, so Add always opens on the first preset's servers.
        // MailProviderPresets.All must not be empty, or this index throws.
        _preset = MailProviderPresets.All[0].Key;
        ApplyPreset();
        _addError = null;
        _showAdd = true;
    }

    private void ShowReconnect(Integration integration)
    {
        _reconnecting = true;
        _email = integration.Account.Email;
        _displayName = integration.DisplayName;
        // The stored password is never loaded back, so a reconnect always asks for it again.
        _password = "";
        var imapSmtp = integration.Account as ImapSmtpEmailAccount;
        // For an account without IMAP settings the host, port, username and preset stay as they
        // were before this dialog opened.
        PrefillImap(imapSmtp);
        _smtpHost = imapSmtp?.Smtp?.Host ?? "";
        // 587 is used when the account has no SMTP settings, matching the add form's default.
        _smtpPort = (imapSmtp?.Smtp?.Port ?? 587).ToString();
        _addError = null;
        _showAdd = true;
    }

    // Prefills the server and login fields from the account's IMAP settings, matching a known provider preset when
    // possible so the selector shows it instead of "Custom".
    private void PrefillImap(ImapSmtpEmailAccount? account)
    {
        var imap = account?.Imap;
        if (imap is null) return;
        _imapHost = imap.Host;
        _imapPort = imap.Port.ToString();
        _username = imap.Auth.Username;
        // A preset is recognised by IMAP host alone; ports and SMTP are not compared. An account
        // whose host matches no preset shows as "custom", which also switches the form to the
        // editable server fields.
        _preset = MailProviderPresets.All.FirstOrDefault(p => !p.IsCustom && p.ImapHost == imap.Host)?.Key ?? "custom";
    }

    /// <summary>
    /// Compared case-insensitively to agree with KeyOf's lowercasing. Only the row whose dialog is
    /// open is marked selected.
    /// </summary>
    private bool IsBeingReconnected(Integration integration) => _showAdd && _reconnecting &&
                                                                string.Equals(_email, integration.Account.Email,
                                                                    StringComparison.OrdinalIgnoreCase);

    private void CloseAddDialog()
    {
        if (_busy) return; // SavingText="Testing…" promised the dialog stayed open; an X/Escape close would kill it
        _showAdd = false;
    }

    protected override async Task OnInitializedAsync()
    {
        Project.Changed += OnProjectChanged;
        await LoadAsync();
    }

    /// <summary>
    /// Changed may be raised outside the renderer's context, so the reload and re-render are
    /// marshalled through InvokeAsync. The returned task is discarded, so the raiser never waits on
    /// the reload.
    /// </summary>
    private void OnProjectChanged() => _ = InvokeAsync(async () =>
    {
        await LoadAsync();
        StateHasChanged();
    });

    /// <summary>
    /// Without this the project manager would keep calling into a disposed page.
    /// </summary>
    public void Dispose() => Project.Changed -= OnProjectChanged;

    private async Task LoadAsync()
    {
        // With no project open nothing is reloaded, and the previous list and reconnect set stay
        // on screen.
        if (Project.Current is { } project)
        {
            _integrations = IntegrationConnectService.List(project.FullPath);
            // Ids listed here make their row show that it needs reconnecting.
            _needsReconnect = await Connect.IntegrationsNeedingReconnectAsync(project.FullPath);
        }
    }

    private async Task ConnectAsync()
    {
        if (Project.Current is not { } project) return;
        _addError = null;
        _busy = true;
        try
        {
            var (ok, message) = await Connect.ConnectImapAsync(project.FullPath, new ImapConnectForm(_email.Trim(),
                _displayName?.Trim(), _imapHost.Trim(), ParsePort(_imapPort, 993),
                _smtpHost.Trim(), ParsePort(_smtpPort, 587), _customServers ? _username.Trim() : _email.Trim(), _password));
            // A failed connection test keeps the dialog open with the message inline, and nothing
            // is reloaded.
            if (!ok)
            {
                _addError = message;
                return;
            }
            // The list is reloaded before the dialog closes, so the new or refreshed account is
            // already there when the list reappears.
            await LoadAsync();
            _showAdd = false;
            Toast.Success(message, _reconnecting ? "Account reconnected" : "Account connected");
        }
        catch (Exception error) when (Boundary.Tolerates(error))
        {
            _addError = error.Message;
        }
        finally
        {
            // Runs on every path, including the early return on failure, so the dialog can be
            // closed again.
            _busy = false;
        }
    }

    private async Task ToggleAsync(Integration integration)
    {
        if (Project.Current is not { } project)
        {
            return;
        }

        if (integration.Enabled)
        {
            var tools = IntegrationConnectService.ToolsBrokenByDisabling(project.FullPath, integration.Id);
            // Nothing is written yet. The dependent tools are shown first, and only
            // ConfirmDisableAsync disables the account together with them.
            if (tools.Count > 0)
            {
                _confirmDisable = (integration, tools);
                return;
            }
            // No tool depends solely on this account, so it is disabled directly without asking.
            Connect.SetEnabled(project.FullPath, integration.Id, false);
        }
        else
        {
            Connect.SetEnabled(project.FullPath, integration.Id, true);
        }
        await LoadAsync();
    }

    private void CancelDisable()
    {
        _confirmDisable = null;
        // Bumping the epoch changes every row's key, so Blazor rebuilds the rows. A row whose
        // switch was flipped then shows the integration's real Enabled state again, since nothing
        // was written.
        _rowEpoch++;
    }

    private async Task ConfirmDisableAsync()
    {
        if (Project.Current is { } project && _confirmDisable is { } p)
        {
            Connect.DisableIntegrationAndDependents(project.FullPath, p.Integration.Id);
            await LoadAsync();
        }
        // Cleared even when no project is open, so the confirmation never stays up with nothing
        // able to act on it.
        _confirmDisable = null;
    }

    private void AskRemove(Integration integration) => _confirmRemove = integration;

    private void CancelRemove() => _confirmRemove = null;

    private Task RemoveConfirmedAsync()
    {
        if (_confirmRemove is not { } integration) return Task.CompletedTask;
        // The pending removal is cleared before the await, so the confirmation closes at once and
        // a second confirm finds nothing to remove.
        _confirmRemove = null;
        return RemoveAsync(integration);
    }

    private async Task RemoveAsync(Integration integration)
    {
        if (Project.Current is not { } project) return;
        try
        {
            var disabledTools = await Connect.RemoveAsync(project.FullPath, integration.Id);
            await LoadAsync();
            if (disabledTools.Count > 0)
                Toast.Success($"Also disabled {disabledTools.Count} tool(s) that used only it: {string.Join(", ", disabledTools)}.", "Account removed");
        }
        catch (Exception error) when (Boundary.Tolerates(error))
        {
            Toast.Error(error.Message, "Couldn't remove the account");
        }
    }

    // -- Connect Account editor (add and reconnect share the same inputs; _reconnecting decides the footer) ------

    private async Task<IReadOnlyList<EditorError>> SaveConnectionAsync()
    {
        await ConnectAsync();
        // Errors are always reported through _addError and shown by InlineError, never through the
        // editor's own error list, so this always returns empty.
        return System.Array.Empty<EditorError>();
    }

    private bool _customServers => _preset == "custom";

    private string PresetLabel => MailProviderPresets.Find(_preset).Label;

    private void ApplyPreset()
    {
        var preset = MailProviderPresets.Find(_preset);
        // Choosing Custom keeps whatever host and port values are already in the fields, so
        // switching from a preset starts from that preset's servers.
        if (preset.IsCustom) return;
        _imapHost = preset.ImapHost;
        _imapPort = preset.ImapPort.ToString();
        _smtpHost = preset.SmtpHost;
        _smtpPort = preset.SmtpPort.ToString();
    }

    private void OnPresetChanged(string? key)
    {
        // A cleared selection is treated as Custom rather than left pointing at no preset.
        _preset = key ?? "custom";
        ApplyPreset();
    }

    // An integration's display name, falling back to its account email.
    private static string DisplayNameOf(Integration integration) =>
        string.IsNullOrWhiteSpace(integration.DisplayName) ? integration.Account.Email : integration.DisplayName!;

    // Server/port/login fields' string bindings, parsed from raw input (an out-of-range port falls back).
    private static int ParsePort(string? raw, int fallback) =>
        int.TryParse(raw, out var port) && port is > 0 and <= 65535 ? port : fallback;

    // -- Layout ------

    private static readonly RenderFragment PageTitle = builder => builder.AddContent(0, "Integrations");

    private static RenderFragment Text(string text) => builder => builder.AddContent(0, text);

    private void CaptureList(object value) => _list = (ListDetail)value;

    // Page header action that opens the add dialog.
    private RenderFragment ConnectAction => builder =>
    {
        builder.OpenComponent<BbButton>(0);
        builder.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAddDialogAsync));
        builder.AddComponentParameter(2, "ChildContent", new RenderFragment(content =>
        {
            content.OpenComponent<LucideIcon>(3);
            content.AddComponentParameter(4, "Name", "plus");
            content.AddComponentParameter(5, "Size", 14);
            content.CloseComponent();
            content.AddMarkupContent(6, "\n            Connect Account\n        ");
        }));
        builder.CloseComponent();
    };

    private void RenderIntegrationList(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ExtendingPage>(0);
        builder.AddComponentParameter(1, "Section", "integrations");
        builder.AddComponentParameter(2, "Title", "Integrations");
        builder.AddComponentParameter(3, "Description", "Accounts connected once (utils/integrations.json) and reused by tools and triggers.");
        builder.AddComponentParameter(4, "Actions", ConnectAction);
        builder.AddComponentParameter(5, "ChildContent", new RenderFragment(page =>
        {
            page.OpenComponent<ItemList>(6);
            page.AddComponentParameter(7, "AriaLabel", "Integrations");
            page.AddComponentParameter(8, "IsEmpty", _integrations.Count == 0);
            page.AddComponentParameter(9, "Empty", new RenderFragment(empty =>
            {
                empty.OpenComponent<UtilsEmptyState>(10);
                empty.AddComponentParameter(11, "Icon", "plug");
                empty.AddComponentParameter(12, "Title", "No integrations connected");
                empty.AddComponentParameter(13, "ChildContent", Text(
                    "Connect an e-mail account once and use it anywhere, for example in the Read/Send Email tools or as an email trigger."));
                empty.CloseComponent();
            }));
            page.AddComponentParameter(14, "ChildContent", new RenderFragment(rows =>
            {
                foreach (var integration in _integrations)
                {
                    rows.OpenComponent<IntegrationAccountRow>(15);
                    rows.AddComponentParameter(16, "Integration", integration);
                    rows.AddComponentParameter(17, "NeedsReconnect", _needsReconnect.Contains(integration.Id));
                    rows.AddComponentParameter(18, "Selected", IsBeingReconnected(integration));
                    // Each row gets handlers bound to its own integration, so a row's buttons act
                    // on that row and not on the loop variable's last value.
                    rows.AddComponentParameter(19, "OnToggle", EventCallback.Factory.Create(this, _loop.For<Integration>(integration, ToggleAsync)));
                    rows.AddComponentParameter(20, "OnReconnect", EventCallback.Factory.Create(this, _loop.For<Integration>(integration, OpenReconnectDialogAsync)));
                    rows.AddComponentParameter(21, "OnRemove", EventCallback.Factory.Create(this, _loop.For<Integration>(integration, AskRemove)));
                    // The key combines the id with the epoch. It stays stable across ordinary
                    // re-renders, but CancelDisable can force every row to be recreated.
                    rows.SetKey($"{integration.Id}:{_rowEpoch}");
                    rows.CloseComponent();
                }
            }));
            page.CloseComponent();
        }));
        builder.CloseComponent();
    }

    // The tools that would be disabled along with the account, listed in the disable confirmation.
    private void RenderToolsBrokenByDisabling(RenderTreeBuilder builder)
    {
        // This renders only while a disable is pending confirmation.
        if (_confirmDisable is not { } pending) return;
        builder.OpenElement(0, "ul");
        builder.AddAttribute(1, "class", "text-sm list-disc pl-5 space-y-0.5");
        foreach (var tool in pending.Tools)
        {
            builder.OpenElement(2, "li");
            builder.AddContent(3, tool);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderConnectEditor(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FullPageEditor>(0);
        builder.AddComponentParameter(1, "Parent", "Integrations");
        builder.AddComponentParameter(2, "Title", _reconnecting ? "Reconnect Account" : "Connect Account");
        builder.AddComponentParameter(3, "Description", "Connect an e-mail account once and use it in tools and triggers.");
        builder.AddComponentParameter(4, "OnSave", new Func<Task<IReadOnlyList<EditorError>>>(SaveConnectionAsync));
        builder.AddComponentParameter(5, "OnCancel", EventCallback.Factory.Create(this, CloseAddDialog));
        builder.AddComponentParameter(6, "SaveText", _reconnecting ? "Reconnect" : "Connect");
        builder.AddComponentParameter(7, "SavingText", "Testing…");
        builder.AddComponentParameter(8, "ChildContent", new RenderFragment(RenderConnectForm));
        builder.CloseComponent();
    }

    private void RenderConnectForm(RenderTreeBuilder form)
    {
        form.OpenElement(0, "div");
        form.AddAttribute(1, "class", "max-w-md space-y-4");

        form.OpenComponent<BbField>(2);
        form.AddComponentParameter(3, "ChildContent", new RenderFragment(field =>
        {
            field.OpenComponent<BbFieldLabel>(4);
            field.AddComponentParameter(5, "ChildContent", Text("Integration type"));
            field.CloseComponent();
            field.OpenComponent<BbBadge>(6);
            field.AddComponentParameter(7, "Variant", BadgeVariant.Outline);
            field.AddComponentParameter(8, "Class", "self-start gap-1.5");
            field.AddComponentParameter(9, "ChildContent", new RenderFragment(badge =>
            {
                badge.OpenComponent<LucideIcon>(10);
                badge.AddComponentParameter(11, "Name", "mail");
                badge.AddComponentParameter(12, "Size", 14);
                badge.CloseComponent();
                badge.AddMarkupContent(13, "\n                    E-Mail\n                ");
            }));
            field.CloseComponent();
            field.OpenComponent<BbFieldDescription>(14);
            field.AddComponentParameter(15, "ChildContent", Text("More integrations (messaging channels, issue trackers) are coming soon."));
            field.CloseComponent();
        }));
        form.CloseComponent();

        form.OpenComponent<BbAlert>(16);
        form.AddComponentParameter(17, "Variant", AlertVariant.Info);
        form.AddComponentParameter(18, "ChildContent", new RenderFragment(alert =>
        {
            alert.OpenComponent<BbAlertTitle>(19);
            alert.AddComponentParameter(20, "ChildContent", Text("What you can do with an e-mail account"));
            alert.CloseComponent();
            alert.OpenComponent<BbAlertDescription>(21);
            alert.AddComponentParameter(22, "ChildContent", new RenderFragment(description => description.AddMarkupContent(23,
                "<ul class=\"list-disc pl-4 space-y-0.5\"><li><span class=\"font-medium\">Tools</span> — the <span class=\"font-medium\">Read Email</span> and <span class=\"font-medium\">Send Email</span> tools let a test read recent messages and send messages from it.</li>\n                        <li><span class=\"font-medium\">Triggers</span> — start a test plan when a matching email arrives.</li></ul>")));
            alert.CloseComponent();
        }));
        form.CloseComponent();

        form.OpenComponent<BbField>(24);
        form.AddComponentParameter(25, "ChildContent", new RenderFragment(field =>
        {
            field.OpenComponent<BbFieldLabel>(26);
            field.AddComponentParameter(27, "For", "mail-provider");
            field.AddComponentParameter(28, "ChildContent", Text("Mail provider"));
            field.CloseComponent();
            IReadOnlyList<Choice<string>> options =
                [.. MailProviderPresets.All.Select(p => new Choice<string>(p.Key, p.Label, null, null))];
            field.OpenComponent<OptionSelect<string>>(29);
            field.AddComponentParameter(30, "Id", "mail-provider");
            field.AddComponentParameter(31, "Value", _preset);
            field.AddComponentParameter(32, "ValueChanged", EventCallback.Factory.Create<string>(this, OnPresetChanged));
            field.AddComponentParameter(33, "Options", options);
            field.CloseComponent();
        }));
        form.CloseComponent();

        // On reconnect the email is locked. It identifies the account being refreshed and forms
        // its detail key.
        AddField(form, 40, "Email address", _email, v => _email = v, "agent@example.com", mono: true, disabled: _reconnecting);
        AddField(form, 50, "Display name (optional)", _displayName ?? "", v => _displayName = v, "Support inbox");

        if (_customServers)
        {
            form.OpenElement(60, "div");
            form.AddAttribute(61, "class", "grid grid-cols-2 gap-2");
            AddField(form, 70, "IMAP host", _imapHost, v => _imapHost = v, "imap.example.com", mono: true);
            AddField(form, 80, "IMAP port", _imapPort, v => _imapPort = v, "993", mono: true);
            AddField(form, 90, "SMTP host", _smtpHost, v => _smtpHost = v, "smtp.example.com", mono: true);
            AddField(form, 100, "SMTP port", _smtpPort, v => _smtpPort = v, "587", mono: true);
            form.CloseElement();
            AddField(form, 110, "Username", _username, v => _username = v, "agent@example.com", mono: true);
        }
        else
        {
            form.OpenElement(120, "p");
            form.AddAttribute(121, "class", "text-xs text-muted-foreground");
            form.AddMarkupContent(122, "\n                    Uses ");
            form.AddContent(123, PresetLabel);
            form.AddMarkupContent(124, " servers — IMAP\n                    ");
            form.OpenElement(125, "span");
            form.AddAttribute(126, "class", "font-mono");
            form.AddContent(127, _imapHost);
            form.AddContent(128, ":");
            form.AddContent(129, _imapPort);
            form.CloseElement();
            form.AddMarkupContent(130, ", SMTP\n                    ");
            form.OpenElement(131, "span");
            form.AddAttribute(132, "class", "font-mono");
            form.AddContent(133, _smtpHost);
            form.AddContent(134, ":");
            form.AddContent(135, _smtpPort);
            form.CloseElement();
            form.AddMarkupContent(136, ". Sign in with your email\n                    address and an app-password.\n                ");
            form.CloseElement();
        }

        AddField(form, 140, "Password / app-password", _password, v => _password = v, mono: true, type: "password");
        form.AddMarkupContent(150, "<p class=\"text-xs text-muted-foreground\">\n                The password is stored encrypted on this machine (never in the project file)\n                and the connection is tested before it's saved.\n            </p>");

        form.OpenComponent<InlineError>(151);
        form.AddComponentParameter(152, "Message", _addError);
        form.CloseComponent();

        // The spinner shows only while ConnectAsync runs the connection test. CloseAddDialog
        // refuses to close during that time.
        if (_busy)
        {
            form.OpenElement(153, "div");
            form.AddAttribute(154, "class", "flex items-center gap-2 text-xs text-muted-foreground");
            form.OpenComponent<BbSpinner>(155);
            form.AddComponentParameter(156, "Size", SpinnerSize.Small);
            form.CloseComponent();
            form.AddMarkupContent(157, "<span>Testing the connection to your mail server — this can take up to 2 minutes.</span>");
            form.CloseElement();
        }

        form.CloseElement();
    }

    // One text input bound to a page field; parameters that aren't given are left at the component's defaults.
    private void AddField(RenderTreeBuilder builder, int sequence, string label, string value, Action<string> set,
        string? placeholder = null, bool mono = false, string? type = null, bool? disabled = null)
    {
        builder.OpenComponent<Field>(sequence);
        builder.AddComponentParameter(sequence + 1, "Label", label);
        // Each field claims sequence through sequence+7, so callers space fields ten apart (40,
        // 50, 70, …). Reusing a base would give two frames the same sequence number.
        if (placeholder is not null) builder.AddComponentParameter(sequence + 2, "Placeholder", placeholder);
        if (type is not null) builder.AddComponentParameter(sequence + 3, "Type", type);
        if (mono) builder.AddComponentParameter(sequence + 4, "Mono", true);
        builder.AddComponentParameter(sequence + 5, "Value", value);
        builder.AddComponentParameter(sequence + 6, "ValueChanged", EventCallback.Factory.Create<string>(this, set));
        // Left unset unless given, so only the email field ever passes Disabled.
        if (disabled is { } isDisabled) builder.AddComponentParameter(sequence + 7, "Disabled", isDisabled);
        builder.CloseComponent();
    }
}
