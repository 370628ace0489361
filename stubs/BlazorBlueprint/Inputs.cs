// Stand-in for BlazorBlueprint: the form inputs BridaVan uses (text, textarea, checkbox, switch,
// slider, numeric input, radio group, select, file upload). Each binds its value and raises its
// ...Changed callback.
using System.Globalization;
using System.Linq.Expressions;
using BlazorBlueprint.Primitives;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;

namespace BlazorBlueprint.Components;

/// <summary>An element bound to a value: shows Value, keeps what the user typed, reports it through ValueChanged.</summary>
public abstract class BbValueElement<TValue> : BbElement
{
    private TValue? _last;
    private bool _seen;
    [Parameter] public TValue Value { get; set; } = default!;
    [Parameter] public EventCallback<TValue> ValueChanged { get; set; }
    [Parameter] public Expression<Func<TValue>>? ValueExpression { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public string? Id { get; set; }
    [Parameter] public string? AriaLabel { get; set; }
    protected TValue Current { get; private set; } = default!;

    protected override void OnParametersSet()
    {
        if (!_seen || !EqualityComparer<TValue>.Default.Equals(_last, Value)) Current = Value;
        _last = Value;
        _seen = true;
    }

    public async Task SetAsync(TValue value)
    {
        if (EqualityComparer<TValue>.Default.Equals(value, Current)) return;
        Current = value;
        await ValueChanged.InvokeAsync(value);
        StateHasChanged();
    }

    internal string? Text => Current as string;

    protected internal void AddCommon(RenderTreeBuilder b)
    {
        b.AddAttribute(10, "id", Id);
        b.AddAttribute(11, "aria-label", AriaLabel);
        b.AddAttribute(12, "disabled", Disabled);
    }
    protected override void AddContent(RenderTreeBuilder b) { }
}

public class BbInput : BbValueElement<string?>
{
    [Parameter] public InputType Type { get; set; }
    [Parameter] public string? Placeholder { get; set; }
    [Parameter] public UpdateTiming UpdateTiming { get; set; }
    protected override string Tag => "input";
    protected override void AddAttributes(RenderTreeBuilder b) => AddText(b, this, Lower(Type), Placeholder, UpdateTiming);

    internal static void AddText(RenderTreeBuilder b, BbValueElement<string?> e, string? type, string? placeholder, UpdateTiming timing)
    {
        e.AddCommon(b);
        b.AddAttribute(13, "type", type);
        b.AddAttribute(14, "placeholder", placeholder);
        b.AddAttribute(15, "value", e.Text);
        b.AddAttribute(16, timing == UpdateTiming.OnChange ? "onchange" : "oninput",
            EventCallback.Factory.Create<ChangeEventArgs>(e, a => e.SetAsync(a.Value?.ToString())));
    }
}

public class BbTextarea : BbValueElement<string?>
{
    [Parameter] public string? Placeholder { get; set; }
    [Parameter] public UpdateTiming UpdateTiming { get; set; }
    protected override string Tag => "textarea";
    protected override void AddAttributes(RenderTreeBuilder b) => BbInput.AddText(b, this, null, Placeholder, UpdateTiming);
}

public class BbSlider : BbValueElement<double>
{
    [Parameter] public double Min { get; set; }
    [Parameter] public double Max { get; set; } = 100;
    [Parameter] public double Step { get; set; } = 1;
    protected override string Tag => "input";
    protected override void AddAttributes(RenderTreeBuilder b)
    {
        AddCommon(b);
        b.AddAttribute(13, "type", "range");
        b.AddAttribute(14, "min", Min);
        b.AddAttribute(15, "max", Max);
        b.AddAttribute(16, "step", Step);
        b.AddAttribute(17, "value", Current);
        b.AddAttribute(18, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            a => double.TryParse(a.Value?.ToString(), CultureInfo.InvariantCulture, out var v) ? SetAsync(v) : Task.CompletedTask));
    }
}

