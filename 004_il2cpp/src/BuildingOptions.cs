/*
 * Carries the settings for compiling generated C++. RuntimePlatform holds just a platform name,
 * and BuildingOptions holds paths, flags and extra inputs in public fields that callers fill
 * directly. IBuildStatistics exposes total file and cache-hit counts.
 */
using NiceIO;
using System;
using System.Collections.Generic;

namespace Unity.IL2CPP.Building
{
    public class RuntimePlatform
    {
        public readonly string Name;

        public RuntimePlatform(string name)
        {
            Name = name;
        }
    }

    public class BuildingOptions
    {
        public NPath SourceDirectory;
        public NPath OutputPath;
        public NPath CacheDirectory;
        public NPath DataFolder;
        public string RelativeDataPath;
        public string Runtime;
        public string RuntimeGC;
        public string Architecture;
        public IEnumerable<NPath> AdditionalCpp;
        public IEnumerable<string> AdditionalLibraries;
        public IEnumerable<string> AdditionalDefines;
        public IEnumerable<NPath> AdditionalIncludeDirectories;
        public NPath LibIL2CPPCacheDirectory;
        public string CompilerFlags;
        public string LinkerFlags;
        public bool AssemblyOutput;
        public bool EnableScriptDebugging;
        public bool ForceRebuild;
        public bool Verbose;
        public bool IncludeFileNamesInHashes;
        public bool DisableRuntimeLumping;

        /// <summary>
        /// Only OutputPath is required; every other field may stay null or false, and the exception
        /// names the command-line option that fills it.
        /// </summary>
        public void Validate()
        {
            if (OutputPath == null)
                throw new ArgumentException("--outputpath is required to build the generated C++");
        }
    }
}

namespace Unity.IL2CPP.Building.Statistics
{
    public interface IBuildStatistics
    {
        int TotalFiles { get; }
        int CacheHits { get; }
    }
}
