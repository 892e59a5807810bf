/*
 * Exposes a fixed string identifier and an enum constant, both named Current.
 */
using UnityEngine;

namespace UnityEditor.N3DS
{
    internal class ExtRevision
    {
        internal static string Current = "3759672f373d"; 
    }

    internal enum ExtVersion
    {
        Current = 3627367
    }
}
