// Stand-in for BlazorBlueprint: the enums BridaVan uses, with the members it uses
// (a zero "Default"/first member where a parameter needs an unset value).
namespace BlazorBlueprint.Components
{
    public enum AlertVariant { Default, Info, Success, Warning, Destructive, Danger }
    public enum BadgeVariant { Default, Secondary, Outline }
    public enum ButtonVariant { Default, Primary, Secondary, Outline, Ghost, Destructive, Link }
    public enum ButtonSize { Default, Small, Sm, Xs, Large, Icon, IconSmall, IconSm }
    public enum ButtonType { Button, Submit }
    public enum FieldOrientation { Vertical, Horizontal }
    public enum FileValidationErrorType { InvalidType, InvalidSize, MaxFilesExceeded }
    public enum InputType { Text, Number, Password, Search, Email, Url, Time, Date }
    public enum SpinnerSize { Default, Small, Sm }
    public enum SwitchSize { Default, Small, Sm }
    /// <summary>When an input reports its value: on every keystroke (Immediate, OnInput), on commit (OnChange) or once typing settles (OnSettle).</summary>
    public enum UpdateTiming { Immediate, OnInput, OnChange, OnSettle }
}

namespace BlazorBlueprint.Primitives
{
    public enum PopoverSide { Bottom, Top, Right }
    public enum PopoverAlign { Center, Start, End }
}
