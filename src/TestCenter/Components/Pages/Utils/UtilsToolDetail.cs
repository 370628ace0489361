using System.Linq.Expressions;
using BridaVan.Configuration;
using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Operations.Run.Engine.Tools;
using BridaVan.Persistence;
using BridaVan.Projects.Extending;
using BridaVan.Shared;
using BridaVan.Shared.Secrets;
using BridaVan.TestCenter.Components.Utils;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.TestCenter.Components.Pages.Utils;

/// <summary>
/// Drill-in for one catalog tool. On/off is part of the header (the same switch as the cards);
/// setup is an optional block below the description.
///
/// Writes <c>utils/tools.json</c> directly (see <see cref="ProjectStoreTools"/>).
/// </summary>
[Route("/utils/tools/{Id}")]
public class UtilsToolDetail : ComponentBase
{
    [Parameter]
    public string Id { get; set; } = "";

    [Inject]
    BlazorBlueprint.Components.ToastService Toast { get; set; } = default!;

    [Inject]
    ISecretStore SecretStore { get; set; } = default!;

    [Inject]
    NavigationManager Navigation { get; set; } = default!;

    [Inject]
    ProjectManager Project { get; set; } = default!;

    private ToolCatalogEntry? _entry;
    private ToolsConfig _config = new();
    private readonly Dictionary<string, string> _values = new();
    private System.Collections.Generic.IReadOnlyDictionary<string,
        System.Collections.Generic.IReadOnlyList<string>> _options =
        new System.Collections.Generic.Dictionary<string, System.Collections.Generic.IReadOnlyList<string>>();

    // Keys of secret fields whose value already lives in the secret store.
    private System.Collections.Generic.HashSet<string> _storedSecrets = new();
    private bool _enabled;
    private string? _error;
    private bool _testing;
    private (bool Ok, string Detail)? _testResult;

