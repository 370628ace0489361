using System.Text.RegularExpressions;
using BridaVan.Operations.Run.Engine.Tools;
using BridaVan.TestCenter.Components;
using BridaVan.TestCenter.Services;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.TestCenter.Components.Utils;

/// <summary>
/// Edits an LF newline list of named scripts as its own list with add/remove — each row a tool name
/// (the name the model calls it by), its path, and an optional description telling the model what it
/// does, so the tool can be offered to it. The serialised format itself is owned by
/// <see cref="ShellScriptEntries"/>; the row checks stay here, the same shape as
/// <see cref="PathListEditor"/>. The string its <see cref="Value"/> binds is
/// <see cref="ShellScriptEntries.Serialize"/>'s output.
/// </summary>
public class ScriptListEditor : ComponentBase
{
    [Inject] private IServiceProvider Sp { get; set; } = default!;

    private readonly LoopHandlers _loop = new();
    private readonly List<Row> _rows = new();

    // Starts as a value no bound string equals, so the first parameter set always parses.
    private string _parsedFrom = "\0";

    [Parameter, EditorRequired] public string Value { get; set; } = "";
    [Parameter] public EventCallback<string> ValueChanged { get; set; }

    /// <summary>The script path in the field placeholder — a PowerShell script on Windows, a shell script elsewhere.</summary>
    private static string ScriptPlaceholder => OperatingSystem.IsWindows()
        ? @"C:\scripts\backup.ps1"
        : "/path/to/backup.sh";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex flex-col gap-2");

        builder.OpenComponent<ItemList>(2);
        builder.AddComponentParameter(3, "AriaLabel", "Scripts");
        // The empty state only appears if no rows exist, which OnParametersSet and RemoveRowAsync
        // prevent by always leaving one blank row.
        builder.AddComponentParameter(4, "IsEmpty", _rows.Count == 0);
        builder.AddAttribute(5, "Empty", (RenderFragment)(empty =>
        {
            empty.AddMarkupContent(6, "<p class=\"text-xs text-muted-foreground\">No scripts yet — the agent can't run anything until you add one.</p>");
        }));
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(content =>
        {
            // The row's index is captured per pass so name, path, description and remove handlers
            // act on the row they were rendered with.
            for (var i = 0; i < _rows.Count; i++)
            {
                var index = i;
                var row = _rows[index];
                // The name check compares against every other row, so adding or editing one row
                // can change the hint shown on another.
                var nameError = NameError(index);
                // The script path always goes through the host rules here: not a device path and
                // not project relative.
                var pathError = ToolPathValidation.Validate("The script path", row.Path, false, false);

                content.OpenElement(8, "div");
                content.AddAttribute(9, "class", "px-4 py-3 flex flex-col gap-1.5");
                content.AddAttribute(10, "role", "listitem");

                content.OpenElement(11, "div");
                content.AddAttribute(12, "class", "flex items-center gap-2");

                content.OpenComponent<CodeInput>(13);
                content.AddComponentParameter(14, "Class", "w-56 h-8");
                content.AddComponentParameter(15, "aria-invalid", nameError != null ? "true" : null);
                content.AddComponentParameter(16, "Placeholder", "run_backup");
                content.AddComponentParameter(17, "AriaLabel", $"Tool name of script {index + 1}");
                content.AddComponentParameter(18, "Value", row.Name);
                content.AddComponentParameter(19, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, _loop.For<int, string>(index, UpdateNameAsync)));
                content.CloseComponent();
                content.AddMarkupContent(20, "\n                ");

                content.OpenComponent<BbButton>(21);
                content.AddComponentParameter(22, "Variant", ButtonVariant.Ghost);
                content.AddComponentParameter(23, "Size", ButtonSize.IconSmall);
                content.AddComponentParameter(24, "Class", "ml-auto");
                content.AddComponentParameter(25, "title", "Remove script");
                content.AddComponentParameter(26, "AriaLabel", $"Remove script {index + 1}");
                content.AddComponentParameter(27, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<int>(index, RemoveRowAsync)));
                content.AddAttribute(28, "ChildContent", (RenderFragment)(icon =>
                {
                    icon.OpenComponent<LucideIcon>(29);
                    icon.AddComponentParameter(30, "Name", "trash-2");
                    icon.AddComponentParameter(31, "Size", 14);
                    icon.CloseComponent();
                }));
                content.CloseComponent();

                content.CloseElement();

                if (nameError != null)
                {
                    content.OpenElement(32, "p");
                    content.AddAttribute(33, "class", "text-xs text-destructive");
                    content.AddContent(34, nameError);
                    content.CloseElement();
                }

                content.OpenComponent<PathField>(35);
                content.AddComponentParameter(36, "aria-invalid", pathError != null ? "true" : null);
                content.AddComponentParameter(37, "Placeholder", ScriptPlaceholder);
                content.AddComponentParameter(38, "AriaLabel", $"Path of script {index + 1}");
                // The file browse is only offered when an IOpenFilePicker is registered; otherwise
                // the field has no browse action.
                content.AddComponentParameter(39, "Browse", Sp.GetService<IOpenFilePicker>()?.AsBrowse(FileTypeFilter.AnyFile));
                content.AddComponentParameter(40, "Value", row.Path);
                content.AddComponentParameter(41, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, _loop.For<int, string>(index, UpdatePathAsync)));
                content.CloseComponent();

