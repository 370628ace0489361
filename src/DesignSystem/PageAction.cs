namespace BridaVan.DesignSystem;

/// <summary>A button in the page action bar.</summary>
/// <remarks>
/// The bar does not decide what is allowed. Each app reads its own role and sets
/// <see cref="Disabled"/> before handing the list over. That keeps the component
/// free of roles and tenant rules.
/// </remarks>
public sealed record PageAction(
    string Label,
    Func<Task> OnClick,
    string? Icon = null,
    bool Disabled = false);
