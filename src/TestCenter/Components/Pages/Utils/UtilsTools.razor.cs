using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Operations.Run.Engine.Tools;
using BridaVan.Persistence;
using BridaVan.Projects.Extending;
using BridaVan.Shared;
using BridaVan.Shared.Secrets;
using BridaVan.TestCenter.Components.Utils;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using Microsoft.AspNetCore.Components;

namespace BridaVan.TestCenter.Components.Pages.Utils;

public partial class UtilsTools : IDisposable
{
    [Inject] private BlazorBlueprint.Components.ToastService Toast { get; set; } = null!;
    [Inject] private ISecretStore Secrets { get; set; } = null!; // Findings here are best-effort: a vault with no provider has nothing to warn about.
    [Inject] private ProjectManager Project { get; set; } = null!;

    private readonly LoopHandlers _loop = new();
    private string _search = "";
    private bool _configOpen;
    private BridaVan.Operations.Run.Engine.Tools.ToolCatalogEntry? _configEntry;
    private bool _configEnabling;
    private bool _showDefaults;
    private bool _confirmShowDefaults;
    private int _authenticators;
    private BridaVan.DesignSystem.Components.ListDetail? _list;
    private BridaVan.TestCenter.Components.Utils.StoreToolConfigEditor? _configEditor;

    private ToolsConfig _config = new();

    private static int OptionalCount => ToolCatalog.Entries.Count(e => e.Kind == ToolKind.Optional);
    private static int DefaultCount => ToolCatalog.Entries.Count(e => e.Kind == ToolKind.Default);
    /// <summary>
    /// Only optional tools are counted, matching the "of OptionalCount on" line; defaults never add
    /// to it.
    /// </summary>
    private int EnabledCount => ToolCatalog.Entries.Count(e => e.Kind == ToolKind.Optional && _config.IsEnabled(e.Id, e.Kind));
    private IEnumerable<ToolCatalogEntry> FilteredOptional => Matching(ToolKind.Optional);
    private IEnumerable<ToolCatalogEntry> FilteredDefaults => _showDefaults
        ? Matching(ToolKind.Default)
        : [];

    protected override void OnInitialized()
    {
        Project.Changed += OnProjectChanged;
        ((IProjectScope)Project).Changed += OnProjectSwitched;
        LoadConfig();
    }

    protected override async Task OnInitializedAsync()
    {
        await CountAuthenticatorsAsync();
    }

    private void OnProjectSwitched()
    {
        // A project switch changes which secrets are in view, so the authenticator count is taken
        // again and the page re-rendered on the component's dispatcher; the task is not awaited by
        // the event.
        _ = InvokeAsync(async () =>
        {
            await CountAuthenticatorsAsync();
            StateHasChanged();
        });
    }

    /// <summary>
    /// A change within the current project re-reads the tool configuration only; the authenticator
    /// count is left as it is.
    /// </summary>
    private void OnProjectChanged() => InvokeAsync(() =>
    {
        LoadConfig();
        StateHasChanged();
    });

    public void Dispose()
    {
        Project.Changed -= OnProjectChanged;
        ((IProjectScope)Project).Changed -= OnProjectSwitched;
    }

    private void LoadConfig()
    {
        var project = Project.Current;
        // With no current project the previously loaded configuration stays in place.
        if (project is not null)
            _config = ProjectStoreTools.Read(ProjectRoot.Of(project.FullPath));
    }

    /// <summary>Counts the authenticators among the stored secrets, for the warning on the MFA tool.</summary>
    private async Task CountAuthenticatorsAsync()
    {
        // Without a provider the count is zero, which hides the MFA warning rather than failing.
        if (!Secrets.IsAvailable) { _authenticators = 0; return; }
        try
        {
            var secrets = await Secrets.ListAsync();
            _authenticators = secrets.Count(secret => secret.Kind == SecretKind.Totp);
        }
        catch (Exception e) when (Boundary.Tolerates(e)) { _authenticators = 0; }
    }

    /// <summary>The note under the MFA tool when it is off while the project has authenticators.</summary>
    private string WarningFor(ToolCatalogEntry entry)
    {
        if (entry.Id != "read_mfa_code") return "";
        // The warning shows only while the tool is off and at least one authenticator exists.
        if (_authenticators == 0 || _config.IsEnabled(entry.Id, entry.Kind)) return "";
        // For example, 1 gives "an authenticator" and 3 gives "3 authenticators".
        var many = _authenticators == 1 ? "an authenticator" : $"{_authenticators} authenticators";
        return $"This project has {many}, but the agent cannot read their codes while this is off. " +
               "A test that has to enter a code after the password will not get past that screen.";
    }

    /// <summary>
    /// Shows or hides the default tools. Showing them asks for confirmation first; hiding them does not.
    /// </summary>
    private Task OnShowDefaultsToggledAsync(bool value)
    {
        // Switching on only raises the confirmation; _showDefaults stays false until
        // ConfirmShowDefaults runs.
        if (value) _confirmShowDefaults = true;
        else _showDefaults = false;
        return Task.CompletedTask;
    }

