using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.TestCenter.Services;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Operations.Run.Engine.Tools;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.TestCenter.Components.Utils;

/// Renders a list of <see cref="ToolConfigField" /> as an editable form: fields are chunked into
/// sections by group, with advanced fields behind a disclosure. No knowledge of what a
/// tool *is* — just renders a schema into labelled inputs.
public class ToolConfigFieldsForm : ComponentBase
{
    // null = "decide from the data" (open when a non-default value is already set) — an explicit
    // bool (the toggle was clicked) wins.
    private bool? _advancedOpen;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Basic → advanced inside each group: the typical setting is the first card with
        // the rest behind a disclosure.
        foreach (var (group, fields) in FieldGroups())
        {
            if (group.Length == 0)
            {
                // Ungrouped: basic flat, the rest in the disclosure below.
                foreach (var field in fields.Where(f => !f.Advanced))
                {
                    __builder.AddContent(0, Field(field));
                }
                continue;
            }

            var advanced = fields.Where(f => f.Advanced).ToList();
            var basic = fields.Where(f => !f.Advanced).ToList();
            __builder.OpenComponent<Section>(1);
            __builder.AddComponentParameter(2, "Title", group);
            __builder.AddComponentParameter(3, "Actions", ActionFor(group));
            __builder.AddAttribute(4, "ChildContent", (RenderFragment)(body =>
            {
                body.OpenElement(5, "div");
                body.AddAttribute(6, "class", "grid grid-cols-2 gap-3");
                foreach (var field in basic)
                {
                    body.OpenElement(7, "div");
                    // Half fields take one of the two grid columns; all others span the full row.
                    body.AddAttribute(8, "class", field.Half ? "" : "col-span-2");
                    body.AddContent(9, Field(field));
                    body.CloseElement();
                }
                body.CloseElement();
                // The disclosure appears only when the group has advanced fields.
                if (advanced.Count > 0)
                {
                    body.AddContent(10, AdvancedSection(advanced));
                }
            }));
            __builder.CloseComponent();
        }

