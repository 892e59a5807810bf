// Stand-in for the C++ build system (platforms, toolchains, program builder, CMake generator), which would outgrow all its callers: it builds with the machine's g++.
using NiceIO;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Unity.IL2CPP.Building.BuildDescriptions;
using Unity.IL2CPP.Building.Platforms;
using Unity.IL2CPP.Building.Statistics;

namespace Unity.IL2CPP.Building
{
    public class CppToolChain
    {
        public readonly bool AssemblyOutput;

        public CppToolChain(bool assemblyOutput)
        {
            AssemblyOutput = assemblyOutput;
        }

        public bool CanGenerateAssemblyCode()
        {
            return true;
        }

        public SourceCodeSearcher SourceCodeSearcher()
        {
            return new AssemblyCodeSearcher();
        }

        public override string ToString()
        {
            return "GCC";
        }

        // Finds a generated function in g++'s assembly output: its label through the end of the procedure.
        class AssemblyCodeSearcher : SourceCodeSearcher
        {
            public override string FindMethod(string sourceCode, string method)
            {
                var match = Regex.Match(sourceCode, @"^\w*" + FunctionNameFor(method) + @"\w*:\n.*?\.cfi_endproc", RegexOptions.Multiline | RegexOptions.Singleline);
                return match.Success ? match.Value : null;
            }
        }
    }

    public static class BuildShell
    {
        static NPath commandLog;

        // While the logger is open, every command run is appended to the log (commandLog, or command.log in the directory).
        public static IDisposable CreateCommandLogger(NPath directory, NPath log)
        {
            commandLog = log ?? directory.Combine("command.log");
            return new Logger();
        }

        class Logger : IDisposable
        {
            public void Dispose()
            {
                commandLog = null;
            }
        }

        public static string Execute(string executable, IEnumerable<string> arguments)
        {
            var start = new ProcessStartInfo(executable) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (var argument in arguments)
                start.ArgumentList.Add(argument);
            if (commandLog != null)
                File.AppendAllText(commandLog, executable + " " + string.Join(" ", start.ArgumentList) + "\n");
            using (var process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(executable + " failed with exit code " + process.ExitCode + ":\n" + output);
                return output;
            }
        }
    }

    public class CppProgramBuilder
    {
        readonly CppToolChain toolChain;
        readonly IL2CPPOutputBuildDescription description;
        readonly bool verbose, forceRebuild, includeFileNamesInHashes;
        readonly Dictionary<NPath, List<string>> sourceFilesToMethodsMap;

        public CppProgramBuilder(CppToolChain toolChain, IL2CPPOutputBuildDescription description, bool verbose, bool forceRebuild, bool includeFileNamesInHashes, Dictionary<NPath, List<string>> sourceFilesToMethodsMap)
        {
            this.toolChain = toolChain;
            this.description = description;
            this.verbose = verbose;
            this.forceRebuild = forceRebuild;
            this.includeFileNamesInHashes = includeFileNamesInHashes;
            this.sourceFilesToMethodsMap = sourceFilesToMethodsMap;
        }

        class BuildStatistics : IBuildStatistics
        {
            public int TotalFiles { get; set; }
            public int CacheHits { get; set; }
        }

