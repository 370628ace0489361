using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Operations.Run.Engine.Totp;
using BridaVan.Shared;
using BridaVan.Shared.Secrets;
using BridaVan.TestCenter.Components.Utils;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace BridaVan.TestCenter.Components.Pages.Utils;

/// <summary>
/// Fixed per-machine secrets — referenced from tool configurations as <c>${NAME}</c> and
/// kept encrypted on this machine. Values are write-only: saving a wrong value replaces it,
/// and nothing here can read an existing one back.
/// </summary>
[Route("/utils/secrets")]
public partial class UtilsSecrets : ComponentBase, IDisposable
{
    private const string NameField = "name";
    private const string ValueField = "value";
    private const string SaveField = "save";

    private readonly LoopHandlers _loop = new();

    private IReadOnlyList<SecretInfo> _secrets = [];

    // The two kinds, separated: a secret's value and an authenticator's setup key never
    // mix in the UI, and the "use every…" hints differ.
    private IReadOnlyList<SecretInfo> _values = [];
    private IReadOnlyList<SecretInfo> _authenticators = [];

    /// <summary>
    /// Seconds until the authenticators' codes roll over — they all tick off one 30 second
    /// clock (RFC 6238's default), so one figure serves every row.
    /// </summary>
    private int _secondsRemaining = 30;

    /// <summary>
    /// Each authenticator's current code, by name. Regenerated on every tick from the
    /// stored setup key — the code itself is never stored, because it would be stale the
    /// moment it was.
    /// </summary>
    private Dictionary<string, string> _codes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Bumped on every project switch, so loads started for the previous project are dropped.</summary>
    private int _project;

    private ListDetail? _list;

    [Inject]
    private BridaVan.TestCenter.Services.ProjectManager Project { get; set; } = null!;
    [Inject]
    private IJSRuntime Js
    {
        get;
        set;
    } = null!;

    [Inject]
    private ToastService Toast
    {
        get;
        set;
    } = null!;

    /// <summary>
    /// The host's secret store — unavailable where the host has no secure storage (see
    /// <see cref="ISecretStore.IsAvailable"/>), in which case this page tells the operator
    /// which client to use rather than pretending to store anything.
    /// </summary>
    [Inject]
    private ISecretStore Secrets
    {
        get;
        set;
    } = null!;

    private string _editName = "";
    private string _editValue = "";
    private string _editDescription = "";
    private bool _editAgentVisible = true;

    /// <summary>
    /// Whether this dialog re-enters an existing secret (rotating its value populates nothing —
    /// values are write-only — but the name is ours to show).
    /// </summary>
    private bool _editingExisting;

    /// <summary>What the open editor held when it opened — unsaved edits are a draft, and close guards them.</summary>
    private string _openedWith = "";
    private SecretInfo? _confirmRemove;

    private bool _showEdit;
    private bool _showAddTotp;

    /// <summary>
    /// Joined with the ASCII unit separator so field boundaries can't blur: name "ab" with value
    /// "c" and name "a" with value "bc" give different strings, which the dirty check relies on.
    /// </summary>
    private string EditedFields() =>
        string.Join('\x1F', _editName, _editValue, _editDescription, _editAgentVisible ? "1" : "0");

    /// <summary>
    /// Only one dialog is open at a time, so <i>which</i> one is the open dialog's identity —
    /// opening another of the same kind must still close this one unsaved.
    /// </summary>
    private string? OpenKey =>
        _showEdit ? (_editingExisting ? "secret:" + _editName : "new")
        : _showAddTotp ? "authenticator"
        : null;

    private IReadOnlyList<PageAction> SecondaryActions =>
        [new PageAction("Add authenticator", OpenAddTotpAsync, "shield-check", false)];

    private string RemoveConsequence =>
        _confirmRemove?.Kind == SecretKind.Totp
            ? "The enrolment is deleted from this machine. Tests calling read_mfa_code for " + _confirmRemove.Name
              + " will fail until it is enrolled again, which needs the setup key from the site a second time."
            : "Tool configurations referencing ${" + _confirmRemove?.Name + "} will resolve to an empty value on the next run.";

    private Task OpenDetailAsync(string key, Action open)
    {
        // The snapshot is taken after open() has filled the fields, so a freshly opened editor
        // compares equal to itself and counts as clean until the operator types.
        Action opened = () => { open(); _openedWith = EditedFields(); };
        // Before the first render has bound the ListDetail reference, the editor opens directly
        // with no list involvement.
        if (_list is null)
        {
            opened();
            return Task.CompletedTask;
        }
        return _list.OpenAsync(key, EventCallback.Factory.Create(this, opened));
    }

