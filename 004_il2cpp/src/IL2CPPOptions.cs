/*
 * Declares il2cpp's command-line options as static fields, the code that resets them, and the step
 * that turns the building arguments into a BuildingOptions. The parser sets these fields by
 * reflection, so each field's name is also its option name. Repeatable options append to the
 * field's current array, so SetToDefaults must run before parsing for a second run to start from
 * empty values. Parse reads BuildingOptionsArgs only after parsing has filled it.
 */
using NiceIO;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.IL2CPP.Building;
using Unity.Options;

namespace il2cpp
{
    [ProgramOptions]
    public static class IL2CPPOptions
    {
        [Obsolete]
        public static NPath[] Assembly;
        public static NPath[] Directory;
        public static bool ConvertToCpp;
        public static bool CompileCpp;
        public static NPath Generatedcppdir;
        public static NPath DataFolder;
        public static NPath SymbolsFolder;
        public static NPath ExecutableAssembliesFolderOnDevice;
        public static NPath MonoLibFolderOnDevice;
        public static NPath MonoEtcFolderOnDevice;
        public static NPath[] SearchDir;
        public static string EntryAssemblyName;
        public static NPath[] ExtraTypesFile;
        public static NPath[] Plugin;
        public static string GenerateCmake;
        public static bool ProfilerReport;
        public static NPath MapFileParser;
        public static NPath CommandLog;

        public static void SetToDefaults()
        {
#pragma warning disable 612
            Assembly = new NPath[0];
#pragma warning restore 612
            // Some array options reset to empty arrays and others, ExtraTypesFile and Plugin, to
            // null; the parser appends to either alike, treating null as empty.
            Directory = new NPath[0];
            ConvertToCpp = CompileCpp = ProfilerReport = false;
            Generatedcppdir = DataFolder = SymbolsFolder = ExecutableAssembliesFolderOnDevice = null;
            MonoLibFolderOnDevice = MonoEtcFolderOnDevice = MapFileParser = CommandLog = null;
            SearchDir = new NPath[0];
            ExtraTypesFile = Plugin = null;
            EntryAssemblyName = GenerateCmake = null;
        }

        // The option's command-line name, taken from the field the caller passes: NameFor(IL2CPPOptions.DataFolder) is --data-folder.
        public static string NameFor(object option, [CallerArgumentExpression("option")] string expression = null)
        {
            // The caller's argument text, such as "IL2CPPOptions.DataFolder", is split on '.' and
            // its last part is looked up as a field. The argument must therefore be written as an
            // access that ends in the field's own name.
            var field = typeof(IL2CPPOptions).GetField(expression.Split('.').Last());
            return "--" + OptionsParser.OptionNameFor(field);
        }
    }

    public static class BuildingOptionsParser
    {
        /// <summary>
        /// The field names give the option names --platform, --outputpath, --additional-cpp and so
        /// on.
        /// </summary>
        [ProgramOptions]
        public static class BuildingOptionsArgs
        {
            public static string Platform;
            public static string Architecture;
            public static string Configuration;
            public static NPath Outputpath;
            public static NPath Cachedirectory;
            public static NPath[] AdditionalCpp;
            public static string[] AdditionalLibraries;
            public static string[] AdditionalDefines;
            public static NPath[] AdditionalIncludeDirectories;
            public static string CompilerFlags;
            public static string LinkerFlags;
            public static bool AssemblyOutput;
            public static bool ForceRebuild;
            public static bool Verbose;
            public static bool IncludeFileNamesInHashes;
        }

        public static void SetToDefaults()
        {
            BuildingOptionsArgs.Platform = BuildingOptionsArgs.Architecture = BuildingOptionsArgs.Configuration = null;
            BuildingOptionsArgs.Outputpath = BuildingOptionsArgs.Cachedirectory = null;
            BuildingOptionsArgs.AdditionalCpp = new NPath[0];
            // Both fields share one empty array. This is harmless because the parser replaces an
            // array option with a new array rather than writing into the existing one.
            BuildingOptionsArgs.AdditionalLibraries = BuildingOptionsArgs.AdditionalDefines = new string[0];
            BuildingOptionsArgs.AdditionalIncludeDirectories = new NPath[0];
            BuildingOptionsArgs.CompilerFlags = BuildingOptionsArgs.LinkerFlags = null;
            BuildingOptionsArgs.AssemblyOutput = BuildingOptionsArgs.ForceRebuild = BuildingOptionsArgs.Verbose = BuildingOptionsArgs.IncludeFileNamesInHashes = false;
        }

        // Turns the building arguments into the options of a build of the C++ in generatedCppDir.
        public static void Parse(NPath generatedCppDir, NPath[] assemblies, out RuntimePlatform platform, out BuildingOptions options, bool developmentMode)
        {
            // Platform stays null when no --platform was given.
            platform = new RuntimePlatform(BuildingOptionsArgs.Platform);
            // Null paths pass through as null, and Validate rejects a missing OutputPath; given
            // paths are made absolute. An explicit --configuration wins; otherwise development
            // mode picks Debug and any other build Release. The argument arrays are shared, not
            // copied. DataFolder, RelativeDataPath, RuntimeGC, LibIL2CPPCacheDirectory,
            // EnableScriptDebugging and DisableRuntimeLumping keep their defaults.
            options = new BuildingOptions
            {
                SourceDirectory = generatedCppDir,
                OutputPath = BuildingOptionsArgs.Outputpath?.MakeAbsolute(),
                CacheDirectory = BuildingOptionsArgs.Cachedirectory?.MakeAbsolute(),
                Architecture = BuildingOptionsArgs.Architecture,
                Runtime = BuildingOptionsArgs.Configuration ?? (developmentMode ? "Debug" : "Release"),
                AdditionalCpp = BuildingOptionsArgs.AdditionalCpp,
                AdditionalLibraries = BuildingOptionsArgs.AdditionalLibraries,
                AdditionalDefines = BuildingOptionsArgs.AdditionalDefines,
                AdditionalIncludeDirectories = BuildingOptionsArgs.AdditionalIncludeDirectories,
                CompilerFlags = BuildingOptionsArgs.CompilerFlags,
                LinkerFlags = BuildingOptionsArgs.LinkerFlags,
                AssemblyOutput = BuildingOptionsArgs.AssemblyOutput,
                ForceRebuild = BuildingOptionsArgs.ForceRebuild,
                Verbose = BuildingOptionsArgs.Verbose,
                IncludeFileNamesInHashes = BuildingOptionsArgs.IncludeFileNamesInHashes
            };
        }
    }
}