    /// <summary>
    /// A tool can be tested when it implements <see cref="IConfigTestable"/> and can be
    /// created through a parameterless constructor.
    /// </summary>
    private bool IsTestable
    {
        get
        {
            var type = _entry?.Type;
            return type != null
                && typeof(IConfigTestable).IsAssignableFrom(type)
                && type.GetConstructor(Type.EmptyTypes) != null;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Tool Store")));
        builder.CloseComponent();

        builder.OpenComponent<ExtendingPage>(2);
        builder.AddComponentParameter(3, "Section", "tools");
        builder.AddComponentParameter(4, "Title", _entry?.Name ?? "Tool Store");
        builder.AddComponentParameter(5, "Description", _entry?.Blurb);
        // The switch is only shown for a known tool, because it labels itself with the tool's
        // name.
        builder.AddComponentParameter(6, "Actions", _entry == null ? null : OnOffSwitch);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)RenderPageContent);
        builder.CloseComponent();
    }

    private void RenderPageContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TextLink>(0);
        builder.AddComponentParameter(1, "Href", "/utils/tools");
        builder.AddComponentParameter(2, "Icon", "arrow-left");
        builder.AddComponentParameter(3, "Tone", TextLinkTone.Muted);
        builder.AddComponentParameter(4, "Class", "text-xs");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(link => link.AddContent(0, "All tools")));
        builder.CloseComponent();

        var entry = _entry;
        if (entry == null)
        {
            builder.OpenComponent<UtilsEmptyState>(6);
            builder.AddComponentParameter(7, "Icon", "circle-help");
            builder.AddComponentParameter(8, "Title", "Unknown tool '" + Id + "'");
            builder.AddComponentParameter(9, "Class", "max-w-lg");
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "space-y-6");

        // Shown only while the switch is off, and it follows the unsaved switch state, not what is
        // in the file.
        if (entry.Kind == ToolKind.Default && !_enabled)
        {
            builder.OpenComponent<InlineWarning>(12);
            builder.AddAttribute(13, "ChildContent", (RenderFragment)(warning => warning.AddContent(0,
                "Disabling a default tool can cause instabilities or unexpected agent behavior " +
                "(e.g. the agent can't write reports without a file tool).")));
            builder.CloseComponent();
        }

        builder.OpenComponent<Section>(14);
        builder.AddComponentParameter(15, "Title", "What it does");
        builder.AddAttribute(16, "ChildContent", (RenderFragment)(section =>
        {
            section.OpenElement(0, "p");
            section.AddAttribute(1, "class", "leading-relaxed");
            section.AddContent(2, ToolCopy.Details(entry));
            section.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<Section>(17);
        builder.AddComponentParameter(18, "Title", "How the agent uses it");
        builder.AddAttribute(19, "ChildContent", (RenderFragment)(section =>
        {
            section.AddMarkupContent(0,
                "<p class=\"leading-relaxed text-muted-foreground\">" +
                "You don't call this yourself. Once it's on, the agent can choose it during a " +
                "run whenever the test it's following calls for it — so describe the outcome " +
                "you want in the test, and leave the how to the agent.</p>");
            section.OpenElement(1, "p");
            section.AddAttribute(2, "class", "leading-relaxed text-muted-foreground");
            section.AddContent(3, ToolCopy.TierSentence(entry.Kind));
            section.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<Section>(20);
        builder.AddComponentParameter(21, "Title", "What it needs");
        builder.AddAttribute(22, "ChildContent", (RenderFragment)(section =>
        {
            section.OpenElement(0, "ul");
            section.AddAttribute(1, "class", "leading-relaxed text-muted-foreground space-y-1.5");

            section.OpenElement(2, "li");
            section.AddAttribute(3, "class", "flex items-start gap-2");
            AddIcon(section, 4, "monitor", "mt-1 shrink-0");
            section.OpenElement(5, "span");
            section.AddContent(6, ToolCopy.RequirementSentence(entry.Devices));
            section.CloseElement();
            section.CloseElement();

            section.OpenElement(7, "li");
            section.AddAttribute(8, "class", "flex items-start gap-2");
            AddIcon(section, 9, "settings-2", "mt-1 shrink-0");
            section.OpenElement(10, "span");
            section.AddContent(11, ToolCopy.SetupSentence(entry));
            section.CloseElement();
            section.CloseElement();

            section.CloseElement();
        }));
        builder.CloseComponent();

        if (entry.ConfigFields.Count > 0)
        {
            builder.OpenComponent<Section>(23);
            builder.AddComponentParameter(24, "Title", "Setup");
            builder.AddAttribute(25, "ChildContent", (RenderFragment)(section =>
            {
                section.OpenElement(0, "div");
                section.AddAttribute(1, "class", "space-y-1");
                section.OpenElement(2, "p");
                section.AddAttribute(3, "class", "text-muted-foreground leading-relaxed");
                section.AddMarkupContent(4,
                    "These settings are saved with the project, in " +
                    "<span class=\"font-mono text-xs\">utils/tools.json</span>. ");
                // The secret sentence is only shown when a secret store exists on this machine;
                // the same flag tells the form whether secret fields are secured automatically.
                if (SecretStore.IsAvailable)
                {
                    section.AddContent(5,
                        "Anything marked as a secret is stored encrypted on this machine " +
                        "instead, and only a reference to it goes in the file — so the " +
                        "value is safe to commit alongside your tests.");
                }
                section.CloseElement();
                section.CloseElement();

                section.OpenComponent<ToolConfigFieldsForm>(6);
                section.AddComponentParameter(7, "Fields", entry.ConfigFields);
                section.AddComponentParameter(8, "Values", _values);
                section.AddComponentParameter(9, "Options", _options);
                // Passed as a read-only set, but it is the same instance that TestAsync and
                // SaveAsync read later.
                section.AddComponentParameter(10, "StoredSecretKeys", (IReadOnlySet<string>)_storedSecrets);
                section.AddComponentParameter(11, "AutoSecures", SecretStore.IsAvailable);
                section.CloseComponent();
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<InlineError>(26);
        builder.AddComponentParameter(27, "Message", _error);
        builder.CloseComponent();

        // A test result that succeeds shows as a success alert, and one that fails shows as an
        // inline error with the detail text.
        if (_testResult is { } result)
        {
            var (ok, detail) = result;
            if (ok)
            {
                builder.OpenComponent<BlazorBlueprint.Components.BbAlert>(28);
                builder.AddComponentParameter(29, "Variant", BlazorBlueprint.Components.AlertVariant.Success);
                builder.AddAttribute(30, "ChildContent", (RenderFragment)(alert =>
                {
                    alert.OpenComponent<BlazorBlueprint.Components.BbAlertDescription>(0);
                    alert.AddAttribute(1, "ChildContent", (RenderFragment)(description => description.AddContent(0, detail)));
                    alert.CloseComponent();
                }));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<InlineError>(31);
                builder.AddComponentParameter(32, "Message", detail);
                builder.CloseComponent();
            }
        }

        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "flex items-center gap-2 pt-2 border-t border-border");
        builder.AddMarkupContent(35,
            "<span class=\"text-xs text-muted-foreground\">Changes apply to the next run.</span>");
        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "ml-auto flex items-center gap-2 pt-3");
        builder.AddContent(38, TestButton);
        builder.OpenComponent<BusyButton>(39);
        builder.AddComponentParameter(40, "Size", BlazorBlueprint.Components.ButtonSize.Sm);
        builder.AddComponentParameter(41, "OnClick", EventCallback.Factory.Create(this, SaveAsync));
        builder.AddComponentParameter(42, "BusyText", "Saving…");
        builder.AddAttribute(43, "ChildContent", (RenderFragment)(button =>
        {
            AddIcon(button, 0, "check", "mr-1.5");
            button.AddContent(1, "Save");
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name, string cssClass)
    {
        // A region gives the icon its own sequence numbers, so the helper can be called many times
        // from one builder with a single outer sequence value.
        builder.OpenRegion(sequence);
        builder.OpenComponent<LucideIcon>(0);
        builder.AddComponentParameter(1, "Name", name);
        builder.AddComponentParameter(2, "Size", 13);
        builder.AddComponentParameter(3, "Class", cssClass);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Null when the tool can't be tested, and then nothing is rendered next to Save.
    /// </summary>
    private RenderFragment? TestButton => IsTestable
        ? builder =>
        {
            builder.OpenComponent<BusyButton>(0);
            builder.AddComponentParameter(1, "Variant", BlazorBlueprint.Components.ButtonVariant.Outline);
            builder.AddComponentParameter(2, "Size", BlazorBlueprint.Components.ButtonSize.Sm);
            builder.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create(this, TestAsync));
            builder.AddComponentParameter(4, "BusyText", "Testing…");
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
            {
                AddIcon(content, 0, "plug-zap", "mr-1.5");
                content.AddContent(1, "Test connection");
            }));
            builder.CloseComponent();
        }
        : null;

    private RenderFragment OnOffSwitch => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex flex-col items-end gap-1");
        builder.OpenComponent<BlazorBlueprint.Components.BbSwitch>(2);
        builder.AddComponentParameter(3, "Size", BlazorBlueprint.Components.SwitchSize.Sm);
        builder.AddComponentParameter(4, "AriaLabel", $"Turn {_entry?.Name} on or off");
        builder.AddComponentParameter(5, "Checked", _enabled);
        // Only changes local state; nothing is written until Save.
        builder.AddComponentParameter(6, "CheckedChanged", EventCallback.Factory.Create<bool>(this, value => _enabled = value));
        builder.AddComponentParameter(7, "CheckedExpression", (Expression<Func<bool>>)(() => _enabled));
        builder.CloseComponent();
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "text-xs text-muted-foreground");
        builder.AddContent(10, _enabled ? "On" : "Off");
        builder.CloseElement();
        builder.CloseElement();
    };

    private async Task TestAsync()
    {
        // Both the catalog type and the busy flag are checked, so a second click while a test is
        // running does nothing.
        var type = _entry?.Type;
        if (type == null || _testing) return;
        _testing = true;
        // The previous result is cleared first so an old success or failure is not shown while the
        // new test runs.
        _testResult = null;
        try
        {
            // Needs a parameterless constructor; IsTestable checks this, and the button is only
            // rendered when it holds.
            var test =
                (IConfigTestable)Activator.CreateInstance(type)!;
            var secrets = await SecretStore.GetAllAsync();
            (test as ISecretsConsumer)?.UseSecrets(secrets);
            // The test uses the current unsaved form values, with stored secrets filled back in,
            // so a connection can be checked before saving.
            var config = SecretRef.ResolveAll(
                ToolSecretBinding.EffectiveValues(_entry!, _values, _storedSecrets), secrets);
            _testResult = await test.TestConfigAsync(config);
        }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
            _testResult = (false, e.Message);
        }
        finally
        {
            // Reset in finally so a thrown test never leaves the page stuck in the testing state.
            _testing = false;
        }
    }

    /// <summary>
    /// Runs on every Id change as well as first render, so state is rebuilt from scratch: clearing
    /// _values drops fields of the previous tool, and _error from the last page must not carry
    /// over.
    /// </summary>
    protected override void OnParametersSet()
    {
        _entry = ToolCatalog.Find(Id);
        _options = ToolConfigOptions.For(_entry);
        _values.Clear();
        _error = null;

        var project = Project.Current;
        // With no open project or an unknown Id the page still renders (an unknown-tool state),
        // but _config, _enabled and _storedSecrets keep their previous values.
        if (project == null || _entry == null) return;

        _config = ProjectStoreTools.Read(ProjectRoot.Of(project.FullPath));
        _enabled = _config.IsEnabled(_entry.Id, _entry.Kind);

        var existing = _config.ConfigOf(_entry.Id);
        // Each declared field gets a value in this order: saved value, then the field's default,
        // then empty string, so the form never sees a missing key. Keys in the file that the
        // catalog no longer declares are not loaded.
        foreach (var field in _entry.ConfigFields)
            _values[field.Key] = existing.GetValueOrDefault(field.Key) ?? field.DefaultValue ?? "";

        // Must run after _values is filled, because it decides from the loaded values which secret
        // fields are already held in the secret store.
        _storedSecrets = ToolSecretBinding.ExtractStored(_entry, _values);
    }

    private async Task SaveAsync()
    {
        var project = Project.Current;
        if (project == null || _entry == null) return;
        _error = null;

        // A tool that is on but has no scripts left is switched off rather than saved as on;
        // the field validation only applies while the tool stays on.
        var effective = ToolSecretBinding.EffectiveValues(_entry, _values, _storedSecrets);
        // Checked before validation so that a tool with no scripts is saved as off instead of
        // failing validation and blocking the save.
        var switchedOff = _enabled && ToolConfigValidation.HasNoScripts(_entry.ConfigFields, effective);
        if (switchedOff) _enabled = false;

        // A tool that is off is saved even with invalid or missing fields.
        if (_enabled)
        {
            var bad = ToolConfigValidation.FirstError(_entry.ConfigFields, effective);
            if (bad != null) { _error = bad; return; }
        }

        try
        {
            // Runs before the values are filtered and written, so secret values in _values are
            // handled by the secret store first and only what is left in _values reaches the file.
            await ToolSecretBinding.ProtectAsync(SecretStore, _entry, _values, _storedSecrets);
            // Blank and whitespace-only values are left out, so clearing a field removes its key
            // from tools.json instead of storing an empty string.
            var saved = _values.Where(kv => !string.IsNullOrWhiteSpace(kv.Value))
                               .ToDictionary(kv => kv.Key, kv => kv.Value);
            _config = await ProjectStoreTools.SaveAsync(
                ProjectRoot.Of(project.FullPath), _entry, _enabled, saved);
            // The toast differs only when this save turned the tool off; a tool the user switched
            // off themselves gets the normal success message.
            if (switchedOff)
                Toast.Warning("It has no scripts left. Add a script to switch it on again.",
                              _entry.Name + " switched off");
            else
                Toast.Success("Saved " + _entry.Name);
            // Navigation happens only after a successful write; on a tolerated failure the page
            // stays with the message in _error and the edits intact.
            Navigation.NavigateTo("/utils/tools");
        }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
            _error = e.Message;
        }
    }
}
