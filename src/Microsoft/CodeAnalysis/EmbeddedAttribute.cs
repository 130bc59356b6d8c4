/*
 * Declares an empty, sealed internal attribute with no members or behavior of its own.
 */
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : System.Attribute
    {
    }
}
