using BridaVan.Configuration;
using BridaVan.Shared;
using BridaVan.Shared.Entitlements;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.TestCenter.Components;

/// <summary>
/// One configuration stage's model. It composes the shared [ModelProviderForm] and, for signed-in users, offers the hosted models
/// inside it.
///
/// For a stage of its own, "Use the global model" sits above the provider form, which stays hidden while the box is ticked.
/// </summary>
public partial class ModelConfigForm : ComponentBase, IDisposable
{
    /// <summary>Which stage's model this edits.</summary>
    [Parameter, EditorRequired]
    public ModelSlot Slot { get; set; } = ModelSlot.Global;

    /// <summary>Called after the model changes.</summary>
    [Parameter]
    public EventCallback OnChanged { get; set; }

    /// <summary>Names this form in its notices ("Model" unless set).</summary>
    [Parameter]
    public string Name { get; set; } = "Model";

    /// <summary>Passed on to the provider form.</summary>
    [Parameter]
    public bool ShowTruncation { get; set; }

    [Inject]
    private ToastService ToastService { get; set; } = null!;

    /// <summary>
    /// Services are looked up through the provider rather than injected directly so each may be
    /// absent without failing the component.
    /// </summary>
    [Inject]
    private IServiceProvider Sp { get; set; } = null!;

    private ModelProviderConfig? _owner;
    private bool _loaded;

    // The hosted model currently in force, resolved to a known model; the combobox and its blurb read it.
    private string _hostedId = BridaVanModels.Default.Id;

    // Whether the stage inherits the global model, how that global model is labelled, and whether the hosted service is in use
    // rather than a provider of the stage's own.
    private bool _useGlobal;
    private string _globalLabel = "";
    private bool _onInference;

    // When the configuration changes elsewhere, the provider form is rebuilt around its new values, but only when the model shown
    // actually changed, and not while the child has a save or a remove in flight.
    private int _reloads;
    private bool _childBusy;
    private string _shown = "";

    // The box was unticked on screen but nothing has been saved yet: a reload leaves it unticked rather than snapping back to what
    // is on disk.
    private bool _unticked;

    /// <summary>
    /// Resolved optionally on every access; without the service the user counts as signed out and
    /// no hosted models are offered.
    /// </summary>
    private EntitlementService? Entitlements => Sp.GetService<EntitlementService>();

    private bool SignedIn => Entitlements?.Current is HubEntitlement;

    protected override async Task OnParametersSetAsync()
    {
        // Rebuilt only when the stage object changes, so a parent re-rendering with the same slot
        // keeps the form's state. _owner is null until the first set, so the first call always
        // resolves and loads.
        if (!ReferenceEquals(_owner?.Slot, Slot))
        {
            // Null when the config service is not registered, which leaves the form unrendered.
            _owner = Sp.GetService<ModelProviderConfig>()?.For(Slot);
            await ReloadAsync();
        }
    }

    private IConfigService? Config => Sp.GetService<IConfigService>();

    /// <summary>
    /// Subscriptions are made once here and removed in Dispose; the handlers capture this
    /// component, so a missed unsubscribe would keep it alive.
    /// </summary>
    protected override void OnInitialized()
    {
        if (Entitlements is { } entitlements)
        {
            entitlements.OnChange += OnEntitlementChanged;
        }

        if (Config is { } config)
        {
            config.Changed += OnConfigChanged;
        }
    }

    /// <summary>
    /// Only re-renders: SignedIn is read at render time and decides whether hosted models and
    /// Remove appear.
    /// </summary>
    private void OnEntitlementChanged() => InvokeAsync(StateHasChanged);

    private void OnChildBusy(bool busy) => _childBusy = busy;

    /// <summary>
    /// Config events may come from outside the render thread, so the reload and re-render are
    /// marshalled through InvokeAsync.
    /// </summary>
    private void OnConfigChanged(object? sender, EventArgs e) => InvokeAsync(async () =>
    {
        // Skipped while the child saves or removes, since its own completion reloads through
        // OnProviderSavedAsync or OnRemovedAsync; a rebuild mid-flight would discard the child
        // that is awaiting.
        if (_owner is null || _childBusy)
        {
            return;
        }

        // Bumping _reloads changes the provider form's @key, which throws the child away and
        // rebuilds it; comparing what is shown first keeps unrelated config changes from wiping
        // edits in progress.
        var before = _shown;
        await ReloadAsync();
        if (_shown != before)
        {
            _reloads++;
        }

        StateHasChanged();
    });