/// <summary>A number field for any numeric TValue, kept within Min and Max.</summary>
public class BbNumericInput<TValue> : BbValueElement<TValue>
{
    [Parameter] public TValue? Min { get; set; }
    [Parameter] public TValue? Max { get; set; }
    protected override string Tag => "input";
    protected override void AddAttributes(RenderTreeBuilder b)
    {
        AddCommon(b);
        b.AddAttribute(13, "type", "number");
        b.AddAttribute(14, "min", Min);
        b.AddAttribute(15, "max", Max);
        b.AddAttribute(16, "value", Convert.ToString(Current, CultureInfo.InvariantCulture));
        b.AddAttribute(17, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, a => ParseAsync(a.Value?.ToString())));
    }
    private Task ParseAsync(string? text)
    {
        var type = Nullable.GetUnderlyingType(typeof(TValue)) ?? typeof(TValue);
        TValue value;
        try { value = (TValue)Convert.ChangeType(text, type, CultureInfo.InvariantCulture)!; }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException or ArgumentNullException) { StateHasChanged(); return Task.CompletedTask; }
        var order = Comparer<TValue>.Default;
        if (Min is not null && order.Compare(value, Min) < 0) value = Min;
        if (Max is not null && order.Compare(value, Max) > 0) value = Max;
        return SetAsync(value);
    }
}

public class BbCheckbox : BbElement
{
    [Parameter] public bool Checked { get; set; }
    [Parameter] public EventCallback<bool> CheckedChanged { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public string? Id { get; set; }
    [Parameter] public string? AriaLabel { get; set; }
    protected override string Tag => "input";
    protected override void AddAttributes(RenderTreeBuilder b)
    {
        b.AddAttribute(10, "type", "checkbox");
        b.AddAttribute(11, "id", Id);
        b.AddAttribute(12, "aria-label", AriaLabel);
        b.AddAttribute(13, "disabled", Disabled);
        b.AddAttribute(14, "checked", Checked);
        b.AddAttribute(15, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, a => Toggle(a.Value is true)));
    }
    private Task Toggle(bool value) { Checked = value; return CheckedChanged.InvokeAsync(value); }
    protected override void AddContent(RenderTreeBuilder b) { }
}

public class BbSwitch : BbElement
{
    [Parameter] public bool Checked { get; set; }
    [Parameter] public EventCallback<bool> CheckedChanged { get; set; }
    [Parameter] public Expression<Func<bool>>? CheckedExpression { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public string? Id { get; set; }
    [Parameter] public string? AriaLabel { get; set; }
    [Parameter] public SwitchSize Size { get; set; }
    protected override string Tag => "button";
    protected override void AddAttributes(RenderTreeBuilder b)
    {
        b.AddAttribute(10, "type", "button");
        b.AddAttribute(11, "role", "switch");
        b.AddAttribute(12, "id", Id);
        b.AddAttribute(13, "aria-label", AriaLabel);
        b.AddAttribute(14, "aria-checked", Checked ? "true" : "false");
        b.AddAttribute(15, "data-size", Lower(Size));
        b.AddAttribute(16, "disabled", Disabled);
        b.AddAttribute(17, "onclick", EventCallback.Factory.Create(this, () => { Checked = !Checked; return CheckedChanged.InvokeAsync(Checked); }));
    }
    protected override void AddContent(RenderTreeBuilder b) { }
}

/// <summary>Radio buttons over TValue: the item whose Value equals the group's is checked.</summary>
[CascadingTypeParameter(nameof(TValue))]
public class BbRadioGroup<TValue> : BbValueElement<TValue>
{
    private readonly string _name = "bb-radio-" + Guid.NewGuid().ToString("N")[..8];
    internal string Name => _name;
    internal bool IsChecked(TValue value) => EqualityComparer<TValue>.Default.Equals(value, Current);
    internal bool IsDisabled => Disabled;
    protected override void AddAttributes(RenderTreeBuilder b)
    {
        b.AddAttribute(10, "role", "radiogroup");
        b.AddAttribute(11, "aria-label", AriaLabel);
    }
    protected override void AddContent(RenderTreeBuilder b)
    {
        b.OpenComponent<CascadingValue<BbRadioGroup<TValue>>>(0);
        b.AddComponentParameter(1, "Value", this);
        b.AddComponentParameter(2, "ChildContent", ChildContent);
        b.CloseComponent();
    }
}
public class BbRadioGroupItem<TValue> : BbElement
{
    [CascadingParameter] public BbRadioGroup<TValue>? Group { get; set; }
    [Parameter] public TValue Value { get; set; } = default!;
    [Parameter] public string? Id { get; set; }
    [Parameter] public string? AriaLabel { get; set; }
    protected override string Tag => "input";
    protected override void AddAttributes(RenderTreeBuilder b)
    {
        b.AddAttribute(10, "type", "radio");
        b.AddAttribute(11, "id", Id);
        b.AddAttribute(12, "name", Group?.Name);
        b.AddAttribute(13, "aria-label", AriaLabel);
        b.AddAttribute(14, "checked", Group?.IsChecked(Value) == true);
        b.AddAttribute(15, "disabled", Group?.IsDisabled == true);
        b.AddAttribute(16, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => Group?.SetAsync(Value) ?? Task.CompletedTask));
    }
    protected override void AddContent(RenderTreeBuilder b) { }
}

