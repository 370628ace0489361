using System;
using System.Linq.Expressions;
using BridaVan.Drivers.Android;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DeviceCenter.Components.ProfileEditors;

/// <summary>
/// Editor for an already-connected Android device identified only by its adb serial.
/// </summary>
public class AndroidDeviceProfileEditor : ProfileEditorBase
{
    private string _serial = "";

    protected override void OnInitialized()
    {
        if (Initial is AndroidDeviceProfile device)
            _serial = device.Serial;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "flex flex-col gap-1 col-span-2");
        builder.AddMarkupContent(2, "<span class=\"text-xs font-medium text-muted-foreground uppercase tracking-wider\">adb serial</span>");
        builder.OpenComponent<BbInput>(3);
        builder.AddComponentParameter(4, "Placeholder", "from `adb devices` — e.g. emulator-5554 or 192.168.1.20:5555");
        builder.AddComponentParameter(5, "Class", "text-sm font-mono");
        builder.AddComponentParameter(6, "Value", _serial);
        builder.AddComponentParameter(7, "ValueChanged",
            EventCallback.Factory.Create<string>(this, (string value) => _serial = value));
        // Bound-input components expect this expression alongside Value and ValueChanged to
        // identify the field they edit.
        builder.AddComponentParameter(8, "ValueExpression", (Expression<Func<string>>)(() => _serial));
        builder.CloseComponent();
        builder.CloseElement();
    }

    public override ProfileBuildResult Build(
        string id,
        string name,
        string description,
        string devicePrompt)
    {
        // Trimming makes a whitespace-only entry fail as empty. A pasted " emulator-5554 " is
        // saved as "emulator-5554".
        var serial = _serial.Trim();
        if (serial.Length == 0)
            return ProfileBuildResult.Fail("adb serial is required — what `adb devices` prints.");

        return ProfileBuildResult.Ok(new AndroidDeviceProfile
        {
            Id = id,
            Name = name,
            Description = Trimmed(description),
            DevicePrompt = Trimmed(devicePrompt),
            Icon = Icon("smartphone"),
            Serial = serial,
        });
    }
}
