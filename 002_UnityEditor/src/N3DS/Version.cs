/*
 * Holds a fixed revision string and a numeric version as an enum member.
 */
namespace UnityEditor.N3DS
{
    internal class ExtRevision
    {
        /// <summary>
        /// Static but not readonly, so code in this assembly can reassign it.
        /// </summary>
        internal static string Current = "2b8a8fb41c4a";
    }

    internal enum ExtVersion
    {
        Current = 2853519,
    }
}