    /// <summary>
    /// Example: shadowed ["model", "provider"] with Name "Model" reads "model, provider is set by
    /// the project or a variable, which wins: this model stays as it is there."
    /// </summary>
    private void Warn(IReadOnlyList<string> shadowed) => ToastService.Warning(
        string.Join(", ", shadowed) + " is set by the project or a variable, which "
        + "wins: this " + Name.ToLowerInvariant() + " stays as it is there.",
        Name);

    private async Task ReloadAsync()
    {
        if (_owner is null)
        {
            return;
        }

        // A pending untick outranks what is on disk: a config change arriving before the user
        // saves would otherwise tick the box again and hide the provider form they just opened.
        _useGlobal = await _owner.UsesGlobalAsync() && !_unticked;
        _onInference = !await _owner.UsesOwnModelAsync();
        _hostedId = BridaVanModels.ResolveOrDefault(await _owner.GetBridaVanModelIdAsync()).Id;
        _globalLabel = GlobalLabel(await _owner.SetupAsync());
        _shown = _owner.Shown();
        _loaded = true;
    }

    // The global's model, named for the checkbox: a hosted model by its display name, otherwise the model as set with the provider
    // it goes through.
    private static string GlobalLabel(ModelSetup setup) => setup.Global.OnInference
        ? BridaVanModels.ResolveOrDefault(setup.Global.ModelId).DisplayName
        : (setup.Global.ModelId ?? "the provider's default model") + " on " + setup.Global.Provider;

