using System.Linq;
using System.Text.Json;

using global::BridaVan.AppData.Mcp;
using global::BridaVan.AppData.UserConfiguration;
using global::BridaVan.Configuration;
using global::BridaVan.DesignSystem;
using global::BridaVan.DesignSystem.Components;
using global::BridaVan.Shared;
using global::BridaVan.Shared.Mcp;

using global::BlazorBlueprint.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace BridaVan.UI.Components.Settings;

/// <summary>
/// The BridaVan MCP card: who uses this app's <c>bridavan mcp</c>, how to give another client
/// your local projects, and the one deliberate switch that lets it start at all.
/// </summary>
public class BridaVanMcpCard : ComponentBase, IDisposable
{
    /// <summary>How often the card notices that a client's configuration changed on disk.</summary>
    [Parameter] public TimeSpan RefreshInterval { get; set; } = TimeSpan.FromSeconds(2);
    [Inject] private ToastService ToastService { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IServiceProvider Sp { get; set; } = null!;

    private readonly CancellationTokenSource _closing = new();

    private bool _enabled;
    private bool _showOther;

    private List<(McpClient Client, McpClientState State)> _states = [];
    private ClientNotice? _notice;
    private string? _switchError;

    /// <summary>The client whose BridaVan entry the user is about to remove.</summary>
    private McpClient? _deactivating;

    /// <summary>
    /// Resolved on every access rather than injected, so the card still renders when the service is
    /// not registered.
    /// </summary>
    private IBridaVanMcpClients? Clients => Sp.GetService<IBridaVanMcpClients>();

    private UserConfigSection<BridaVanMcpConfig>? Config
    {
        get
        {
            // A new section wrapper is made on every access; it holds no state of its own here.
            var config = Sp.GetService<IConfigService>();
            return config is null ? null : new UserConfigSection<BridaVanMcpConfig>(config);
        }
    }

    /// <summary>
    /// Drifted clients stay in the activated list, because their entry exists but points at a copy
    /// that moved or is gone.
    /// </summary>
    private IEnumerable<(McpClient Client, McpClientState State)> Activated =>
        _states.Where(s => s.State is McpClientState.Activated or McpClientState.Outdated);

    /// <summary>
    /// Inaccessible clients are listed so the user learns their file is invalid, but their Activate
    /// button stays disabled.
    /// </summary>
    private IEnumerable<(McpClient Client, McpClientState State)> Gallery =>
        _states.Where(s => s.State is McpClientState.NotActivated or McpClientState.Unreadable);

    private bool CannotActivate => CannotActivateReason is not null;

    /// <summary>Why no client can start the server at all, or <c>null</c> when some can.</summary>
    private string? CannotActivateReason
    {
        get
        {
            var clients = Clients;
            // The null entry is checked first, so a build without the command says so even when it
            // also runs from a temporary location.
            return clients switch
            {
                { Entry: null } => "This build carries no bridavan command, so no client can start BridaVan MCP. Installed versions of BridaVan Desktop carry it.",
                { FromTemporaryLocation: true } => "BridaVan Desktop runs from the disk image or a temporary copy. Move it to Applications and open it from there to activate a client.",
                _ => null
            };
        }
    }

    private string SwitchText => _enabled
        ? "On. The activated clients can use your projects."
        : "Off. bridavan mcp refuses to start, and a running server refuses its next call. The clients' entries stay.";

    protected override async Task OnInitializedAsync()
    {
        Refresh();
        var config = Config;
        if (config is not null)
        {
            // Without a configuration service the switch starts off and cannot be changed, because
            // SetEnabledAsync returns early.
            _enabled = (await config.ReadAsync()).Enabled;
        }
        if (Clients is not null)
        {
            // Not awaited on purpose: the loop runs for as long as the card is open and ends when
            // Dispose cancels the token.
            RefreshWhileOpenAsync(_closing.Token);
        }
    }

    /// <summary>
    /// Keeps the card showing what the client's configuration contains now, so a client that is started or
    /// closed is taken for what it is when the page is simply open.
    /// </summary>
    private async Task RefreshWhileOpenAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(RefreshInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                // Refresh and StateHasChanged must run on the renderer's context, because the
                // timer tick arrives on a thread-pool thread.
                await InvokeAsync(() =>
                {
                    // The state list is snapshotted by client id and state so a tick that finds
                    // nothing new skips the re-render; the card then repaints only when some
                    // client's state actually changed.
                    var before = _states.Select(s => (Id: s.Client.Id, s.State)).ToList();
                    Refresh();
                    if (!before.SequenceEqual(_states.Select(s => (Id: s.Client.Id, s.State))))
                    {
                        StateHasChanged();
                    }
                });
            }
        }
        catch (OperationCanceledException)
        {
            // The page was closed.
        }
    }

    public void Dispose()
    {
        // Cancelling stops the refresh loop; it then leaves through the OperationCanceledException
        // handler.
        _closing.Cancel();
        _closing.Dispose();
    }

    /// <summary>What the user was last told about one client; a failed action stays until the next one.</summary>
    private sealed record ClientNotice(string ClientId, string Message, bool Failed);

    /// <summary>The message under a client's row, written if what the user was last told was about it.</summary>
    private RenderFragment? NoticeFor(McpClient client) =>
        _notice is { } notice && notice.ClientId == client.Id
            ? alert =>
            {
                alert.OpenComponent<DismissibleAlert>(123);
                alert.AddComponentParameter(124, "Variant", notice.Failed ? AlertVariant.Destructive : AlertVariant.Success);
                // Dismissing clears the one notice the card holds, whichever client it belongs to.
                alert.AddComponentParameter(125, "OnDismiss", EventCallback.Factory.Create(this, () => { _notice = null; }));
                alert.AddAttribute(126, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenElement(127, "span");
                    content.AddAttribute(128, "class", "break-words");
                    content.AddContent(129, notice.Message);
                    content.CloseElement();
                }));
                alert.CloseComponent();
            }
            : null;

    /// <summary>Looks at every known client anew.</summary>
    private void Refresh()
    {
        // With an entry, a client's state comes from its configuration and clients without this
        // app's entry are dropped; without one, only available clients are listed as Available, so
        // none shows as Activated or Drifted.
        _states = Clients?.Entry is { } entry
            ? Clients.Clients.Select(c => (client: c, state: c.StateFor(entry))).Where(s => s.state != McpClientState.Unavailable).ToList()
            : (Clients?.Clients.Where(c => c.IsAvailable).Select(c => (client: c, state: McpClientState.NotActivated)) ?? []).ToList();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Without the clients service the card renders nothing at all.
        if (Clients is not { } clients)
        {
            return;
        }

        builder.OpenComponent<Section>(0);
        builder.AddComponentParameter(1, "Title", "BridaVan MCP");
        builder.AddComponentParameter(2, "Description", "Lets AI agents, such as Claude Code or Cursor, work with your BridaVan projects through bridavan mcp.");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(a =>
        {
            a.OpenElement(4, "div");
            a.AddAttribute(5, "class", "flex items-center justify-between gap-4");
            a.OpenElement(6, "div");
            a.AddAttribute(7, "class", "min-w-0");
            a.AddMarkupContent(8, "<div class=\"text-sm font-medium\">Allow AI agents</div>");
            a.OpenElement(9, "p");
            a.AddAttribute(10, "class", "text-xs text-muted-foreground mt-0.5");
            a.AddContent(11, SwitchText);
            a.CloseElement();
            a.CloseElement();
            a.OpenComponent<BbSwitch>(13);
            a.AddComponentParameter(14, "Size", SwitchSize.Small);
            a.AddComponentParameter(15, "AriaLabel", _enabled ? "Turn off BridaVan MCP" : "Turn on BridaVan MCP");
            a.AddComponentParameter(16, "Checked", _enabled);
            a.AddComponentParameter(17, "CheckedChanged", EventCallback.Factory.Create<bool>(this, SetEnabledAsync));
            a.CloseComponent();
            a.CloseElement();
            if (_switchError is { } switchError)
            {
                a.OpenComponent<DismissibleAlert>(18);
                a.AddComponentParameter(19, "Variant", AlertVariant.Destructive);
                a.AddComponentParameter(20, "OnDismiss", EventCallback.Factory.Create(this, () => { _switchError = null; }));
                a.AddAttribute(21, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenElement(22, "span");
                    content.AddAttribute(23, "class", "break-words");
                    content.AddContent(24, switchError);
                    content.CloseElement();
                }));
                a.CloseComponent();
            }
        }));
        builder.CloseComponent();

        builder.OpenComponent<Section>(25);
        builder.AddComponentParameter(26, "Title", "Activated clients");
        builder.AddComponentParameter(27, "Description", "The clients whose configuration starts bridavan mcp of this app.");
        builder.AddAttribute(28, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<ItemList>(29);
            b.AddComponentParameter(30, "AriaLabel", "Activated clients");
            b.AddComponentParameter(31, "IsEmpty", !Activated.Any());
            b.AddAttribute(32, "Empty", (RenderFragment)(empty =>
                empty.AddMarkupContent(33, "<p class=\"text-xs text-muted-foreground\">No client uses BridaVan MCP yet. Activate one below.</p>")));
            b.AddAttribute(34, "ChildContent", (RenderFragment)(list =>
            {
                foreach (var (client, state) in Activated)
                {
                    list.OpenComponent<ItemRow>(35);
                    list.AddComponentParameter(36, "Icon", "bot");
                    list.AddComponentParameter(37, "Title", client.Name);
                    list.AddComponentParameter(38, "Subtitle", ActivatedText(state));
                    list.AddAttribute(39, "Status", (RenderFragment)(status =>
                    {
                        status.OpenComponent<StatusMarker>(40);
                        status.AddComponentParameter(41, "Tone", state == McpClientState.Activated ? StatusTone.Success : StatusTone.Warning);
                        status.AddComponentParameter(42, "Label", state == McpClientState.Activated ? "Activated" : "Outdated");
                        status.CloseComponent();
                    }));
                    list.AddAttribute(43, "Actions", (RenderFragment)(actions =>
                    {
                        if (state == McpClientState.Outdated)
                        {
                            actions.OpenComponent<BbButton>(44);
                            actions.AddComponentParameter(45, "Size", ButtonSize.Sm);
                            // Repair writes the current entry, so it is disabled under the same
                            // conditions as Activate.
                            actions.AddComponentParameter(46, "Disabled", CannotActivate);
                            actions.AddComponentParameter(47, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RunAsync(client, RepairAsync)));
                            actions.AddAttribute(48, "ChildContent", (RenderFragment)(text => text.AddContent(49, "Repair")));
                            actions.CloseComponent();
                        }
                        actions.OpenComponent<BbButton>(50);
                        actions.AddComponentParameter(51, "Variant", ButtonVariant.Outline);
                        actions.AddComponentParameter(52, "Size", ButtonSize.Sm);
                        actions.AddComponentParameter(53, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _deactivating = client; }));
                        actions.AddAttribute(54, "ChildContent", (RenderFragment)(text => text.AddContent(55, "Deactivate…")));
                        actions.CloseComponent();
                    }));
                    list.AddAttribute(56, "ChildContent", (RenderFragment)(row => row.AddContent(57, NoticeFor(client))));
                    list.CloseComponent();
                }
            }));
            b.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<Section>(58);
        builder.AddComponentParameter(59, "Title", "Clients");
        builder.AddComponentParameter(60, "Description", "BridaVan adds its entry through each client's own way of installing a server.");
        builder.AddAttribute(61, "ChildContent", (RenderFragment)(c =>
        {
            if (CannotActivateReason is { } reason)
            {
                c.OpenElement(62, "p");
                c.AddAttribute(63, "class", "text-xs text-muted-foreground");
                c.AddContent(64, reason);
                c.CloseElement();
            }
            c.OpenComponent<ItemList>(65);
            c.AddComponentParameter(66, "AriaLabel", "Clients");
            c.AddAttribute(67, "ChildContent", (RenderFragment)(list =>
            {
                foreach (var (client, state) in Gallery)
                {
                    list.OpenComponent<ItemRow>(68);
                    list.AddComponentParameter(69, "Icon", "bot");
                    list.AddComponentParameter(70, "Title", client.Name);
                    list.AddComponentParameter(71, "Subtitle", GalleryText(state));
                    list.AddAttribute(72, "Actions", (RenderFragment)(actions =>
                    {
                        actions.OpenComponent<BbButton>(73);
                        actions.AddComponentParameter(74, "Size", ButtonSize.Sm);
                        // Activate also needs an entry and a permanent location, both covered by
                        // CannotActivate.
                        actions.AddComponentParameter(75, "Disabled", CannotActivate || state == McpClientState.Unreadable);
                        actions.AddComponentParameter(76, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RunAsync(client, ActivateAsync)));
                        actions.AddAttribute(77, "ChildContent", (RenderFragment)(text => text.AddContent(78, "Activate")));
                        actions.CloseComponent();
                    }));
                    list.AddAttribute(79, "ChildContent", (RenderFragment)(row => row.AddContent(80, NoticeFor(client))));
                    list.CloseComponent();
                }
                list.OpenComponent<ItemRow>(81);
                list.AddComponentParameter(82, "Icon", "bot");
                list.AddComponentParameter(83, "Title", "Microsoft Copilot");
                list.AddComponentParameter(84, "Subtitle", "The Copilot app for Windows does not take MCP servers yet.");
                list.AddComponentParameter(85, "Muted", true);
                list.AddAttribute(86, "Status", (RenderFragment)(status =>
                {
                    status.OpenComponent<StatusMarker>(87);
                    status.AddComponentParameter(88, "Tone", StatusTone.Neutral);
                    status.AddComponentParameter(89, "Label", "Coming soon");
                    status.CloseComponent();
                }));
                list.CloseComponent();
            }));
            c.CloseComponent();
        }));
        builder.CloseComponent();

        // The copy section only appears when there is a command to copy.
        if (clients.Entry is { } entry)
        {
            builder.OpenComponent<Section>(90);
            builder.AddComponentParameter(91, "Title", "Other clients");
            builder.AddComponentParameter(92, "Description", "For a client that is not in the list: give it this command, or this entry in its JSON configuration.");
            builder.AddAttribute(93, "Actions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<BbButton>(94);
                actions.AddComponentParameter(95, "Variant", ButtonVariant.Outline);
                actions.AddComponentParameter(96, "Size", ButtonSize.Sm);
                actions.AddComponentParameter(97, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showOther = !_showOther; }));
                actions.AddAttribute(98, "ChildContent", (RenderFragment)(text => text.AddContent(99, _showOther ? "Hide" : "Add other client")));
                actions.CloseComponent();
            }));
            builder.AddAttribute(100, "ChildContent", (RenderFragment)(d =>
            {
                if (_showOther)
                {
                    d.OpenComponent<CopyBlock>(101);
                    d.AddComponentParameter(102, "Label", "Command");
                    d.AddComponentParameter(103, "Text", entry.CommandLine);
                    d.AddComponentParameter(104, "OnCopy", EventCallback.Factory.Create<string>(this, CopyAsync));
                    d.CloseComponent();
                    d.OpenComponent<CopyBlock>(106);
                    d.AddComponentParameter(107, "Label", "JSON");
                    d.AddComponentParameter(108, "Text", entry.Json);
                    d.AddComponentParameter(109, "OnCopy", EventCallback.Factory.Create<string>(this, CopyAsync));
                    d.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<Section>(110);
        builder.AddComponentParameter(111, "Title", "What agents can do");
        builder.AddComponentParameter(112, "Description", "The same things you do in BridaVan Desktop, on the projects you name.");
        builder.AddAttribute(113, "ChildContent", (RenderFragment)(c =>
            c.AddMarkupContent(114, "<ul class=\"text-xs text-muted-foreground list-disc pl-4 space-y-1\"><li>Read and write tests, procedures and test plans. A file with unsaved changes in BridaVan Desktop is never overwritten.</li>\n            <li>Start runs, follow them and read their reports. A run shows the source MCP and the client's name. Runs go through the run service (General), which starts by itself when an agent starts a run.</li>\n            <li>Add, pause and remove triggers, and create management reports.</li>\n            <li>Use PromptForge, TestForge, ToolForge and Dreaming.</li></ul>")));
        builder.CloseComponent();

        // The dialog exists only while a client is picked; cancelling or confirming clears the
        // choice and closes it.
        if (_deactivating is { } doomed)
        {
            builder.OpenComponent<ConfirmDialog>(115);
            builder.AddComponentParameter(116, "Open", true);
            builder.AddComponentParameter(117, "Title", "Remove BridaVan MCP from " + doomed.Name + "?");
            builder.AddComponentParameter(118, "Description", "The client no longer sees BridaVan's tools. Its other servers stay.");
            builder.AddComponentParameter(119, "ConfirmText", "Remove");
            builder.AddComponentParameter(120, "Destructive", true);
            builder.AddComponentParameter(121, "OnConfirm", EventCallback.Factory.Create(this, () => DeactivateAsync(doomed)));
            builder.AddComponentParameter(122, "OnCancel", EventCallback.Factory.Create(this, () => { _deactivating = null; }));
            builder.CloseComponent();
        }
    }

    /// <summary>The subtitle of an already activated client, said to the user without its internal name.</summary>
    private static string ActivatedText(McpClientState state) => state == McpClientState.Activated
        ? "Starts bridavan mcp of this app."
        : "Starts bridavan mcp of a copy of BridaVan Desktop that moved or is gone.";

    private static string? GalleryText(McpClientState state) => state == McpClientState.Unreadable
        ? "Its configuration file is no valid JSON. Fix it in the client first."
        : null;

    /// <summary>Writes the switch and shows what it says, so a failed write is not mistaken for a working one.</summary>
    private async Task SetEnabledAsync(bool enabled)
    {
        if (Config is not { } config)
        {
            return;
        }
        try
        {
            // The switch shows the value read back from the saved configuration, not the one
            // requested, so it only moves when the write took effect.
            _enabled = (await config.ChangeAsync(c => c with { Enabled = enabled })).Enabled;
        }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
            // The switch keeps its previous value here; the error stays until the user dismisses
            // it.
            _switchError = "Could not change BridaVan MCP: " + e.Message;
        }
    }

    /// <summary>Activates this app at the client. <paramref name="client"/> is already available.</summary>
    private Task<McpActivation> ActivateAsync(McpClient client) => client.ActivateAsync(Clients!.Entry!);

    /// <summary>Brings a broken entry back to this app.</summary>
    private Task<McpActivation> RepairAsync(McpClient client) => client.RepairAsync(Clients!.Entry!);

    /// <summary>Runs a change at a client, telling the user when it did not work.</summary>
    private async Task RunAsync(McpClient client, Func<McpClient, Task<McpActivation>> change)
    {
        try
        {
            var result = await change(client);
            // An unfinished result that carries a link is not shown as a failure, since the
            // message points the user to a next step rather than reporting an error.
            _notice = new ClientNotice(client.Id, result.Message, !result.Done && result.Link is null);
        }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
            _notice = new ClientNotice(client.Id, "Could not change " + client.Name + ": " + e.Message, Failed: true);
        }
        // Refresh runs after success and failure alike, so the lists show what the client's
        // configuration holds after the attempt.
        Refresh();
    }

    /// <summary>Removes this app's entry from <paramref name="client"/>'s configuration.</summary>
    private async Task DeactivateAsync(McpClient client)
    {
        // The dialog is closed before the removal runs, so it does not stay open while the client
        // is changed or after it failed.
        _deactivating = null;
        await RunAsync(client, c => c.DeactivateAsync());
    }

    /// <summary>Copies a block of configuration to the clipboard.</summary>
    private async Task CopyAsync(string text)
    {
        try
        {
            // The clipboard call can fail, for example without permission; such a failure is
            // swallowed and no toast is shown.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", text);
            ToastService.Success("Copied to clipboard.");
        }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
        }
    }
}
