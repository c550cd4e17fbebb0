/*
 * Defines a module-level attribute that holds one integer version, fixed when the attribute is
 * constructed.
 */
namespace System.Runtime.CompilerServices
{
    [global::System.AttributeUsage(global::System.AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : global::System.Attribute
    {
        /// <summary>
        /// Assigned only by the constructor and readonly afterwards.
        /// </summary>
        public readonly int Version;

        public RefSafetyRulesAttribute(int version)
        {
            Version = version;
        }
    }
}