/// <summary>
/// A select over TValue: the trigger opens the list, an item click sets the value and closes it.
/// The shown text is DisplayTextSelector(Value), else the Text of the item holding Value, else the placeholder.
/// </summary>
public abstract class BbSelectBase : BbOpenRoot
{
    [Parameter] public string? Placeholder { get; set; }
    public abstract string? DisplayText { get; }
}
[CascadingTypeParameter(nameof(TValue))]
public class BbSelect<TValue> : BbSelectBase
{
    private readonly Dictionary<object, string?> _texts = [];
    private TValue? _last;
    private bool _seen;
    [Parameter] public TValue Value { get; set; } = default!;
    [Parameter] public EventCallback<TValue> ValueChanged { get; set; }
    [Parameter] public Func<TValue, string>? DisplayTextSelector { get; set; }
    [Parameter] public bool Disabled { get; set; }
    public TValue Current { get; private set; } = default!;
    public bool IsDisabled => Disabled;

    public override string? DisplayText => Current is null ? null
        : DisplayTextSelector is not null ? DisplayTextSelector(Current)
        : _texts.GetValueOrDefault(Current);

    protected override void OnParametersSet()
    {
        base.OnParametersSet();
        if (!_seen || !EqualityComparer<TValue>.Default.Equals(_last, Value)) Current = Value;
        _last = Value;
        _seen = true;
    }

    internal bool IsSelected(TValue value) => EqualityComparer<TValue>.Default.Equals(value, Current);

    internal void Register(TValue value, string? text)
    {
        if (value is null || (_texts.TryGetValue(value, out var known) && known == text)) return;
        _texts[value] = text;
        if (IsSelected(value)) StateHasChanged();
    }

    internal async Task SelectAsync(TValue value)
    {
        await SetOpenAsync(false);
        if (IsSelected(value)) return;
        Current = value;
        await ValueChanged.InvokeAsync(value);
        StateHasChanged();
    }

    protected override void AddContent(RenderTreeBuilder b)
    {
        b.OpenComponent<CascadingValue<BbSelect<TValue>>>(0);
        b.AddComponentParameter(1, "Value", this);
        b.AddComponentParameter(2, "ChildContent", (RenderFragment)base.AddContent);
        b.CloseComponent();
    }
}
public class BbSelectTrigger<TValue> : BbElement
{
    [CascadingParameter] public BbSelect<TValue>? Select { get; set; }
    [Parameter] public string? Id { get; set; }
    protected override string Tag => "button";
    protected override void AddAttributes(RenderTreeBuilder b)
    {
        b.AddAttribute(10, "type", "button");
        b.AddAttribute(11, "id", Id);
        b.AddAttribute(12, "role", "combobox");
        b.AddAttribute(13, "aria-expanded", Select?.IsOpen == true ? "true" : "false");
        b.AddAttribute(14, "disabled", Select?.IsDisabled == true);
        b.AddAttribute(15, "onclick", EventCallback.Factory.Create(this, () => Select?.SetOpenAsync(!Select.IsOpen) ?? Task.CompletedTask));
    }
}
public class BbSelectValue : BbElement
{
    [CascadingParameter] public BbOpenRoot? Root { get; set; }
    [Parameter] public string? Placeholder { get; set; }
    protected override string Tag => "span";
    protected override void AddContent(RenderTreeBuilder b)
    {
        var select = Root as BbSelectBase;
        b.AddContent(0, select?.DisplayText ?? Placeholder ?? select?.Placeholder);
    }
}
/// <summary>The list of options: always rendered (hidden while closed) so the items can name the value.</summary>
public class BbSelectContent<TValue> : BbElement
{
    [CascadingParameter] public BbSelect<TValue>? Select { get; set; }
    protected override void AddAttributes(RenderTreeBuilder b)
    {
        b.AddAttribute(10, "role", "listbox");
        b.AddAttribute(11, "hidden", Select?.IsOpen != true);
    }
}
public class BbSelectGroup : BbElement
{
    protected override void AddAttributes(RenderTreeBuilder b) => b.AddAttribute(10, "role", "group");
}
public class BbSelectLabel : BbElement { }
public class BbSelectItem<TValue> : BbElement
{
    [CascadingParameter] public BbSelect<TValue>? Select { get; set; }
    [Parameter] public TValue Value { get; set; } = default!;
    [Parameter] public string? Text { get; set; }
    protected override void OnParametersSet() => Select?.Register(Value, Text);
    protected override void AddAttributes(RenderTreeBuilder b)
    {
        b.AddAttribute(10, "role", "option");
        b.AddAttribute(11, "aria-selected", Select?.IsSelected(Value) == true ? "true" : "false");
        b.AddAttribute(12, "onclick", EventCallback.Factory.Create(this, () => Select?.SelectAsync(Value) ?? Task.CompletedTask));
    }
    protected override void AddContent(RenderTreeBuilder b)
    {
        if (ChildContent is not null) b.AddContent(0, ChildContent);
        else b.AddContent(1, Text ?? Value?.ToString());
    }
}

