/*
 * A sealed marker attribute with no members, visible only inside this assembly.
 */
namespace Microsoft.CodeAnalysis;

internal sealed class EmbeddedAttribute : global::System.Attribute;
