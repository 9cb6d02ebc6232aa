/*
 * Defines an internal marker attribute, carrying no data, usable only on classes.
 */
namespace Microsoft.Extensions.Validation.Embedded;

[AttributeUsage(AttributeTargets.Class)]
internal sealed class ValidatableTypeAttribute : Attribute;
