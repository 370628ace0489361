using System.Linq.Expressions;
using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Operations.Run.Engine.Mcp;
using BridaVan.Persistence;
using BridaVan.Projects.Extending;
using BridaVan.TestCenter.Components.Utils;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using static BridaVan.TestCenter.Components.Utils.McpServerForm;

namespace BridaVan.TestCenter.Components.Pages.Utils;

[Route("/utils/mcp")]
public class UtilsMcp : ComponentBase, IDisposable
{
    private readonly LoopHandlers _loop = new();

    private McpConfig _config = new();

    /// <summary>Live probe outcome per server — not persisted.</summary>
    private readonly Dictionary<string, (bool Ok, int ToolCount, string Error)> _status = [];

    private readonly HashSet<string> _probing = [];

    [Inject]
    private ToastService Toast { get; set; } = null!;

    [Inject]
    private Shared.Secrets.ISecretStore SecretStore { get; set; } = null!;

    [Inject]
    private ProjectManager Project { get; set; } = null!;

    private BridaVan.DesignSystem.Components.ListDetail _list = null!;

    private bool _showDialog;
    private McpServerConfig? _editing;
    private string _newName = "";
    private string _newUrl = "";
    private string _newHeaders = "";
    private bool _newIgnoreFailure = true;

    /// <summary>
    /// The same key ties the errors returned from SubmitAsync to the EditorFieldError placed under
    /// the headers section.
    /// </summary>
    private const string ServerField = "server";

    private McpServerConfig? _pendingRemove;

