/*
 * An empty sealed attribute with just a parameterless constructor.
 */
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : global::System.Attribute
    {
        public EmbeddedAttribute()
        {
        }
    }
}