/// <summary>A picked file, as FilesChanged hands it on.</summary>
public sealed class FileUploadItem(IBrowserFile file)
{
    public IBrowserFile File { get; } = file;
    public string Name => File.Name;
}

/// <summary>A file the upload refused, and why.</summary>
public sealed record FileValidationError(FileValidationErrorType ErrorType, string FileName);

/// <summary>
/// A drop zone over a file input: refuses files outside Accept, over MaxFileSize or past MaxFileCount
/// (one OnValidationError each) and hands the rest to FilesChanged.
/// </summary>
public class BbFileUpload : BbElement
{
    [Parameter] public IReadOnlyList<FileUploadItem>? Files { get; set; }
    [Parameter] public EventCallback<IReadOnlyList<FileUploadItem>> FilesChanged { get; set; }
    [Parameter] public EventCallback<FileValidationError> OnValidationError { get; set; }
    [Parameter] public string? Accept { get; set; }
    [Parameter] public bool Multiple { get; set; }
    [Parameter] public int MaxFileCount { get; set; } = int.MaxValue;
    [Parameter] public long MaxFileSize { get; set; } = long.MaxValue;
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public bool ShowPreview { get; set; }
    [Parameter] public RenderFragment? DropzoneContent { get; set; }
    protected override string Tag => "label";

    protected override void AddContent(RenderTreeBuilder b)
    {
        b.OpenComponent<InputFile>(0);
        b.AddComponentParameter(1, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, TakeAsync));
        b.AddComponentParameter(2, "accept", Accept);
        b.AddComponentParameter(3, "multiple", Multiple);
        b.AddComponentParameter(4, "disabled", Disabled);
        b.AddComponentParameter(5, "class", "bb-file-upload-input");
        b.CloseComponent();
        b.AddContent(6, DropzoneContent);
        if (!ShowPreview || Files is not { Count: > 0 }) return;
        b.OpenElement(7, "ul");
        foreach (var f in Files) { b.OpenElement(8, "li"); b.AddContent(9, f.Name); b.CloseElement(); }
        b.CloseElement();
    }

    private async Task TakeAsync(InputFileChangeEventArgs e)
    {
        var taken = new List<FileUploadItem>();
        foreach (var file in e.GetMultipleFiles(int.MaxValue))
        {
            var refusal = !Accepts(file) ? FileValidationErrorType.InvalidType
                : file.Size > MaxFileSize ? FileValidationErrorType.InvalidSize
                : taken.Count >= MaxFileCount ? FileValidationErrorType.MaxFilesExceeded
                : (FileValidationErrorType?)null;
            if (refusal is { } r) await OnValidationError.InvokeAsync(new FileValidationError(r, file.Name));
            else taken.Add(new FileUploadItem(file));
        }
        await FilesChanged.InvokeAsync(taken);
    }

    /// <summary>Accept as a file input reads it: extensions (".pdf"), MIME types ("image/png") and wildcards ("image/*").</summary>
    private bool Accepts(IBrowserFile file) => string.IsNullOrWhiteSpace(Accept) || Accept.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Any(a =>
        a.StartsWith('.') ? file.Name.EndsWith(a, StringComparison.OrdinalIgnoreCase)
        : a.EndsWith("/*") ? file.ContentType.StartsWith(a[..^1], StringComparison.OrdinalIgnoreCase)
        : string.Equals(a, file.ContentType, StringComparison.OrdinalIgnoreCase));
}
