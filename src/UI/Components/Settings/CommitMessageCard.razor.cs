using System.Linq.Expressions;
using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.TestCenter.Services.Git;
using BridaVan.Shared;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.UI.Components.Settings;

/// <summary>
/// The Settings page's commit message format card: which shape AI-suggested
/// commit messages follow, and — for <see cref="CommitMessageFormat.Custom"/> —
/// the user's rules in plain language.
///
/// <para>
/// Its two-way seat is the <see cref="CommitMessageSettingsService"/>.
/// A change persists immediately — this is a setting, not a form, so there
/// is no agreed state to roll back.
/// </para>
/// </summary>
public class CommitMessageCard : ComponentBase, IDisposable
{
    [Inject] private ToastService ToastService { get; set; } = default!;
    [Inject] private IServiceProvider Sp { get; set; } = default!;

    private CommitMessageSettingsService? _settings;
    private string _customRules = string.Empty;
    private string? _loadError;

    /// <summary>
    /// Bumped on a rejected change: it is the <see cref="OptionSelect{TValue}"/>'s
    /// key, so remounting re-seats it on the value the store agreed rather than
    /// the one the dropdown picked — the component isn't two-way bound.
    /// </summary>
    private int _selectGeneration;

    /// <summary>
    /// Built once for the whole type. Each value is the enum name, so it round-trips through
    /// Enum.TryParse in OnFormatChangedAsync; the label only decorates Conventional Commits with "
    /// (default)".
    /// </summary>
    private static readonly IReadOnlyList<Choice<string>> FormatChoices =
        [.. CommitMessageFormats.All.Select(f => new Choice<string>(
            Value: f.Format.ToString(),
            Label: f.Label + (f.Format == CommitMessageFormat.ConventionalCommits ? " (default)" : "")))];

    /// <summary>
    /// Falls back to the defaults while no service is registered, so the render code never has to
    /// test for null.
    /// </summary>
    private CommitMessageSettings Current => _settings?.Current ?? CommitMessageSettings.Default;

    private CommitMessageFormatInfo Info => CommitMessageFormats.Get(Current.Format);

    /// <summary>
    /// Enabled only for non-blank text that differs from the stored rules after trimming both
    /// sides, so adding a trailing space or newline alone does not count as a change.
    /// </summary>
    private bool CanSaveRules =>
        !string.IsNullOrWhiteSpace(_customRules)
        && _customRules.Trim() != (Current.CustomRules ?? "").Trim();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With no settings service registered, the card draws nothing at all rather than an empty
        // section.
        if (_settings is null)
            return;

        builder.OpenComponent<Section>(0);
        builder.AddComponentParameter(1, "Title", "Commit messages");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(body =>
        {
            body.AddMarkupContent(3,
                "<p class=\"text-sm text-muted-foreground\">The format AI-suggested commit messages follow — "
                + "the sparkle in the commit box of the git flyout.</p>");

            if (_loadError is not null)
            {
                body.OpenElement(4, "p");
                body.AddAttribute(5, "role", "alert");
                body.AddAttribute(6, "class", "text-sm text-destructive");
                body.AddContent(7, _loadError);
                body.CloseElement();
                // A load failure leaves the alert as the only content, because the stored settings
                // could not be read and offering the dropdown would invite an overwrite.
                return;
            }

            body.OpenComponent<OptionSelect<string>>(8);
            body.AddComponentParameter(9, "AriaLabel", "Commit message format");
            body.AddComponentParameter(10, "Value", Current.Format.ToString());
            body.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<string>(this, OnFormatChangedAsync));
            body.AddComponentParameter(12, "Options", FormatChoices);
            // The key is the generation counter, so bumping it discards this instance and mounts a
            // fresh one seated on Current.Format.
            body.SetKey(_selectGeneration);
            body.CloseComponent();

            if (Current.Format == CommitMessageFormat.Custom)
            {
                body.OpenElement(13, "div");
                body.AddAttribute(14, "class", "space-y-2");
                body.AddMarkupContent(15,
                    "<p class=\"text-xs text-muted-foreground\">Write the rules in plain text, as you would explain "
                    + "them to a new colleague. The AI follows them for every suggestion.</p>");

                body.OpenComponent<BbTextarea>(16);
                body.AddComponentParameter(17, "AriaLabel", "Custom commit message rules");
                body.AddComponentParameter(18, "Class", "min-h-48");
                body.AddComponentParameter(19, "UpdateTiming", UpdateTiming.Immediate);
                body.AddComponentParameter(20, "Value", _customRules);
                // The textarea edits only the local draft; nothing is stored until Save rules is
                // clicked.
                body.AddComponentParameter(21, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _customRules = value));
                body.AddComponentParameter(22, "ValueExpression", (Expression<Func<string>>)(() => _customRules));
                body.CloseComponent();

                body.OpenComponent<BbButton>(24);
                body.AddComponentParameter(25, "Variant", ButtonVariant.Default);
                body.AddComponentParameter(26, "Size", ButtonSize.Small);
                body.AddComponentParameter(27, "Class", "h-7 text-xs");
                body.AddComponentParameter(28, "Disabled", !CanSaveRules);
                body.AddComponentParameter(29, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveRulesAsync));
                body.AddAttribute(30, "ChildContent", (RenderFragment)(label => label.AddContent(31, "Save rules")));
                body.CloseComponent();