    // The hosted models: a combobox with two presets and the chosen model's blurb beneath.
    private RenderFragment HostedModels => builder =>
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "space-y-2");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "flex items-center justify-between gap-2");
        builder.OpenComponent<BbFieldLabel>(4);
        builder.AddComponentParameter(5, "For", "hosted-" + Slot.Key);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(label => label.AddContent(0, "Model")));
        builder.CloseComponent();

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "flex gap-2");
        builder.OpenComponent<BbButton>(9);
        builder.AddComponentParameter(10, "Variant", ButtonVariant.Outline);
        builder.AddComponentParameter(11, "Size", ButtonSize.Default);
        builder.AddComponentParameter(12, "data-preset", "best");
        builder.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PickBestAsync));
        builder.AddAttribute(14, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Best")));
        builder.CloseComponent();
        builder.OpenComponent<BbButton>(15);
        builder.AddComponentParameter(16, "Variant", ButtonVariant.Outline);
        builder.AddComponentParameter(17, "Size", ButtonSize.Default);
        builder.AddComponentParameter(18, "data-preset", "fastest");
        builder.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PickFastestAsync));
        builder.AddAttribute(20, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Fastest")));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<BbSelect<string>>(21);
        // Always a known id, since _hostedId is resolved through ResolveOrDefault on reload.
        builder.AddComponentParameter(22, "Value", _hostedId);
        builder.AddComponentParameter(23, "ValueChanged", EventCallback.Factory.Create<string>(this, OnHostedChangedAsync));
        builder.AddComponentParameter(24, "data-field", "hosted-model");
        builder.AddComponentParameter(25, "DisplayTextSelector", new Func<string, string>(id => BridaVanModels.ResolveOrDefault(id).DisplayName));
        builder.AddAttribute(26, "ChildContent", (RenderFragment)(select =>
        {
            select.OpenComponent<BbSelectTrigger<string>>(0);
            select.AddComponentParameter(1, "Id", "hosted-" + Slot.Key);
            select.AddComponentParameter(2, "aria-label", "Model");
            select.AddAttribute(3, "ChildContent", (RenderFragment)(trigger =>
            {
                trigger.OpenComponent<BbSelectValue>(0);
                trigger.CloseComponent();
            }));
            select.CloseComponent();

            select.OpenComponent<BbSelectContent<string>>(4);
            select.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
            {
                // The inner builder keeps sequence 0 to 2 for every item; each loop pass emits the
                // same structure, so the numbers stay consistent across renders.
                foreach (var model in BridaVanModels.All)
                {
                    content.OpenComponent<BbSelectItem<string>>(0);
                    content.AddComponentParameter(1, "Value", model.Id);
                    content.AddComponentParameter(2, "Text", model.DisplayName);
                    content.CloseComponent();
                }
            }));
            select.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenElement(27, "p");
        builder.AddAttribute(28, "class", "text-xs text-muted-foreground");
        builder.AddContent(29, BridaVanModels.ResolveOrDefault(_hostedId).Blurb);
        builder.CloseElement();

        builder.CloseElement();
    };

    private Task PickBestAsync() => PickHostedAsync(BridaVanModels.Best.Id);

    private Task PickFastestAsync() => PickHostedAsync(BridaVanModels.Fastest.Id);

    // The combobox may hand a null, which falls back to the default model rather than throwing on a null id.
    private Task OnHostedChangedAsync(string? id) => PickHostedAsync(id ?? BridaVanModels.Default.Id);

    private async Task PickHostedAsync(string id)
    {
        if (_owner is null)
        {
            return;
        }

        try
        {
            var shadowed = await _owner.SetBridaVanModelIdAsync(id);
            // Cleared before reloading so the reload reads UsesGlobalAsync from disk instead of
            // keeping the box unticked.
            _unticked = false;
            await ReloadAsync();

            // A non-empty list names settings overridden by the project or a variable, so a
            // success notice would be misleading; the warning replaces it.
            if (shadowed.Count > 0)
            {
                Warn(shadowed);
            }
            else
            {
                // Uses _hostedId after the reload, so the notice names the model resolved from
                // what was saved, not the raw id passed in.
                ToastService.Success(Name + ": " + BridaVanModels.ResolveOrDefault(_hostedId).DisplayName + " on BridaVan Inference.");
            }

            await OnChanged.InvokeAsync();
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            ToastService.Error(ex.Message, "Couldn't save the " + Name.ToLowerInvariant());
        }
    }

    // Choosing the hosted service in the provider form switches the stage to it.
    private async Task OnInferenceSelectedAsync(bool inference)
    {
        // Recorded before the guard so unchoosing the hosted service shows at once, though only
        // choosing it is saved.
        _onInference = inference;
        if (!inference || _owner is null)
        {
            return;
        }

        try
        {
            await _owner.UseInferenceAsync();
            _unticked = false;
            await ReloadAsync();
            await OnChanged.InvokeAsync();
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            ToastService.Error(ex.Message, "Couldn't save the " + Name.ToLowerInvariant());
        }
    }

    private async Task OnUseGlobalChangedAsync(bool useGlobal)
    {
        if (_owner is null)
        {
            return;
        }

        // Unticking saves nothing: the stage keeps inheriting until the provider form saves or a
        // hosted model is chosen, and those paths clear _unticked.
        if (!useGlobal)
        {
            _useGlobal = false;
            _unticked = true;
            return;
        }

        try
        {
            var shadowed = await _owner.UseGlobalAsync();
            _unticked = false;
            await ReloadAsync();

            if (shadowed.Count > 0)
            {
                Warn(shadowed);
            }
            else
            {
                ToastService.Success(Name + ": the global model.");
            }

            await OnChanged.InvokeAsync();
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            ToastService.Error(ex.Message, "Couldn't save the " + Name.ToLowerInvariant());
        }
    }

    // The provider form's own save, which settles the pending untick.
    private async Task OnProviderSavedAsync()
    {
        // Without clearing the untick first, this reload would still report the stage as unticked
        // even if the saved config inherits.
        _unticked = false;
        await ReloadAsync();
        ToastService.Success(Name + " saved.");
        await OnChanged.InvokeAsync();
    }

    /// <summary>
    /// Removal leaves _unticked as it is; Remove is only offered on the global slot, where the
    /// checkbox is not shown.
    /// </summary>
    private async Task OnRemovedAsync()
    {
        await ReloadAsync();
        ToastService.Success("Removed your model key.");
        await OnChanged.InvokeAsync();
    }

    public void Dispose()
    {
        if (Entitlements is { } entitlements)
        {
            entitlements.OnChange -= OnEntitlementChanged;
        }

        if (Config is { } config)
        {
            config.Changed -= OnConfigChanged;
        }
    }
}
