using BridaVan.DesignSystem.Components;
using BridaVan.Shared;
using BridaVan.Shared.Storage;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Text.Json;

namespace BridaVan.TestCenter.Components;

/// <summary>
/// Offers migration when the current project still has a <c>prompts/</c> folder
/// from the old layout. "Don't ask again" remembers the answer in
/// (client-local) storage.
/// </summary>
public class PromptsMigrationDialog : ComponentBase, IDisposable
{
    private const string DismissedKey = "prompts_migration_dismissed";

    private ILocalStorage? _storage;
    private bool _open;
    private bool _hasCustomDeviceInfo;
    private string _capabilitiesAdditions = "";
    private bool _moveAdditions = true;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ConfirmDialog>(0);
        builder.AddComponentParameter(1, "Open", _open);
        builder.AddComponentParameter(2, "Title", "Migrate project");
        builder.AddComponentParameter(3, "Description",
            "This project still has a prompts/ folder. Agent configuration now lives in the project files, so those prompts are no longer read.");
        builder.AddComponentParameter(4, "CancelText", "Later");
        builder.AddComponentParameter(5, "ConfirmText", "Migrate");
        builder.AddComponentParameter(6, "BusyText", "Migrating…");
        builder.AddComponentParameter(7, "OnConfirm", EventCallback.Factory.Create(this, MigrateAsync));
        builder.AddComponentParameter(8, "OnCancel", EventCallback.Factory.Create(this, () => { _open = false; }));
        builder.AddAttribute(9, "Alternative", (RenderFragment)(alt =>
        {
            alt.OpenComponent<BbButton>(10);
            alt.AddComponentParameter(11, "Variant", ButtonVariant.Ghost);
            alt.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissAsync));
            alt.AddAttribute(13, "ChildContent", (RenderFragment)(label => label.AddContent(14, "Don't ask again")));
            alt.CloseComponent();
        }));
        builder.AddAttribute(15, "ChildContent", (RenderFragment)(body =>
        {
            body.OpenElement(16, "div");
            body.AddAttribute(17, "class", "space-y-3 text-sm");

            body.OpenElement(18, "ul");
            body.AddAttribute(19, "class", "space-y-1.5 text-muted-foreground");
            body.OpenElement(20, "li");
            body.AddMarkupContent(21, "<span class=\"font-mono text-foreground\">ui_information.md</span> → ");
            body.OpenElement(22, "span");
            body.AddAttribute(23, "class", "font-mono text-foreground");
            body.AddContent(24, Project.Current?.TestsPath);
            body.AddContent(25, "/ui.md");
            body.CloseElement();
            body.CloseElement();
            body.AddMarkupContent(26, "\n");
            body.AddMarkupContent(27,
                "<li><span class=\"font-mono text-foreground\">report_format.md</span> → <span class=\"font-mono text-foreground\">utils/format.md</span></li>\n");
            body.AddMarkupContent(28,
                "<li><span class=\"font-mono text-foreground\">system_capabilities.md</span> — built into BridaVan now, no longer editable</li>\n");
            body.AddMarkupContent(29,
                "<li><span class=\"font-mono text-foreground\">device_information.md</span> — described by the device profiles (devices.json)</li>");
            body.CloseElement();
            body.AddMarkupContent(30, "\n");
            body.AddMarkupContent(31,
                "<p class=\"text-muted-foreground\">\n" +
                "    Migrating copies the two files that have a new home (existing\n" +
                "    files are never overwritten) and renames the folder to\n" +
                "    <span class=\"font-mono\">prompts_legacy/</span> — nothing is deleted.\n" +
                "</p>");

            // The additions alert and checkbox appear only when the old capabilities file has text
            // beyond the built-in part.
            if (_capabilitiesAdditions.Length > 0)
            {
                body.OpenComponent<BbAlert>(32);
                body.AddComponentParameter(33, "Variant", AlertVariant.Warning);
                body.AddAttribute(34, "ChildContent", (RenderFragment)(alert =>
                {
                    alert.OpenComponent<BbAlertDescription>(35);
                    alert.AddComponentParameter(36, "Class", "space-y-2");
                    alert.AddAttribute(37, "ChildContent", (RenderFragment)(desc =>
                    {
                        desc.AddMarkupContent(38,
                            "<span class=\"block\">\n" +
                            "    Your <span class=\"font-mono\">system_capabilities.md</span> contains text\n" +
                            "    that isn't part of the built-in capabilities. The built-in part is no\n" +
                            "    longer editable — but your additions can live on as rules.\n" +
                            "</span>\n");
                        desc.OpenElement(39, "span");
                        desc.AddAttribute(40, "class", "flex items-center gap-2");
                        desc.OpenComponent<BbCheckbox>(41);
                        desc.AddComponentParameter(42, "Id", "prompts-move-additions");
                        desc.AddComponentParameter(43, "Checked", _moveAdditions);
                        desc.AddComponentParameter(44, "CheckedChanged",
                            EventCallback.Factory.Create<bool>(this, v => { _moveAdditions = v; }));
                        desc.CloseComponent();
                        desc.AddMarkupContent(45, "\n");
                        desc.OpenComponent<BbLabel>(46);
                        desc.AddComponentParameter(47, "For", "prompts-move-additions");
                        desc.AddComponentParameter(48, "Class", "text-xs font-normal");
                        desc.AddAttribute(49, "ChildContent", (RenderFragment)(lbl =>
                        {
                            lbl.AddMarkupContent(50, "\nAppend my additions to ");
                            lbl.OpenElement(51, "span");
                            lbl.AddAttribute(52, "class", "font-mono");
                            lbl.AddContent(53, Project.Current?.TestsPath);
                            lbl.AddContent(54, "/rules.md");
                            lbl.CloseElement();
                        }));
                        desc.CloseComponent();
                        desc.CloseElement();
                    }));
                    alert.CloseComponent();
                }));
                body.CloseComponent();
            }

            if (_hasCustomDeviceInfo)
            {
                body.OpenComponent<Utils.InlineWarning>(55);
                body.AddAttribute(56, "ChildContent", (RenderFragment)(warn =>
                {
                    warn.AddMarkupContent(57, "\nYour ");
                    warn.AddMarkupContent(58,
                        "<span class=\"font-mono\">device_information.md</span> contains custom text\n" +
                        "that will no longer be used. Put device knowledge into each device's\n");
                    warn.AddMarkupContent(59,
                        "<span class=\"font-medium\">Device prompt</span> field on the Devices page\n(stored in ");
                    warn.AddMarkupContent(60,
                        "<span class=\"font-mono\">devices.json</span>) — the old file stays\nin ");
                    warn.AddMarkupContent(61,
                        "<span class=\"font-mono\">prompts_legacy/</span> for copying.\n");
                }));
                body.CloseComponent();
            }

            body.CloseElement();
        }));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // GetService is used instead of [Inject], so a missing ILocalStorage leaves _storage null
        // instead of failing construction.
        _storage = Services.GetService(typeof(ILocalStorage)) as ILocalStorage;
        Project.Changed += OnProjectChanged;
        // Fire-and-forget. The evaluation awaits storage, and StateHasChanged inside it repaints
        // once it finishes.
        _ = EvaluateAsync();
    }

    /// <summary>
    /// Unsubscribing matters because ProjectManager is injected and outlives this component.
    /// Without it the handler would keep a disposed component alive and call into it.
    /// </summary>
    public void Dispose() => Project.Changed -= OnProjectChanged;

    /// <summary>
    /// Project.Changed may fire off the render context, so the reevaluation is marshalled through
    /// InvokeAsync.
    /// </summary>
    private void OnProjectChanged() => _ = InvokeAsync(EvaluateAsync);

    /// <summary>
    /// Runs on start and on every project switch. The dialog opens only for a loaded project that
    /// is still a migration candidate and whose full path isn't in the dismissed set.
    /// </summary>
    private async Task EvaluateAsync()
    {
        var p = Project.Current;
        var open = p != null
                   && PromptsMigration.IsCandidate(p.FullPath)
                   && !(await LoadDismissedAsync()).Contains(p.FullPath);
        // Nothing changed, so nothing is recomputed. This also keeps a rerun from resetting the
        // checkbox while the dialog is already open.
        if (open == _open) return;

        _open = open;
        if (open)
        {
            // The additions and device-info checks are read only when the dialog opens, so the
            // body shows the state of the project at that moment.
            _capabilitiesAdditions = PromptsMigration.CapabilitiesAdditions(Project.Current!.FullPath);
            _hasCustomDeviceInfo
                = PromptsMigration.HasCustomDeviceInformation(Project.Current.FullPath);
            // Every fresh opening starts with "append additions" ticked again, whatever was chosen
            // last time.
            _moveAdditions = true;
        }

        StateHasChanged();
    }

    private async Task MigrateAsync()
    {
        var project = Project.Current;
        // The project may have been closed while the dialog was open; in that case just close.
        if (project == null) { _open = false; return; }

        try
        {
            var result = PromptsMigration.Migrate(
                project.FullPath, project.TestsPath,
                moveCapabilityAdditions: _moveAdditions && _capabilitiesAdditions.Length > 0);
            // Migration copies into project files and renames the folder, so the in-memory project
            // must be reloaded before anything reads it.
            await project.RefreshAsync(); // project files may have changed — reload

            // Builds one toast line from the result. For example, one copied file, one skipped and
            // none created gives "Prompts migrated (X); folder renamed to L/. Kept existing: Y."
            var copied = result.Migrated.Count > 0
                ? string.Join(", ", result.Migrated.Select(m => m.To))
                : "nothing to copy";
            var kept = result.Skipped.Count > 0
                ? $" Kept existing: {string.Join(", ", result.Skipped.Select(m => m.To))}."
                : "";
            var created = result.Created.Count > 0
                ? $" Created empty: {string.Join(", ", result.Created)}."
                : "";
            Toast.Success(
                $"Prompts migrated ({copied}); folder renamed to {result.LegacyFolder}/.{kept}{created}");
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            Toast.Error("Migration failed: " + ex.Message);
        }

        // The dialog closes whether migration succeeded or failed. After a success, the folder
        // rename keeps it from becoming a candidate again.
        _open = false;
    }

    /// <summary>
    /// Dismissal is keyed by the project's full path, so each project remembers its own answer.
    /// Moving or renaming a project asks again.
    /// </summary>
    private async Task DismissAsync()
    {
        var project = Project.Current;
        if (project != null)
        {
            var dismissed = await LoadDismissedAsync();
            // A HashSet ignores duplicates, so dismissing the same project twice stores it once.
            dismissed.Add(project.FullPath);
            await SaveDismissedAsync(dismissed);
        }

        _open = false;
    }

    private async Task<HashSet<string>> LoadDismissedAsync()
    {
        // Without a storage service nothing is remembered, and the dialog shows whenever the
        // project qualifies.
        if (_storage == null) return new HashSet<string>();
        try
        {
            var json = await _storage.GetAsync(DismissedKey);
            // A missing key or JSON null both yield an empty set.
            return json != null ? JsonSerializer.Deserialize<HashSet<string>>(json) ?? new HashSet<string>() : new HashSet<string>();
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            return new HashSet<string>(); // storage unavailable → simply show the dialog
        }
    }

    private async Task SaveDismissedAsync(HashSet<string> dismissed)
    {
        if (_storage == null) return;
        try { await _storage.SetAsync(DismissedKey, JsonSerializer.Serialize(dismissed)); }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // If the remembered answer can't be saved, this project keeps
            // prompting next time — a slightly pushier dialog, nothing more.
        }
    }

    [Inject] private IServiceProvider Services { get; set; } = null!;
    [Inject] private ToastService Toast { get; set; } = null!;
    [Inject] private ProjectManager Project { get; set; } = null!;
}
