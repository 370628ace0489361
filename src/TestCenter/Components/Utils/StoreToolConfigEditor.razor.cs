using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Operations.Run.Engine.Tools;
using Microsoft.AspNetCore.Components;
using BridaVan.Shared.Secrets;

namespace BridaVan.TestCenter.Components.Utils;

public partial class StoreToolConfigEditor
{
    private const string SettingsField = "settings";

    [Parameter]
    public bool Enabling { get; set; } = true;

    [Parameter]
    public ToolCatalogEntry? Entry { get; set; }

    [Parameter]
    public IReadOnlyDictionary<string, string>? StoredValues { get; set; }

    [Parameter]
    public bool ToolEnabled { get; set; }

    [Parameter]
    public EventCallback<Dictionary<string, string>> OnConfirm { get; set; }

    [Parameter]
    public EventCallback OnCancel { get; set; }

    [Inject]
    private ISecretStore SecretStore { get; set; } = null!;

    // The sticky plain-field values, seeded when the editor opens and posted on Confirm.
    private readonly Dictionary<string, string> _values = [];
    // The secrets the vault already holds, keyed the same as _values.
    private HashSet<string> _storedSecrets = [];
    // The values we opened the editor with — HasUnsavedChanges compares against this, since an editor that
    // starts populated is not a clean editor the way a blank create form is.
    private Dictionary<string, string> _openedWith = [];

    protected override void OnInitialized()
    {
        if (Entry is null)
        {
            return;
        }

        // Seed every declared field with the stored value, falling back to the declared default.
        foreach (var field in Entry.ConfigFields)
        {
            // The fallback runs stored, then declared default, then empty. A stored empty string
            // is kept, because only null falls through.
            _values[field.Key] = StoredValues?.GetValueOrDefault(field.Key) ?? field.DefaultValue ?? "";
        }
        _storedSecrets = ToolSecretBinding.ExtractStored(Entry, _values);
        // This is a copy, so later edits to _values do not shift the baseline that
        // HasUnsavedChanges compares against.
        _openedWith = new Dictionary<string, string>(_values);
    }

    public bool HasUnsavedChanges() =>
        _values.Count != _openedWith.Count ||
        _values.Any(v => !_openedWith.TryGetValue(v.Key, out var old) || old != v.Value);

    private async Task<IReadOnlyList<EditorError>> ConfirmAsync()
    {
        if (Entry is null)
        {
            return [];
        }
        // A plain field may hold a secret reference; check against what it resolves to.
        var effective = ToolSecretBinding.EffectiveValues(Entry, _values, _storedSecrets);
        // Editing an enabled tool with a scripted field re-runs the same checks enabling it would, so the
        // field fails on the spot rather than at its first send.
        if (Enabling || ToolEnabled && !ToolConfigValidation.HasNoScripts(Entry.ConfigFields, effective))
        {
            var error = ToolConfigValidation.FirstError(Entry.ConfigFields, effective);
            if (error is not null)
            {
                return [new EditorError(null, SettingsField, error)];
            }
        }
        // Secrets are handed to the store before the values reach OnConfirm. The caller gets a
        // copy, so later edits here do not reach the dictionary it holds.
        await ToolSecretBinding.ProtectAsync(SecretStore, Entry, _values, _storedSecrets);
        await OnConfirm.InvokeAsync(new Dictionary<string, string>(_values));
        return [];
    }
}