    private void ConfirmShowDefaults()
    {
        _showDefaults = true;
        _confirmShowDefaults = false;
    }

    private void CancelShowDefaults()
    {
        _showDefaults = false;
        _confirmShowDefaults = false;
        // The re-render puts the disclosure back to closed after the dialog is dismissed.
        StateHasChanged();
    }

    /// <summary>
    /// A blank or whitespace search matches every entry of the kind; otherwise it is a
    /// case-insensitive substring match on name, blurb or id.
    /// </summary>
    private IEnumerable<ToolCatalogEntry> Matching(ToolKind kind) => ToolCatalog.Entries
        .Where(e => e.Kind == kind)
        .Where(e => string.IsNullOrWhiteSpace(_search)
                    || e.Name.Contains(_search, StringComparison.OrdinalIgnoreCase)
                    || e.Blurb.Contains(_search, StringComparison.OrdinalIgnoreCase)
                    || e.Id.Contains(_search, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Switching a tool on or off is saved at once, unless switching it on needs configuration first; then the
    /// detail pane opens for it.
    /// </summary>
    private async Task OnToggledAsync(ToolCatalogEntry tool, bool enabled)
    {
        // A tool with config fields is not saved as on here; the editor opens in enabling mode,
        // and nothing is written until the user confirms.
        if (enabled && tool.ConfigFields.Count > 0)
        {
            await OpenDetailAsync(tool.Id, () =>
            {
                _configEntry = tool;
                _configEnabling = true;
                _configOpen = true;
            });
            return;
        }
        await PersistAsync(tool, enabled, _config.ConfigOf(tool.Id)); // Its saved config stays put, set aside, ready if it turns back on.

        // Turning a default tool off without knowing can cause instabilities or unexpected agent behavior, so it is
        // said out loud.
        if (tool.Kind == ToolKind.Default && !enabled)
            Toast.Warning("Disabling a default tool can cause instabilities or unexpected agent behavior.",
                tool.Name + " disabled");
    }

    /// <summary>Opens the configuration editor for a tool from its Setup action.</summary>
    private Task OpenSetupAsync(ToolCatalogEntry tool) => OpenDetailAsync(tool.Id, () =>
    {
        _configEntry = tool;
        _configEnabling = false;
        _configOpen = true;
    });

    /// <summary>
    /// Opens the detail pane for a key through the list, or runs <c>open</c> right away when there is no list yet.
    /// </summary>
    private Task OpenDetailAsync(string key, Action open)
    {
        // Before the list reference is set, the pane state is set directly instead of going
        // through the list's open flow.
        if (_list is null) { open(); return Task.CompletedTask; }
        return _list.OpenAsync(key, EventCallback.Factory.Create(this, open));
    }

    /// <summary>
    /// Saves the edited configuration. A tool that is on but is left with no scripts is switched off, and that is
    /// said.
    /// </summary>
    private async Task OnConfigConfirmedAsync(Dictionary<string, string> values)
    {
        var tool = _configEntry;
        if (tool is null) return;
        // Blank values are left out of what is saved, so a cleared field drops its key.
        var config = values.Where(v => !string.IsNullOrWhiteSpace(v.Value)).ToDictionary(v => v.Key, v => v.Value);
        // The enabling flow always saves the tool as on; a plain Setup edit keeps the tool's
        // current state.
        var enabled = _configEnabling || _config.IsEnabled(tool.Id, tool.Kind);
        var switchedOff = false;
        // Only an edit of a tool that is already on can switch it off; the enabling flow is not
        // checked here.
        if (!_configEnabling && enabled && ToolConfigValidation.HasNoScripts(tool.ConfigFields, values))
        {
            enabled = false;
            switchedOff = true;
        }
        await PersistAsync(tool, enabled, config);

        if (switchedOff)
            Toast.Warning("It has no scripts left. Add a script to switch it on again.", tool.Name + " switched off");
        else
            Toast.Success(_configEnabling ? tool.Name + " enabled" : tool.Name + " settings saved");
        // The pane state is cleared only after saving, so the editor keeps its entry while
        // PersistAsync runs.
        _configOpen = false;
        _configEntry = null;
        _configEnabling = false;
    }

    private void OnConfigCanceled()
    {
        _configOpen = false;
        _configEntry = null;
        _configEnabling = false;
        StateHasChanged();
    }

    /// <summary>Writes this project's configuration down and keeps what is saved, so the list and the editor show it.</summary>
    private async Task PersistAsync(ToolCatalogEntry tool, bool enabled, IReadOnlyDictionary<string, string> config)
    {
        var project = Project.Current;
        // With no current project nothing is written and no message is shown.
        if (project is null) return;
        try
        {
            // The configuration returned by the save replaces the local one, so rows and editor
            // show what was stored.
            _config = await ProjectStoreTools.SaveAsync(ProjectRoot.Of(project.FullPath), tool, enabled, config, default);
        }
        catch (Exception e) when (Boundary.Tolerates(e)) { Toast.Error(e.Message, "Couldn't update the tool configuration"); }
    }
}