    private Task RemoveConfirmedAsync() =>
        _confirmRemove is { } secret ? RemoveAsync(secret) : Task.CompletedTask;

    private void AskRemove(SecretInfo secret)
    {
        _confirmRemove = secret;
    }

    /// <summary>
    /// Shown until the first tick has produced a code for this name.
    /// </summary>
    private string CodeOf(string name) => _codes.GetValueOrDefault(name, "······");

    private async Task CopyCodeAsync(string name)
    {
        string code = CodeOf(name);
        // The placeholder dots and "unreadable" are not digits, so only a real code ever reaches
        // the clipboard.
        if (!code.All(char.IsDigit))
            return;
        try
        {
            await Js.InvokeVoidAsync("navigator.clipboard.writeText", code);
            _copied = name;
        }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
            Toast.Error(e.Message, "Couldn't copy the code");
        }
    }

    private Timer? _tick;
    private string? _copied;
    private bool _disposed;

    // ── Lifecycle ──────────────────────────────────────────────────

    protected override async Task OnInitializedAsync()
    {
        ((IProjectScope)Project).Changed += OnProjectSwitched;
        await ReloadAsync();
        if (_disposed)
            return;
        // Timer callbacks run on a pool thread, so each tick is marshalled through InvokeAsync. A
        // zero due time fills the codes immediately instead of showing placeholders for a second.
        _tick = new Timer(
            _ => InvokeAsync(RefreshCodesAsync),
            state: null,
            dueTime: TimeSpan.Zero,
            period: TimeSpan.FromSeconds(1));
    }

    private void OnProjectSwitched()
    {
        // The Changed event can arrive off the renderer's context, so the reset runs through
        // InvokeAsync. The returned task is deliberately not awaited.
        _ = InvokeAsync(async () =>
        {
            // Bumped before anything is cleared or reloaded, so any load or refresh still in
            // flight for the old project finds a mismatch and discards its result.
            _project++;
            _secrets = [];
            _values = [];
            _authenticators = [];
            _codes = new(StringComparer.OrdinalIgnoreCase);
            _copied = null;
            _confirmRemove = null;
            CloseEditDialog();
            _showAddTotp = false;
            // Reload first: the refresh reads _authenticators, which must already hold the new
            // project's entries.
            await ReloadAsync();
            await RefreshCodesAsync();
            StateHasChanged();
        });
    }

    public void Dispose()
    {
        ((IProjectScope)Project).Changed -= OnProjectSwitched;
        _disposed = true;
        _tick?.Dispose();
    }

    /// <summary>
    /// Refreshed right away so the new row shows a code without waiting for the next tick.
    /// </summary>
    private async Task TotpAddedAsync()
    {
        _showAddTotp = false;
        await ReloadAsync();
        await RefreshCodesAsync();
    }

    // ── Code generation ────────────────────────────────────────────

    /// <summary>
    /// Regenerates every authenticator's code from its stored setup key — computed here
    /// rather than at load and cached, so a row the operator leaves on screen keeps the code
    /// it is for and the countdown stays honest.
    /// </summary>
    private async Task RefreshCodesAsync()
    {
        // Captured before the first await. The check further down compares against it after the
        // host round trip.
        int startedFor = _project;
        // Names are copied now, so the list being replaced during the await can't change what this
        // pass iterates.
        List<string> enrolled = [.. _authenticators.Select(a => a.Name)];
        if (enrolled.Count == 0)
        {
            // No enrolments left (the dialog's still open for another one, or the page is
            // mid-switch): drop any code still held — showing a removed row's code would be wrong.
            if (_codes.Count > 0)
            {
                _codes = new(StringComparer.OrdinalIgnoreCase);
                StateHasChanged();
            }
            return;
        }

        // Wall-clock UTC, whatever this user's timezone: the codes the other side derives
        // come from the same clock, and timezone isn't on it.
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // Every setup key at once — one host round trip rather than one per enrolment.
        // Tolerated: a store that can't answer reads as "no keys", and the rows fall through
        // to their "unreadable" banner alone, which the missing keys already explain — the
        // refresh tick must never die on it.
        Dictionary<string, string> codes = new(StringComparer.OrdinalIgnoreCase);
        IReadOnlyDictionary<string, string> keys;
        try
        {
            keys = await Secrets.GetTotpSetupKeysAsync();
        }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
            keys = new Dictionary<string, string>();
        }

        foreach (string key in enrolled)
        {
            try
            {
                // A name missing from the returned keys, or an empty setup key, shows "unreadable"
                // rather than reaching the decoder.
                codes[key] = keys.TryGetValue(key, out string? setupKey) && setupKey.Length > 0
                    ? TotpCodes.Generate(TotpCodes.DecodeSetupKey(setupKey), now)
                    : "unreadable";
            }
            catch (FormatException)
            {
                // A key that no longer decodes is exactly the corruption this guard exists
                // for — say so on the row instead of crashing the tick.
                codes[key] = "unreadable";
            }
        }

        // Clear copied state only if the enrolment it points at has gone or changed —
        // not on every tick, or the confirmation ("Copied ✓") would flash away on the
        // very next pass.
        if (_codes.Count > 0 && _copied is { } copied
            && codes.GetValueOrDefault(copied) != _codes.GetValueOrDefault(copied))
        {
            _copied = null;
        }

        // A project switch mid-call makes these codes another project's: drop them.
        if (_project != startedFor)
            return;

        _codes = codes;
        // Derived from the same `now` as the codes, so the countdown and the digits shown always
        // belong to the same time step.
        _secondsRemaining = TotpCodes.SecondsRemaining(now);
        StateHasChanged();
    }

    private async Task ReloadAsync()
    {
        int startedFor = _project;
        // Without secure storage the lists stay empty, and the Empty slot explains that the
        // desktop app is needed.
        if (!Secrets.IsAvailable)
            return;
        IReadOnlyList<SecretInfo> secrets = await Secrets.ListAsync();
        // The project may have switched during ListAsync. A stale list must not overwrite the new
        // project's.
        if (_project != startedFor)
            return;
        _secrets = secrets;
        // Entries of any kind other than Secret or Totp appear in neither tab.
        _values = [.. _secrets.Where(s => s.Kind == SecretKind.Value)];
        _authenticators = [.. _secrets.Where(s => s.Kind == SecretKind.Totp)];
    }

    // ── Editor ─────────────────────────────────────────────────────

    private Task OpenAddDialogAsync() => OpenDetailAsync("new", () =>
    {
        _showAddTotp = false;
        _editingExisting = false;
        _editName = "";
        _editValue = "";
        _editDescription = "";
        _editAgentVisible = true;
        _showEdit = true;
    });

    private Task OpenReplaceDialogAsync(SecretInfo secret) => OpenDetailAsync("secret:" + secret.Name, () =>
    {
        _showAddTotp = false;
        _editingExisting = true;
        _editName = secret.Name;
        // Values are write-only, so replacing means typing the whole value again.
        _editValue = "";
        _editDescription = secret.Description;
        _editAgentVisible = secret.AgentVisible;
        _showEdit = true;
    });

    private Task OpenAddTotpAsync() => OpenDetailAsync("authenticator", () =>
    {
        _showEdit = false;
        _showAddTotp = true;
    });

    private void CloseEditDialog() => _showEdit = false;

    /// <summary>
    /// An exact, case-sensitive match, so only the row that was opened shows as selected.
    /// </summary>
    private bool IsBeingReplaced(string name) =>
        _showEdit && _editingExisting && string.Equals(_editName, name, StringComparison.Ordinal);

    private async Task<IReadOnlyList<EditorError>> SaveAsync()
    {
        // Only the trimmed name is validated and saved. The value is never trimmed, so surrounding
        // whitespace is stored as entered.
        string name = _editName.Trim();
        if (name.Length == 0)
            return [new EditorError(null, NameField, "Name is required.")];
        if (!SecretNames.IsValid(name))
        {
            return [new EditorError(
                null,
                NameField,
                "Names may contain letters, digits, underscores and dots, and must not start with a digit or a dot "
                + "(a secret is referenced as ${NAME}).")];
        }

        if (_editValue.Length == 0)
            return [new EditorError(null, ValueField, "Value is required.")];

        try
        {
            await Secrets.SetAsync(name, _editValue, _editDescription.Trim(), _editAgentVisible);
            // The value is cleared only after a successful SetAsync. On failure it stays in the
            // editor for a retry, and the error shows under the save field.
            _editValue = "";
            _showEdit = false;
            await ReloadAsync();
            Toast.Success("Secret " + name + " saved");
            return [];
        }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
            return [new EditorError(null, SaveField, e.Message)];
        }
    }

    private async Task RemoveAsync(SecretInfo secret)
    {
        // Cleared before the await, so the dialog closes even when removal fails. A failure is
        // reported only by a toast.
        _confirmRemove = null;
        try
        {
            await Secrets.RemoveAsync(secret.Name);
            await ReloadAsync();
            Toast.Success("Removed " + secret.Name);
        }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
            Toast.Error(e.Message, "Couldn't remove the secret");
        }
    }
}