                if (pathError != null)
                {
                    content.OpenElement(42, "p");
                    content.AddAttribute(43, "class", "text-xs text-destructive");
                    content.AddContent(44, pathError);
                    content.CloseElement();
                }

                content.OpenComponent<BbTextarea>(45);
                content.AddComponentParameter(46, "Class", "min-h-14");
                content.AddComponentParameter(47, "Placeholder", "What the script does, for the agent — e.g. Runs the nightly backup. Pass --dry-run to simulate.");
                content.AddComponentParameter(48, "AriaLabel", $"Description of script {index + 1}");
                content.AddComponentParameter(49, "Value", row.Description);
                content.AddComponentParameter(50, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, _loop.For<int, string>(index, UpdateDescriptionAsync)));
                content.CloseComponent();

                content.CloseElement();
            }
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(51, "\n    ");

        builder.OpenComponent<BbButton>(52);
        builder.AddComponentParameter(53, "Variant", ButtonVariant.Outline);
        builder.AddComponentParameter(54, "Size", ButtonSize.Default);
        builder.AddComponentParameter(55, "Class", "self-start");
        builder.AddComponentParameter(56, "AriaLabel", "Add script");
        builder.AddComponentParameter(57, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddRowAsync));
        builder.AddAttribute(58, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<LucideIcon>(59);
            content.AddComponentParameter(60, "Name", "plus");
            content.AddComponentParameter(61, "Size", 13);
            content.AddComponentParameter(62, "Class", "mr-1.5");
            content.CloseComponent();
            content.AddMarkupContent(63, "\n        Add script\n    ");
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Same guard as the path editor: a value equal to the last parsed or pushed string keeps
        // the current rows, blank rows included.
        if (Value == _parsedFrom) return;
        _parsedFrom = Value;
        _rows.Clear();
        // If Parse throws, the partially cleared list stays empty and one blank row is added
        // below, so the stored value is not shown until it is overwritten.
        try
        {
            _rows.AddRange(ShellScriptEntries.Parse(Value).Select(e => new Row(e.Name, e.Path, e.Description)));
        }
        catch (FormatException)
        {
            // Stale stored value that violates the format rules — show it blank so the user can
            // re-enter rather than blow up the whole editor; the next save writes a clean list back.
        }
        if (_rows.Count == 0) _rows.Add(new Row("", "", "")); // an empty list still shows one row to fill in
    }

    /// <summary>
    /// Rows are immutable records, so each edit swaps in a copy with one field changed and then
    /// pushes the whole list.
    /// </summary>
    private Task UpdateNameAsync(int index, string? value) => UpdateRowAsync(index, _rows[index] with { Name = value ?? "" });
    private Task UpdatePathAsync(int index, string? value) => UpdateRowAsync(index, _rows[index] with { Path = value ?? "" });
    private Task UpdateDescriptionAsync(int index, string? value) => UpdateRowAsync(index, _rows[index] with { Description = value ?? "" });

    /// <summary>The row's own validation hint (letters, digits, _ and -, max 64; unique case-insensitively so <c>show</c> and <c>Show</c> never collide on one command), or null.</summary>
    private string? NameError(int index)
    {
        var name = _rows[index].Name;
        // An empty name gives no hint here, so a row with only a path or description shows no name
        // error.
        if (name.Length == 0) return null;
        // The regex has a two-second timeout, so a pathological input throws rather than blocking
        // the render.
        if (!Regex.IsMatch(name, @"^[a-zA-Z0-9_-]{1,64}$", RegexOptions.None, TimeSpan.FromSeconds(2)))
            return "Only letters, digits, _ and - (max 64).";
        // Comparing OrdinalIgnoreCase means "Show" and "show" both get this hint, on each of the
        // two rows.
        if (_rows.Where((r, i) => i != index)
                .Any(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)))
            return "This name is used twice — script names must be unique.";
        return null;
    }

    private Task UpdateRowAsync(int index, Row row)
    {
        _rows[index] = row;
        return PushAsync();
    }

    private Task RemoveRowAsync(int index)
    {
        // Removing shifts later rows down, so handlers built with old indexes are only valid until
        // the next render.
        _rows.RemoveAt(index);
        if (_rows.Count == 0) _rows.Add(new Row("", "", "")); // removing the last row leaves an empty editable one
        return PushAsync();
    }

    private Task AddRowAsync()
    {
        _rows.Add(new Row("", "", ""));
        return PushAsync();
    }

    private Task PushAsync()
    {
        // Empty rows aren't part of the value, so the persisted list ignores them — but they stay on
        // screen, or adding a script would not show an empty row to fill in.
        var entries = _rows.Where(r => r.Name.Trim().Length > 0 || r.Path.Trim().Length > 0 || (r.Description?.Trim().Length ?? 0) > 0)
            .Select(r => new ShellScriptEntry(r.Name.Trim(), r.Path.Trim(), r.Description?.Trim()));
        // _parsedFrom is set to the serialised text before raising ValueChanged so the echoed
        // parameter is skipped instead of re-parsed.
        _parsedFrom = ShellScriptEntries.Serialize(entries);
        return ValueChanged.InvokeAsync(_parsedFrom);
    }

    /// <summary>
    /// Description is nullable to match ShellScriptEntry, though rows created by this editor start
    /// with an empty string.
    /// </summary>
    private sealed record Row(string Name, string Path, string? Description);
}