                body.CloseElement();
                return;
            }

            body.OpenElement(32, "div");
            body.AddAttribute(33, "class", "space-y-1");

            body.OpenElement(34, "p");
            body.AddAttribute(35, "class", "text-xs text-muted-foreground");
            body.AddContent(36, Info.Description);
            body.CloseElement();

            body.OpenElement(38, "p");
            body.AddAttribute(39, "class", "text-xs");
            body.AddMarkupContent(40, "<span class=\"text-muted-foreground\">Example:</span> ");
            body.OpenElement(41, "span");
            body.AddAttribute(42, "class", "font-mono");
            body.AddContent(43, Info.Example);
            body.CloseElement();
            body.CloseElement();

            body.CloseElement();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // GetService rather than injection: a host without the service still renders this page,
        // and the card just stays empty.
        _settings = Sp.GetService<CommitMessageSettingsService>();
        if (_settings is null)
            return;

        // Subscribed before loading, so a change raised during the load still triggers a
        // re-render.
        _settings.Changed += OnChanged;
        try
        {
            await _settings.LoadAsync();
        }
        catch (InvalidOperationException)
        {
            // A newer version wrote a field or a format this build doesn't know.
            _loadError = "These settings were saved by a newer version of BridaVan Desktop. Update the app to change them — suggestions use Conventional Commits meanwhile.";
            return;
        }

        // Seeded only after a successful load; on failure the draft stays empty and is never
        // shown.
        _customRules = Current.CustomRules ?? string.Empty;
    }

    /// <summary>
    /// Changed may fire off the renderer's thread, so the re-render is marshalled through
    /// InvokeAsync.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    private async Task OnFormatChangedAsync(string value)
    {
        // A value that doesn't parse is ignored without saving or remounting the dropdown.
        if (!Enum.TryParse<CommitMessageFormat>(value, out var format))
            return;

        var next = Current with { Format = format };
        // Switching to Custom seeds the rules textarea with the text the
        // current preset carries — a starting point. Only when there are no
        // rules yet: seeding on every switch would clobber what someone
        // worked out.
        if (format == CommitMessageFormat.Custom && string.IsNullOrWhiteSpace(Current.CustomRules))
            next = next with { CustomRules = Current.Rules() };

        if (!await SaveAsync(next, "Commit message format saved."))
        {
            // Remount the dropdown so it shows the stored format again.
            _selectGeneration++;
            return;
        }

        // The draft takes the seeded rules only when it is empty, so text typed earlier but not
        // yet saved survives a format switch.
        if (string.IsNullOrWhiteSpace(_customRules))
            _customRules = next.CustomRules ?? string.Empty;
    }

    /// <summary>
    /// Trimmed before saving, matching the trimmed comparison in CanSaveRules.
    /// </summary>
    private Task SaveRulesAsync() =>
        SaveAsync(Current with { CustomRules = _customRules.Trim() }, "Commit message rules saved.");

    /// <summary>Saves and reports the outcome in a toast.</summary>
    private async Task<bool> SaveAsync(CommitMessageSettings settings, string success)
    {
        if (_settings is null)
            return false;

        try
        {
            await _settings.SaveAsync(settings);
            ToastService.Success(success);
            return true;
        }
        catch (Exception ex) when (BridaVan.Shared.Boundary.Tolerates(ex))
        {
            ToastService.Error(ex.Message, "Couldn't save the commit message format");
            return false;
        }
    }

    public void Dispose()
    {
        // Unsubscribing is required because the service can outlive the card; otherwise it would
        // keep calling StateHasChanged on a disposed component.
        if (_settings is not null)
            _settings.Changed -= OnChanged;
    }
}
