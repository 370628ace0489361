using System;

namespace Microsoft.Extensions.Validation.Embedded;

/// <summary>
/// Class-only marker with no members; only its presence matters.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
internal sealed class ValidatableTypeAttribute : Attribute;