        // Compiles each .cpp of the source directory to an object in the cache directory, reusing one whose
        // source and flags are unchanged, then links the output file.
        public NPath Build(out IBuildStatistics statistics)
        {
            var stats = new BuildStatistics();
            var cache = (description.CacheDirectory ?? description.SourceDirectory.Combine("cache")).EnsureDirectoryExists();
            var flags = description.CompilerFlags.Concat(description.AdditionalDefines.Select(d => "-D" + d)).Concat(description.AdditionalIncludeDirectories.Select(i => "-I" + i)).ToList();
            var objects = new List<string>();
            foreach (var cpp in description.SourceDirectory.Files("*.cpp").OrderBy(f => f.ToString()))
            {
                var key = cpp.ReadAllText() + string.Join(" ", flags) + (includeFileNamesInHashes ? cpp.FileName : "");
                var obj = cache.Combine(Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(key))) + ".o");
                stats.TotalFiles++;
                if (!forceRebuild && obj.FileExists())
                    stats.CacheHits++;
                else
                    BuildShell.Execute("g++", new[] { "-c", "-fPIC", cpp, "-o", obj }.Concat(flags));
                if (toolChain.AssemblyOutput)
                    BuildShell.Execute("g++", new[] { "-S", cpp, "-o", cpp.ChangeExtension("s") }.Concat(flags));
                if (verbose)
                    Console.WriteLine("{0}: {1} methods", cpp, sourceFilesToMethodsMap.TryGetValue(cpp, out var methods) ? methods.Count : 0);
                objects.Add(obj);
            }
            var output = description.OutputFile;
            output.Parent.EnsureDirectoryExists();
            var shared = IsSharedLibrary(output) ? new[] { "-shared" } : new string[0];
            BuildShell.Execute("g++", objects.Concat(shared).Concat(new[] { "-o", output.ToString() }).Concat(description.LinkerFlags).Concat(description.AdditionalLibraries.Select(l => "-l" + l)));
            statistics = stats;
            return output;
        }

        public static bool IsSharedLibrary(NPath output)
        {
            return output.ToString().EndsWith(".so") || output.ToString().EndsWith(".dll");
        }
    }

    public static class BuildingTestRunnerHelper
    {
        public static NPath BuildAndLogStatsForTestRunner(CppProgramBuilder builder, out IBuildStatistics statistics)
        {
            var output = builder.Build(out statistics);
            Console.WriteLine("Built {0}: {1} C++ files, {2} cache hits", output, statistics.TotalFiles, statistics.CacheHits);
            return output;
        }
    }

    public class CppProgramCMakeGenerator
    {
        static readonly List<IL2CPPOutputBuildDescription> builds = new List<IL2CPPOutputBuildDescription>();
        readonly NPath directory;
        readonly string projectName;

        public static void AddBuild(IL2CPPOutputBuildDescription description, CppToolChain toolChain)
        {
            builds.Add(description);
        }

        public CppProgramCMakeGenerator(NPath directory, string projectName)
        {
            this.directory = directory;
            this.projectName = projectName;
        }

        // Writes CMakeLists.txt with one target for each build added since the last Generate.
        public void Generate()
        {
            var text = new StringBuilder("cmake_minimum_required(VERSION 3.10)\nproject(" + projectName + " CXX)\n");
            foreach (var build in builds)
            {
                var target = build.OutputFile.FileNameWithoutExtension;
                text.AppendFormat(CppProgramBuilder.IsSharedLibrary(build.OutputFile) ? "add_library({0} SHARED {1})\n" : "add_executable({0} {1})\n", target, string.Join(" ", build.SourceDirectory.Files("*.cpp").Select(f => f.FileName).OrderBy(f => f)));
                text.AppendFormat("set_target_properties({0} PROPERTIES OUTPUT_NAME \"{1}\" PREFIX \"\" SUFFIX \"\" RUNTIME_OUTPUT_DIRECTORY \"{2}\" LIBRARY_OUTPUT_DIRECTORY \"{2}\")\n", target, build.OutputFile.FileName, build.OutputFile.Parent);
                if (build.CompilerFlags.Any())
                    text.AppendFormat("target_compile_options({0} PRIVATE {1})\n", target, string.Join(" ", build.CompilerFlags));
            }
            builds.Clear();
            directory.Combine("CMakeLists.txt").WriteAllText(text.ToString());
        }
    }
}

namespace Unity.IL2CPP.Building.BuildDescriptions
{
    public class IL2CPPOutputBuildDescription
    {
        public readonly NPath SourceDirectory, CacheDirectory, OutputFile;
        public readonly IEnumerable<string> AdditionalDefines, CompilerFlags, LinkerFlags, AdditionalLibraries;
        public readonly IEnumerable<NPath> AdditionalIncludeDirectories;

        // Only what the g++ build uses is kept.
        public IL2CPPOutputBuildDescription(NPath sourceDirectory, NPath cacheDirectory, NPath outputFile, string dotNetProfile, PlatformSupport platform, CppToolChain toolChain,
            NPath dataDirectory, string relativeDataPath, bool forceRebuild, string runtimeConfiguration, string runtimeGC, string architecture,
            IEnumerable<string> additionalDefines, IEnumerable<NPath> additionalIncludeDirectories, IEnumerable<NPath> additionalLibraries,
            IEnumerable<string> compilerFlags, IEnumerable<string> linkerFlags, NPath libIL2CPPCacheDirectory, NPath mapFileParser,
            DebuggerBuildOptions debuggerBuildOptions, bool disableRuntimeLumping, bool writeBarrierValidation, int incrementalGCTimeSlice, bool developmentMode)
        {
            SourceDirectory = sourceDirectory;
            CacheDirectory = cacheDirectory;
            OutputFile = outputFile;
            AdditionalDefines = additionalDefines ?? new string[0];
            AdditionalIncludeDirectories = additionalIncludeDirectories ?? new NPath[0];
            AdditionalLibraries = additionalLibraries.Select(l => l.ToString()).ToList();
            CompilerFlags = (compilerFlags ?? new string[0]).Where(f => f.Length > 0).ToList();
            LinkerFlags = (linkerFlags ?? new string[0]).Where(f => f.Length > 0).ToList();
        }
    }
}

namespace Unity.IL2CPP.Building.Platforms
{
    public class PlatformSupport
    {
        // The machine's g++ serves every platform name.
        public static PlatformSupport For(RuntimePlatform platform)
        {
            return new PlatformSupport();
        }

        public CppToolChain MakeCppToolChain(BuildingOptions options)
        {
            return new CppToolChain(options.AssemblyOutput);
        }

        public IL2CPPOutputBuildDescription PostProcessProgramBuildDescription(IL2CPPOutputBuildDescription description)
        {
            return description;
        }
    }
}