        // Advanced fields of the unnamed group (empty Group id) are skipped above, so they
        // render here in their own disclosure.
        var diagnostics = Fields.Where(f => f.Group.Length == 0 && f.Advanced).ToList();
        // Collected across the whole Fields list, so unnamed-group advanced fields from separate
        // runs share one disclosure at the end of the form, after every section.
        if (diagnostics is { Count: > 0 })
        {
            __builder.OpenElement(11, "div");
            __builder.AddContent(12, AdvancedSection(diagnostics));
            __builder.CloseElement();
        }
    }

    /// The group action only on the group it names — other groups get none.
    private RenderFragment? ActionFor(string group) => group == ActionGroup ? GroupAction : null;

    /// The group whose <see cref="GroupAction" /> the form should render.

    [Parameter]
    public string? ActionGroup { get; set; }

    /// Rendered in the header action slot of the group named by ActionGroup.

    [Parameter]
    public RenderFragment? GroupAction { get; set; }

    /// Choices per field key, used for fields without their own Choices. Free text when a key has
    /// no list.

    [Parameter]
    public IReadOnlyDictionary<string, IReadOnlyList<string>>? Options { get; set; }

    /// Field keys whose secret is already stored — their secret input shows a "saved" placeholder.

    [Parameter]
    public IReadOnlySet<string>? StoredSecretKeys { get; set; }

    /// Secret values are stored encrypted on this machine — shows a note instead of the
    /// plain-text warning.

    [Parameter]
    public bool AutoSecures { get; set; }

    /// <summary>
    /// A missing key reads as "", so editors never receive null from here.
    /// </summary>
    private string ValueOf(string key) => Values.GetValueOrDefault(key) ?? "";

    /// <summary>
    /// Only "true" in any case counts as on; a missing key, "", "1" or "yes" all read as off.
    /// </summary>
    private bool IsTrue(string key) => string.Equals(ValueOf(key), "true", StringComparison.OrdinalIgnoreCase);

    /// Host path for repo-relative resolution, device path for locating files on the *target*.
    private static string PathPlaceholder(ToolConfigField f) =>
        f.Placeholder.Length > 0
            ? f.Placeholder
            : f.DevicePath ? @"/path/on/test/machine or C:\path\on\test\machine" : ToolPathValidation.HostExample;

    // Open by default only when something is already set beyond the seeded defaults — opening the
    // tool shouldn't make you hunt through every knob, but a configured override shouldn't be hidden either.
    private bool AdvancedOpen(IEnumerable<ToolConfigField> advanced) =>
        _advancedOpen ?? advanced.Any(f => ValueOf(f.Key).Length > 0 && ValueOf(f.Key) != f.DefaultValue);

    /// The collapsed "Advanced" disclosure holding a group's less-needed fields (basic vs
    /// advanced is per-field metadata), 2-col like the basics.
    private RenderFragment<List<ToolConfigField>> AdvancedSection => advanced => builder =>
    {
        builder.OpenComponent<Disclosure>(0);
        builder.AddComponentParameter(1, "Label", "Advanced");
        builder.AddComponentParameter(2, "Class", "mt-3");
        // One _advancedOpen backs every disclosure the form renders, so once any of them is
        // clicked, all receive that state on the next render. Before a click, a field counts as
        // set only when it is non-empty and differs from DefaultValue. With default "30", a value
        // of "30" or "" keeps it closed and "45" opens it.
        builder.AddComponentParameter(3, "Open", AdvancedOpen(advanced));
        // Recording the click lets the explicit choice override the data-driven default from then
        // on.
        builder.AddComponentParameter(4, "OpenChanged", EventCallback.Factory.Create<bool>(this, SetAdvancedOpen));
        builder.AddComponentParameter(5, "BodyClass", "grid grid-cols-2 gap-3");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(body =>
        {
            foreach (var @field in advanced)
            {
                body.OpenElement(7, "div");
                body.AddAttribute(8, "class", @field.Half ? "" : "col-span-2");
                body.AddContent(9, Field(@field));
                body.CloseElement();
            }
        }));
        builder.CloseComponent();
    };

    /// Adjacent Group values chunk the field list — each group is one Section (card). The wire-up
    /// assigns a Group to every field, so the unnamed-group case is purely defensive.
    private IEnumerable<(string Group, List<ToolConfigField> Fields)> FieldGroups()
    {
        var groups = new List<(string, List<ToolConfigField>)>();
        foreach (var field in Fields)
        {
            // Chunks by adjacency, not by name. Groups A, A, B, A give three sections, and A's
            // title appears twice.
            if (groups.Count == 0 || groups[^1].Item1 != field.Group)
            {
                // Each chunk gets its own list, and groups[^1] is always the chunk being filled.
                groups.Add((field.Group, []));
            }

            groups[^1].Item2.Add(field);
        }

        return groups;
    }

    // Kind → editor.
    private RenderFragment<ToolConfigField> Field => f => (RenderFragment)(
        f.Kind is StoreToolConfigFieldKind.Toggle or StoreToolConfigFieldKind.DangerToggle
            ? ToggleField(f)
            : f.Kind == StoreToolConfigFieldKind.StatementList
                ? StatementListField(f)
                : f.Kind == StoreToolConfigFieldKind.PathList
                    ? PathListField(f)
                    : f.Kind == StoreToolConfigFieldKind.ScriptList
                        ? ScriptListField(f)
                        : f.Kind == StoreToolConfigFieldKind.AccountPicker
                            ? AccountPickerField(f)
                    : InputField(f));

    private RenderFragment<ToolConfigField> ToggleField => f => builder =>
    {
        builder.OpenComponent<BbField>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(2, "div");
            content.AddAttribute(3, "class", "flex items-center justify-between gap-3");
            content.OpenComponent<BbFieldLabel>(4);
            // The same FieldId ties the label to the switch. Two fields with the same Key would
            // share an id and a Values entry.
            content.AddComponentParameter(5, "For", FieldId(f));
            content.AddComponentParameter(6, "Class", DangerText(f));
            content.AddAttribute(7, "ChildContent", (RenderFragment)(label => label.AddContent(8, f.Label)));
            content.CloseComponent();
            content.OpenComponent<Switch>(9);
            content.AddComponentParameter(10, "Size", SwitchSize.Small);
            content.AddComponentParameter(11, "Id", FieldId(f));
            content.AddComponentParameter(12, "AriaLabel", f.Label);
            content.AddComponentParameter(13, "Destructive", IsDanger(f));
            content.AddComponentParameter(14, "Checked", IsTrue(f.Key));
            // Stored as lowercase "true"/"false", which IsTrue reads back.
            content.AddComponentParameter(15, "CheckedChanged", EventCallback.Factory.Create<bool>(this, v => Values[f.Key] = v ? "true" : "false"));
            content.CloseComponent();
            content.CloseElement();
            // This hint is plain text in the danger color; unlike Hint, URLs in it do not become
            // links.
            if (f.Hint.Length > 0)
            {
                content.OpenComponent<BbFieldDescription>(16);
                content.AddComponentParameter(17, "Class", DangerText(f));
                content.AddAttribute(18, "ChildContent", (RenderFragment)(hint => hint.AddContent(19, f.Hint)));
                content.CloseComponent();
            }
        }));
        builder.CloseComponent();
    };

    private RenderFragment<ToolConfigField> StatementListField => f => builder =>
    {
        builder.OpenComponent<BbField>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(content =>
        {
            content.AddContent(2, Label(f));
            content.OpenComponent<StatementListEditor>(3);
            content.AddComponentParameter(4, "Value", ValueOf(f.Key));
            content.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Values[f.Key] = v));
            content.CloseComponent();
            content.AddContent(6, Hint(f));
        }));
        builder.CloseComponent();
    };

    private RenderFragment<ToolConfigField> PathListField => f => builder =>
    {
        builder.OpenComponent<BbField>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(content =>
        {
            content.AddContent(2, Label(f));
            content.OpenComponent<PathListEditor>(3);
            content.AddComponentParameter(4, "Value", ValueOf(f.Key));
            content.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Values[f.Key] = v));
            content.AddComponentParameter(6, "DevicePath", f.DevicePath);
            content.AddComponentParameter(7, "ProjectRelative", f.ProjectRelative);
            content.CloseComponent();
            content.AddContent(8, Hint(f));
        }));
        builder.CloseComponent();
    };

    private RenderFragment<ToolConfigField> ScriptListField => f => builder =>
    {
        builder.OpenComponent<BbField>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(content =>
        {
            content.AddContent(2, Label(f));
            content.OpenComponent<ScriptListEditor>(3);
            content.AddComponentParameter(4, "Value", ValueOf(f.Key));
            content.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Values[f.Key] = v));
            content.CloseComponent();
            content.AddContent(6, Hint(f));
        }));
        builder.CloseComponent();
    };

    private RenderFragment<ToolConfigField> AccountPickerField => f => builder =>
    {
        builder.OpenComponent<BbField>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(content =>
        {
            content.AddContent(2, Label(f));
            content.OpenComponent<IntegrationAccountPicker>(3);
            content.AddComponentParameter(4, "Value", ValueOf(f.Key));
            content.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Values[f.Key] = v));
            content.CloseComponent();
            content.AddContent(6, Hint(f));
        }));
        builder.CloseComponent();
    };

    private RenderFragment<ToolConfigField> InputField => f => builder =>
    {
        builder.OpenComponent<BbField>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(content =>
        {
            content.AddContent(2, Label(f));
            // Order matters here. Multiline and Secret are checked before choices, so a secret
            // field with a choice list stays masked. Choices are checked before Path, so a Path
            // field with choices becomes a select and skips ToolPathValidation. An empty choice
            // list counts as none and falls through.
            if (f.Kind == StoreToolConfigFieldKind.Multiline)
            {
                content.AddContent(3, MultilineInput(f));
            }
            else if (f.Kind == StoreToolConfigFieldKind.Secret)
            {
                content.AddContent(4, SecretInput(f));
            }
            else if (ChoicesFor(f) is { Count: > 0 })
            {
                content.AddContent(5, ChoiceInput(f));
            }
            else if (f.Kind == StoreToolConfigFieldKind.Path)
            {
                content.AddContent(6, PathInput(f));
            }
            else
            {
                content.AddContent(7, TextInput(f));
            }
            content.AddContent(8, Hint(f));
        }));
        builder.CloseComponent();
    };

    /// A real textarea, not a one-line Input — scripts are several statements, and a single row
    /// hid everything but the end of the first one.
    private RenderFragment<ToolConfigField> MultilineInput => f => builder =>
    {
        builder.OpenComponent<CodeTextarea>(0);
        builder.AddComponentParameter(1, "Id", FieldId(f));
        builder.AddComponentParameter(2, "Class", "min-h-24");
        builder.AddComponentParameter(3, "Placeholder", f.Placeholder);
        builder.AddComponentParameter(4, "Value", ValueOf(f.Key));
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Values[f.Key] = v ?? ""));
        builder.CloseComponent();
    };

    /// Secret fields are password-masked; when the value is an env reference ("${VAR}"), the
    /// masking would hide which var is wired up, so the reference is shown as plain text instead.
    private RenderFragment<ToolConfigField> SecretInput => f => builder =>
    {
        // Without StoredSecretKeys no key counts as stored.
        var storedInVault = StoredSecretKeys?.Contains(f.Key) ?? false;
        builder.OpenComponent<BbInput>(0);
        builder.AddComponentParameter(1, "Id", FieldId(f));
        // Any "${" in the value switches to plain text so the reference stays readable; every
        // other value is masked.
        builder.AddComponentParameter(2, "Type", ValueOf(f.Key).Contains("${") ? InputType.Text : InputType.Password);
        // With a stored secret, an empty value means keep it, so this placeholder replaces the
        // field's own.
        builder.AddComponentParameter(3, "Placeholder", storedInVault ? "•••••••• saved — leave empty to keep, type to replace" : f.Placeholder);
        builder.AddComponentParameter(4, "Value", ValueOf(f.Key));
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Values[f.Key] = v ?? ""));
        builder.CloseComponent();
        // The encryption note replaces the plain-text warning whatever the value is.
        if (AutoSecures)
        {
            builder.AddMarkupContent(6, "<p class=\"text-xs text-muted-foreground\">Stored encrypted on this machine (Utils → Secrets) — never saved into the project.</p>");
        }
        else if (ValueOf(f.Key) is { Length: > 0 } typed && !EnvVarSubstitution.UsesPlaceholder(typed))
        {
            // Shown only for a non-empty literal; an empty value or one using an env placeholder
            // gets no warning.
            builder.OpenComponent<InlineWarning>(7);
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(warning =>
                warning.AddMarkupContent(9, "This value is saved as plain text in <span class=\"font-mono\">utils/tools.json</span>. Prefer <span class=\"font-mono\">${NAME}</span> referencing a secret from Utils → Secrets.")));
            builder.CloseComponent();
        }
    };

    /// <summary>
    /// A current value outside the list is appended last with a suffix, so the select shows it
    /// instead of a blank. Choices ["a", "b"] with current "c" give a, b, "c (not installed here)".
    /// An empty current adds nothing, and the membership check is case-sensitive.
    /// </summary>
    private static IReadOnlyList<Choice<string>> ChoiceOptions(IReadOnlyList<string> choices, string? current) =>
        current is { Length: > 0 } && !choices.Contains(current)
            ? [.. choices.Select(c => new Choice<string>(c, c)), new Choice<string>(current, current + " (not installed here)")]
            : [.. choices.Select(c => new Choice<string>(c, c))];

    /// OptionSelect over the field's choices; a current value missing from them stays selectable,
    /// marked as not installed here.
    private RenderFragment<ToolConfigField> ChoiceInput => f => builder =>
    {
        // Non-null here because InputField reaches ChoiceInput only after ChoicesFor returned a
        // non-empty list.
        var choices = ChoicesFor(f)!;
        builder.OpenComponent<OptionSelect<string>>(0);
        builder.AddComponentParameter(1, "Id", FieldId(f));
        builder.AddComponentParameter(2, "Placeholder", "Select…");
        builder.AddComponentParameter(3, "Value", ValueOf(f.Key));
        builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Values[f.Key] = v ?? ""));
        builder.AddComponentParameter(5, "Options", ChoiceOptions(choices, ValueOf(f.Key)));
        builder.CloseComponent();
    };

    /// Browse is wired to the host picker (IOpenFilePicker) and only offered for path targets the
    /// picker can reach — a value meant to live on the *target* device (DevicePath) stays typed.
    private RenderFragment<ToolConfigField> PathInput => f => builder =>
    {
        // Re-validated on every render, so the error follows the value as it is typed.
        var error = ToolPathValidation.Validate(f.Label, ValueOf(f.Key), f.DevicePath, f.ProjectRelative);
        builder.OpenComponent<PathField>(0);
        builder.AddComponentParameter(1, "Id", FieldId(f));
        builder.AddComponentParameter(2, "aria-invalid", error is not null ? "true" : null);
        builder.AddComponentParameter(3, "Placeholder", PathPlaceholder(f));
        // Null for DevicePath fields, and also when no IOpenFilePicker is registered, since
        // GetService returns null then; PathField gets no browse action either way.
        builder.AddComponentParameter(4, "Browse", !f.DevicePath ? Sp.GetService<IOpenFilePicker>()?.AsBrowse(FileTypeFilter.AnyFile) : null);
        builder.AddComponentParameter(5, "Value", ValueOf(f.Key));
        builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Values[f.Key] = v ?? ""));
        builder.CloseComponent();
        if (error is not null)
        {
            builder.OpenElement(7, "p");
            builder.AddAttribute(8, "class", "text-xs text-destructive");
            builder.AddContent(9, error);
            builder.CloseElement();
        }
    };

    private RenderFragment<ToolConfigField> TextInput => f => builder =>
    {
        builder.OpenComponent<BbInput>(0);
        builder.AddComponentParameter(1, "Id", FieldId(f));
        builder.AddComponentParameter(2, "Placeholder", f.Placeholder);
        builder.AddComponentParameter(3, "Value", ValueOf(f.Key));
        builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Values[f.Key] = v ?? ""));
        builder.CloseComponent();
        // A non-empty list for this key would have led to ChoiceInput. Reaching here with the key
        // present means its list is empty, or the field's own empty Choices hid it through the ??
        // in ChoicesFor.
        if (Options?.ContainsKey(f.Key) == true)
        {
            builder.OpenComponent<InlineWarning>(5);
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(warning =>
                warning.AddMarkupContent(7, "Nothing was detected on this machine for this field — install what's missing (see below), then reopen this page.")));
            builder.CloseComponent();
        }
    };

    // null for free text — neither the field nor Options carries choices for the key.
    private IReadOnlyList<string>? ChoicesFor(ToolConfigField f) => f.Choices ?? Options?.GetValueOrDefault(f.Key);

    private static RenderFragment<ToolConfigField> Label => f => builder =>
    {
        builder.OpenComponent<BbFieldLabel>(0);
        builder.AddComponentParameter(1, "For", FieldId(f));
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(content =>
        {
            content.AddContent(3, f.Label);
            if (!f.Required)
            {
                content.AddMarkupContent(4, "<span class=\"font-normal text-muted-foreground\"> (optional)</span>");
            }
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Drives both the red label and hint text and the switch's Destructive style.
    /// </summary>
    private static bool IsDanger(ToolConfigField f) => f.Kind == StoreToolConfigFieldKind.DangerToggle;

    private static string? DangerText(ToolConfigField f) => IsDanger(f) ? "text-destructive" : null;

    private void SetAdvancedOpen(bool open) => _advancedOpen = open;

    // Stable element id per field key, shared by the label's For and the input.
    private static string FieldId(ToolConfigField f) => "tool-field-" + f.Key;

    // The hint under a field, with URL-shaped runs rendered as links; nothing when there is no hint.
    private static RenderFragment<ToolConfigField> Hint => f => builder =>
    {
        if (f.Hint.Length > 0)
        {
            builder.OpenComponent<BbFieldDescription>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(content =>
            {
                foreach (var run in HintRuns(f.Hint))
                {
                    content.AddContent(2, HintRun(run));
                }
            }));
            builder.CloseComponent();
        }
    };

    /// A hint run: plain text, or an external link (https:// added when the run has no scheme).
    private static RenderFragment HintRun((string Text, bool IsUrl) run) => builder =>
    {
        if (run.IsUrl)
        {
            builder.OpenComponent<TextLink>(0);
            builder.AddComponentParameter(1, "Href", run.Text.StartsWith("http") ? run.Text : "https://" + run.Text);
            builder.AddComponentParameter(2, "External", true);
            builder.AddComponentParameter(3, "Tone", TextLinkTone.Primary);
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(link => link.AddContent(5, run.Text)));
            builder.CloseComponent();
            return;
        }

        builder.AddContent(6, run.Text);
    };

    /// Plain text runs interleaved with URL-shaped links — "https://host/path", bare
    /// "host.tld", or "host.tld/path" — and nothing else: other punctuation (·, —, commas,
    /// parens) stays plain.
    private static IEnumerable<(string Text, bool IsUrl)> HintRuns(string hint)
    {
        // Only these top-level domains count, so "host.local" or a bare IP stays plain text. The
        // path part ends at whitespace, ·, —, a comma or ")". "See docs.example.com/setup, then
        // restart" yields "See ", the link "docs.example.com/setup", and ", then restart".
        // Matching that runs past two seconds throws RegexMatchTimeoutException while the matches
        // are enumerated.
        var pattern = new System.Text.RegularExpressions.Regex(
            @"(?:https?://)?(?:[a-zA-Z0-9-]+\.)+(?:org|com|net|io|ms|dev|ai)(?:/[^\s·—,)]*)?",
            System.Text.RegularExpressions.RegexOptions.None,
            TimeSpan.FromSeconds(2));
        var last = 0;
        foreach (System.Text.RegularExpressions.Match match in pattern.Matches(hint))
        {
            // Text between the previous match and this one becomes a plain run; adjacent matches
            // produce no empty run.
            if (match.Index > last)
            {
                yield return (hint[last..match.Index], false);
            }

            yield return (match.Value, true);
            last = match.Index + match.Length;
        }

        // Trailing text after the last match. A hint with no match comes back as a single plain
        // run.
        if (last < hint.Length)
        {
            yield return (hint[last..], false);
        }
    }

    /// <summary>
    /// The provider is injected rather than IOpenFilePicker itself, so the form still renders where
    /// no picker is registered.
    /// </summary>
    [Inject] private IServiceProvider Sp { get; set; } = null!;

    [Parameter]
    [EditorRequired]
    public IReadOnlyList<ToolConfigField> Fields { get; set; } = [];

    /// <summary>
    /// Editors write into this dictionary in place, so the caller's instance holds the edits
    /// without a change callback.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public Dictionary<string, string> Values { get; set; } = [];
}
