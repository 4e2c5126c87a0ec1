/*
 * Sealed, memberless attribute, visible only inside its own assembly and never subclassed.
 */
using System;

namespace Microsoft.CodeAnalysis;

internal sealed class EmbeddedAttribute : Attribute {
}
