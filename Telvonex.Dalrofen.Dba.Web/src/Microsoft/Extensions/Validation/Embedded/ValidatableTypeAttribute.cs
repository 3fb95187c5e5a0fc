namespace Microsoft.Extensions.Validation.Embedded;

/// <summary>Marker attribute for validatable types.</summary>
[AttributeUsage(AttributeTargets.Class)]
internal sealed class ValidatableTypeAttribute : Attribute;
