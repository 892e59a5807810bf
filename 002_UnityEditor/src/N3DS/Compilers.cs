using System;
using System.Threading.Tasks;

namespace UnityEditor.N3DS
{
    internal class NativeCompiler
    {
        /// <summary>
        /// Runs the body on every item at once and returns when all are done; an exception in any
        /// of them is thrown to the caller.
        /// </summary>
        public static void ParallelFor(string[] items, Action<string> body)
        {
            Parallel.ForEach(items, body);
        }
    }

    /// <summary>
    /// The device's ARM compiler for the IL2CPP output.
    /// </summary>
    internal class ArmccCompiler : NativeCompiler
    {
        public enum OptimizationLevel
        {
            Debug,
            Release
        }

        // The project's Assets folder.
        public static string AssetsDir;
    }

    internal class Il2CppPlatformProvider : UnityEditorInternal.IIl2CppPlatformProvider
    {
        public readonly BuildTarget target;
        public readonly ArmccCompiler.OptimizationLevel optimizationLevel;

        public Il2CppPlatformProvider(BuildTarget target, ArmccCompiler.OptimizationLevel optimizationLevel)
        {
            this.target = target;
            this.optimizationLevel = optimizationLevel;
        }
    }

    internal class TargetExtension
    {
        [Flags]
        public enum BuildConfiguration
        {
            Development = 1,
            Release = 2
        }
    }
}
