namespace Microsoft.Extensions.Validation.Embedded
{
    /// <summary>
    /// Internal and allowed only on classes; it carries no data, so marking a class is all it does.
    /// </summary>
    [global::System.AttributeUsage(global::System.AttributeTargets.Class)]
    internal sealed class ValidatableTypeAttribute : global::System.Attribute
    {
        public ValidatableTypeAttribute() { }
    }
}