    /// <summary>Snapshot of the form taken when the dialog opens.</summary>
    private string _openedWith = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "MCP Servers")));
        builder.CloseComponent();

        builder.OpenComponent<BridaVan.DesignSystem.Components.ListDetail>(3);
        builder.AddComponentParameter(4, "Open", _showDialog);
        // A key is given only while the editor is open. "new" is used for the add editor, and
        // "server:" plus the name for an edit.
        builder.AddComponentParameter(5, "OpenKey", _showDialog ? KeyOf(_editing) : null);
        // Passed as a delegate so the list reads the current field values whenever it asks. A
        // plain bool would be frozen at render time. It is never dirty while the editor is closed.
        builder.AddComponentParameter(6, "IsDirty", new Func<bool>(() => _showDialog && EditedFields() != _openedWith));
        builder.AddComponentParameter(7, "DetailName", _editing?.Name ?? "the new server");
        builder.AddAttribute(8, "Detail", Detail);
        builder.AddAttribute(9, "ChildContent", ServerList);
        builder.AddComponentReferenceCapture(10, component => _list = (BridaVan.DesignSystem.Components.ListDetail)component);
        builder.CloseComponent();

        builder.OpenComponent<McpDeleteDialog>(11);
        builder.AddComponentParameter(12, "Server", _pendingRemove);
        builder.AddComponentParameter(13, "OnConfirm", EventCallback.Factory.Create(this, ConfirmRemoveAsync));
        // Clearing the pending server closes the delete dialog without changing anything.
        builder.AddComponentParameter(14, "OnCancel", EventCallback.Factory.Create(this, () => _pendingRemove = null));
        builder.CloseComponent();
    }

    private RenderFragment AddAction => builder =>
    {
        builder.OpenComponent<BbButton>(0);
        builder.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAddDialogAsync));
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<BlazorBlueprint.Icons.Lucide.Components.LucideIcon>(3);
            content.AddComponentParameter(4, "Name", "plus");
            content.AddComponentParameter(5, "Size", 14);
            content.CloseComponent();
            content.AddContent(6, "Add MCP");
        }));
        builder.CloseComponent();
    };

    private RenderFragment Detail => builder =>
    {
        builder.OpenComponent<FullPageEditor>(0);
        builder.AddComponentParameter(1, "Parent", "MCP Servers");
        builder.AddComponentParameter(2, "Title", _editing is null ? "Add MCP server" : "Edit " + _editing.Name);
        builder.AddComponentParameter(3, "Description", "An MCP server's tools join the agent at run start.");
        builder.AddComponentParameter(4, "SaveText", _editing is null ? "Add server" : "Save server");
        builder.AddComponentParameter(5, "SavingText", "Saving…");
        builder.AddComponentParameter(6, "OnSave", new Func<Task<IReadOnlyList<EditorError>>>(SubmitAsync));
        builder.AddComponentParameter(7, "OnCancel", EventCallback.Factory.Create(this, CloseDialog));
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(form =>
        {
            form.OpenComponent<Section>(9);
            form.AddComponentParameter(10, "Title", "Server");
            form.AddComponentParameter(11, "Description", "The name the agent's tools are grouped under, and where the server listens.");
            form.AddAttribute(12, "ChildContent", (RenderFragment)(section =>
            {
                section.OpenComponent<BbField>(13);
                section.AddAttribute(14, "ChildContent", (RenderFragment)(@field =>
                {
                    @field.OpenComponent<BbFieldLabel>(15);
                    @field.AddComponentParameter(16, "For", "mcp-name");
                    @field.AddAttribute(17, "ChildContent", (RenderFragment)(label => label.AddContent(18, "Name")));
                    @field.CloseComponent();

                    @field.OpenComponent<BbInput>(19);
                    @field.AddComponentParameter(20, "Id", "mcp-name");
                    @field.AddComponentParameter(21, "data-field", "name");
                    @field.AddComponentParameter(22, "Placeholder", "my-mcp");
                    @field.AddComponentParameter(23, "Value", _newName);
                    @field.AddComponentParameter(24, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _newName = value));
                    @field.AddComponentParameter(25, "ValueExpression", (Expression<Func<string>>)(() => _newName));
                    @field.CloseComponent();
                }));
                section.CloseComponent();

                section.OpenComponent<BbField>(26);
                section.AddAttribute(27, "ChildContent", (RenderFragment)(@field =>
                {
                    @field.OpenComponent<BbFieldLabel>(28);
                    @field.AddComponentParameter(29, "For", "mcp-url");
                    @field.AddAttribute(30, "ChildContent", (RenderFragment)(label => label.AddContent(31, "URL")));
                    @field.CloseComponent();

                    @field.OpenComponent<CodeInput>(32);
                    @field.AddComponentParameter(33, "Id", "mcp-url");
                    @field.AddComponentParameter(34, "data-field", "url");
                    @field.AddComponentParameter(35, "Placeholder", "https://mcp.example.com/sse");
                    @field.AddComponentParameter(36, "Value", _newUrl);
                    @field.AddComponentParameter(37, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _newUrl = value));
                    @field.AddComponentParameter(38, "ValueExpression", (Expression<Func<string>>)(() => _newUrl));
                    @field.CloseComponent();
                }));
                section.CloseComponent();
            }));
            form.CloseComponent();

            form.OpenComponent<Section>(39);
            form.AddComponentParameter(40, "Title", "Headers");
            form.AddComponentParameter(41, "Description", "Sent with every request to the server. Optional, one per line.");
            form.AddAttribute(42, "ChildContent", (RenderFragment)(section =>
            {
                section.OpenComponent<BbField>(43);
                section.AddComponentParameter(44, "Class", "w-full");
                section.AddAttribute(45, "ChildContent", (RenderFragment)(@field =>
                {
                    @field.OpenComponent<CodeTextarea>(46);
                    @field.AddComponentParameter(47, "Id", "mcp-headers");
                    @field.AddComponentParameter(48, "AriaLabel", "Headers");
                    @field.AddComponentParameter(49, "Placeholder", "Authorization: Bearer ${MCP_TOKEN}");
                    @field.AddComponentParameter(50, "Value", _newHeaders);
                    @field.AddComponentParameter(51, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _newHeaders = value));
                    @field.AddComponentParameter(52, "ValueExpression", (Expression<Func<string>>)(() => _newHeaders));
                    @field.CloseComponent();

                    @field.OpenComponent<BbFieldDescription>(53);
                    @field.AddComponentParameter(54, "Class", "max-w-none");
                    @field.AddAttribute(55, "ChildContent", (RenderFragment)(description =>
                    {
                        description.AddMarkupContent(56, "Use ");
                        description.AddMarkupContent(57, "<span class=\"font-mono\">${NAME}</span> to reference a secret from Extending → Secrets\n                    (environment variables work too) — literal credentials in this file trigger a warning.");
                    }));
                    @field.CloseComponent();
                }));
                section.CloseComponent();

                section.OpenComponent<EditorFieldError>(58);
                section.AddComponentParameter(59, "Field", ServerField);
                section.CloseComponent();
            }));
            form.CloseComponent();

            form.OpenComponent<Section>(60);
            form.AddComponentParameter(61, "Title", "When it cannot be connected");
            form.AddComponentParameter(62, "Description", "On: the run starts without this server's tools, and its log shows a warning. Off: the run does not start, because the tests need this server.");
            form.AddAttribute(63, "ChildContent", (RenderFragment)(section =>
            {
                section.OpenComponent<BbField>(64);
                section.AddComponentParameter(65, "Orientation", FieldOrientation.Horizontal);
                section.AddAttribute(66, "ChildContent", (RenderFragment)(@field =>
                {
                    @field.OpenComponent<BbCheckbox>(67);
                    @field.AddComponentParameter(68, "Id", "mcp-ignore-failure");
                    @field.AddComponentParameter(69, "data-field", "ignore-failure");
                    @field.AddComponentParameter(70, "Checked", _newIgnoreFailure);
                    @field.AddComponentParameter(71, "CheckedChanged", EventCallback.Factory.Create<bool>(this, value => _newIgnoreFailure = value));
                    @field.CloseComponent();

                    @field.OpenComponent<BbFieldLabel>(72);
                    @field.AddComponentParameter(73, "For", "mcp-ignore-failure");
                    @field.AddAttribute(74, "ChildContent", (RenderFragment)(label => label.AddContent(75, "Runs go on without this server when it cannot be connected")));
                    @field.CloseComponent();
                }));
                section.CloseComponent();
            }));
            form.CloseComponent();
        }));
        builder.CloseComponent();
    };

    private RenderFragment ServerList => builder =>
    {
        builder.OpenComponent<ExtendingPage>(0);
        builder.AddComponentParameter(1, "Section", "mcp");
        builder.AddComponentParameter(2, "Title", "MCP Servers");
        builder.AddComponentParameter(3, "Description", "External MCP servers whose tools join the agent at run start (utils/mcp.json).");
        builder.AddComponentParameter(4, "Actions", AddAction);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(page =>
        {
            page.OpenComponent<ItemList>(6);
            page.AddComponentParameter(7, "AriaLabel", "MCP servers");
            page.AddComponentParameter(8, "IsEmpty", _config.Servers.Count == 0);
            page.AddAttribute(9, "Empty", (RenderFragment)(empty =>
            {
                empty.OpenComponent<UtilsEmptyState>(10);
                empty.AddComponentParameter(11, "Icon", "server-off");
                empty.AddComponentParameter(12, "Title", "No MCP servers registered");
                empty.AddAttribute(13, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(14, "Connect an external MCP server by URL. Its tools join the agent at run start.")));
                empty.CloseComponent();
            }));
            page.AddAttribute(15, "ChildContent", (RenderFragment)(rows =>
            {
                foreach (var server in _config.Servers)
                {
                    (bool Ok, int ToolCount, string Error)? status = _status.TryGetValue(server.Name, out var outcome) ? outcome : null;

                    rows.OpenComponent<McpServerRow>(16);
                    rows.AddComponentParameter(17, "Server", server);
                    // Compares instances, not names. After LoadConfig replaces the list, the open
                    // editor's server no longer matches any row.
                    rows.AddComponentParameter(18, "Selected", _showDialog && ReferenceEquals(_editing, server));
                    rows.AddComponentParameter(19, "Status", status);
                    rows.AddComponentParameter(20, "Probing", _probing.Contains(server.Name));
                    rows.AddComponentParameter(21, "Warning", LiteralCredentialWarning(server));
                    rows.AddComponentParameter(22, "OnProbe", EventCallback.Factory.Create(this, _loop.For(server, StartProbe)));
                    rows.AddComponentParameter(23, "OnEdit", EventCallback.Factory.Create(this, _loop.For(server, OpenEditDialogAsync)));
                    rows.AddComponentParameter(24, "OnToggle", EventCallback.Factory.Create(this, _loop.For(server, ToggleAsync)));
                    rows.AddComponentParameter(25, "OnRemove", EventCallback.Factory.Create(this, _loop.For(server, AskRemove)));
                    rows.CloseComponent();
                }
            }));
            page.CloseComponent();
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// The probe task is discarded, so the click handler returns at once while the row updates
    /// itself as the probe runs.
    /// </summary>
    private void StartProbe(McpServerConfig server) => ProbeAsync(server);

    private void AskRemove(McpServerConfig server) => _pendingRemove = server;

    /// <summary>Everything an open editor holds, joined for comparison with the snapshot.</summary>
    private string EditedFields() => string.Join('\u001f', _newName, _newUrl, _newHeaders, _newIgnoreFailure);

    /// <summary>
    /// The "server:" prefix keeps a server that is literally named "new" from sharing the add
    /// editor's key.
    /// </summary>
    private static string KeyOf(McpServerConfig? server) => server is null ? "new" : "server:" + server.Name;

    /// <summary>Opens the editor and snapshots the form — through the list's open call when the list is mounted.</summary>
    private Task OpenDetailAsync(string key, Action open)
    {
        // The list reference is only captured during render. Before that, the editor is opened
        // directly. Afterwards, opening goes through the list's OpenAsync with the same
        // open-and-snapshot step.
        if (_list is null)
        {
            open();
            // The snapshot is taken after open() has filled the fields, so a freshly opened editor
            // compares equal to itself and is not dirty.
            _openedWith = EditedFields();
            return Task.CompletedTask;
        }

        return _list.OpenAsync(key, EventCallback.Factory.Create(this, () =>
        {
            open();
            _openedWith = EditedFields();
        }));
    }

    private Task OpenAddDialogAsync() => OpenDetailAsync(KeyOf(null), () =>
    {
        _editing = null;
        _newName = "";
        _newUrl = "";
        _newHeaders = "";
        // The default matches the field initializer, so new servers let runs continue when the
        // server cannot be connected.
        _newIgnoreFailure = true;
        _showDialog = true;
    });

    private Task OpenEditDialogAsync(McpServerConfig server) => OpenDetailAsync(KeyOf(server), () =>
    {
        _editing = server;
        _newName = server.Name;
        _newUrl = server.Url;
        _newHeaders = FormatHeaders(server.Headers);
        _newIgnoreFailure = server.IgnoreFailure;
        _showDialog = true;
    });

    private void CloseDialog()
    {
        _showDialog = false;
        _editing = null;
    }

    protected override void OnInitialized()
    {
        Project.Changed += OnProjectChanged;
        LoadConfig();
    }

    protected override void OnAfterRender(bool firstRender)
    {
        if (!firstRender)
        {
            return;
        }

        // Probes start only once, after the first render, so the list appears before any server
        // answers. Each probe re-renders its own row. Reloads from OnProjectChanged do not start
        // probes.
        foreach (var server in _config.Servers)
        {
            _ = ProbeAsync(server);
        }
    }

    private void OnProjectChanged() =>
        InvokeAsync(() =>
        {
            LoadConfig();
            StateHasChanged();
        });

    /// <summary>
    /// Unsubscribing stops the project manager from calling into this page after it is gone.
    /// </summary>
    public void Dispose() => Project.Changed -= OnProjectChanged;

    private void LoadConfig()
    {
        // With no current project, the last loaded config stays in place. Before any load, that is
        // an empty one.
        if (Project.Current is { } project)
        {
            _config = ProjectMcpServers.Read(ProjectRoot.Of(project.FullPath));
        }
    }

    /// <summary>Warns when a header holds a literal value instead of a placeholder.</summary>
    private static string? LiteralCredentialWarning(McpServerConfig server)
    {
        // Blank values are skipped. Any other value that EnvVarSubstitution.UsesPlaceholder
        // rejects is listed by key. For example, literal values in X-Key and Auth give "Header
        // X-Key, Auth contains a literal value…".
        var literalHeaders = server.Headers
            .Where(h => !string.IsNullOrWhiteSpace(h.Value) && !EnvVarSubstitution.UsesPlaceholder(h.Value))
            .Select(h => h.Key)
            .ToList();
        return literalHeaders.Count == 0
            ? null
            : $"Header {string.Join(", ", literalHeaders)} contains a literal value — store it as a secret (Utils → Secrets) and reference it as ${{NAME}}.";
    }

    private async Task ProbeAsync(McpServerConfig server)
    {
        // The row is marked as probing and its old outcome cleared before the first await. This
        // way it shows the probe in progress rather than a stale result.
        _probing.Add(server.Name);
        _status.Remove(server.Name);
        // InvokeAsync is used because this method also runs as a discarded task from
        // OnAfterRender, SubmitAsync and StartProbe, and may resume off the renderer's context.
        await InvokeAsync(StateHasChanged);

        var secrets = await SecretStore.GetAllAsync();
        // The probe is given no cancellation, so it runs to completion even if the page is left.
        var result = await McpToolConnector.ProbeAsync(server, CancellationToken.None, secrets);

        _probing.Remove(server.Name);
        // Stored under the name the probe started with, even if the server was renamed while the
        // probe ran.
        _status[server.Name] = result;
        await InvokeAsync(StateHasChanged);
    }

    private async Task<IReadOnlyList<EditorError>> SubmitAsync()
    {
        if (Project.Current is not { } project)
        {
            return [];
        }

        // OriginalName is null for a new server and the name the editor opened with for an edit.
        // That lets a rename be matched to its old entry.
        var draft = new McpServerDraft(_newName, _newUrl, _newHeaders, _newIgnoreFailure)
        {
            OriginalName = _editing?.Name
        };

        McpServerConfig saved;
        try
        {
            // ArgumentException and ProjectOperationException come back as a field error under
            // ServerField, and the editor stays open with the user's input.
            saved = await ProjectMcpServers.SaveAsync(ProjectRoot.Of(project.FullPath), draft);
        }
        catch (Exception ex) when (ex is ArgumentException or ProjectOperationException)
        {
            // Render as an inline field error inside the dialog.
            return [new EditorError(null, ServerField, ex.Message)];
        }
        catch (Exception ex) when (Shared.Boundary.Tolerates(ex))
        {
            Toast.Error(ex.Message, "Couldn't save the MCP configuration");
            return [];
        }

        // The edited server's previous outcome no longer applies.
        if (_editing is { } renamed)
        {
            _status.Remove(renamed.Name);
        }

        // The list is reloaded before the editor closes, so rows hold the instances that were just
        // written.
        LoadConfig();
        _newName = "";
        _newUrl = "";
        _newHeaders = "";
        CloseDialog();
        // The saved server is probed under its current name, which refills the status removed
        // above.
        _ = ProbeAsync(saved);
        return [];
    }

    private Task ToggleAsync(McpServerConfig server) =>
        ChangeAsync(root => ProjectMcpServers.SetEnabledAsync(root, server.Name, !server.Enabled));

    private Task ConfirmRemoveAsync()
    {
        // A confirm with nothing pending does nothing.
        if (_pendingRemove is not { } server)
        {
            return Task.CompletedTask;
        }

        // Cleared before removing, so the confirm dialog closes whether or not the removal
        // succeeds.
        _pendingRemove = null;
        return RemoveAsync(server);
    }

    private Task RemoveAsync(McpServerConfig server)
    {
        // The outcome is dropped before the removal is attempted, so it stays gone even if the
        // removal fails.
        _status.Remove(server.Name);
        return ChangeAsync(root => ProjectMcpServers.RemoveAsync(root, server.Name));
    }

    private async Task ChangeAsync(Func<ProjectRoot, Task> change)
    {
        // With no project open, the change is skipped silently and nothing is reloaded.
        if (Project.Current is not { } project)
        {
            return;
        }

        try
        {
            await change(ProjectRoot.Of(project.FullPath));
        }
        catch (Exception ex) when (Shared.Boundary.Tolerates(ex))
        {
            Toast.Error(ex.Message, "Couldn't save the MCP configuration");
        }

        // Reloads on success and on a tolerated failure alike, so the list always shows what the
        // file now holds.
        LoadConfig();
    }
}
