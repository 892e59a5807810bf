/*
 * Holds the global code-generation state for one il2cpp run and the tools for finding a method's
 * generated C++. Globals.Use installs a fresh StatsService and MethodToSourceFileMap, which
 * callers fill as they compile and write out. SourceExtractor pairs source text with a
 * SourceCodeSearcher to pull one method's code out of it. The two option classes are static fields
 * that the options parser fills and SetToDefaults resets.
 */
using NiceIO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Unity.Options;

namespace Unity.IL2CPP
{
    [ProgramOptions]
    public static class CodeGenOptions
    {
        public static bool EnableStats;
        public static bool DevelopmentMode;
        public static bool MonoRuntime;
        public static bool EnableDebugger;
        public static bool DebuggerOff;
        public static string AssemblyMethod;
        public static string Dotnetprofile;
        public static bool WriteBarrierValidation;
        public static int IncrementalGCTimeSlice;

        public static void SetToDefaults()
        {
            // Restores the state from before any argument is parsed: six flags false, both strings
            // null, time slice 0.
            EnableStats = DevelopmentMode = MonoRuntime = EnableDebugger = DebuggerOff = WriteBarrierValidation = false;
            AssemblyMethod = Dotnetprofile = null;
            IncrementalGCTimeSlice = 0;
        }

        public static void Validate()
        {
            // Zero is accepted; only a negative slice is rejected.
            if (IncrementalGCTimeSlice < 0)
                throw new ArgumentException("IncrementalGCTimeSlice must not be negative");
        }
    }

    public class StatsService
    {
        public long ConversionMilliseconds;
        public int CppTotalFiles;
        public int CppFileCacheHits;

        public void AddCppTotalFiles(int count)
        {
            CppTotalFiles += count;
        }

        public void AddCppFileCacheHits(int count)
        {
            CppFileCacheHits += count;
        }

        public void WriteStats(TextWriter writer)
        {
            writer.WriteLine("Conversion: {0} ms", ConversionMilliseconds);
            // The compiled count excludes cache hits: 10 files with 4 hits prints 6 compiled.
            writer.WriteLine("C++ files compiled: {0}", CppTotalFiles - CppFileCacheHits);
            writer.WriteLine("C++ file cache hits: {0}", CppFileCacheHits);
        }
    }

    public static class Globals
    {
        public static StatsService StatsService;

        // Fresh global state for one run; cleared again when the run ends.
        public static IDisposable Use()
        {
            StatsService = new StatsService();
            // The map is replaced too, so methods recorded in an earlier run are dropped; Dispose
            // clears only StatsService and leaves this map in Instance.
            MethodToSourceFileMap.Instance = new MethodToSourceFileMap();
            return new Scope();
        }

        class Scope : IDisposable
        {
            public void Dispose()
            {
                StatsService = null;
            }
        }
    }

    public class MethodToSourceFileMap
    {
        /// <summary>
        /// Starts out holding an empty map, so Add works even before Globals.Use runs.
        /// </summary>
        public static MethodToSourceFileMap Instance = new MethodToSourceFileMap();

        readonly Dictionary<NPath, List<string>> sourceFilesToMethods = new Dictionary<NPath, List<string>>();

        public void Add(string method, NPath sourceFile)
        {
            if (!sourceFilesToMethods.ContainsKey(sourceFile))
                sourceFilesToMethods[sourceFile] = new List<string>();
            sourceFilesToMethods[sourceFile].Add(method);
        }

        public Dictionary<NPath, List<string>> GetSourceFiles()
        {
            // Returns the map's own dictionary, so a caller that changes it changes the map.
            return sourceFilesToMethods;
        }

        // The files holding a method whose full name contains the given name.
        public IEnumerable<NPath> GetSourceFiles(string method)
        {
            // This is a plain substring match: "Foo" matches both "Bar::Foo" and "Bar::FooBaz".
            // Each file is yielded once however many of its methods match, and the query is lazy,
            // so it reads the dictionary only when enumerated.
            return sourceFilesToMethods.Where(f => f.Value.Any(m => m.Contains(method))).Select(f => f.Key);
        }
    }

    public abstract class SourceCodeSearcher
    {
        // The code of the method in the source, or null when it is not there.
        public abstract string FindMethod(string sourceCode, string method);

        // A generated function is named after its method's full name with every other character than a letter or digit as '_'.
        public static string FunctionNameFor(string method)
        {
            // Example: "System.String::Concat" gives "System_String__Concat", with each ':'
            // becoming its own '_'.
            return Regex.Replace(method, "[^A-Za-z0-9]", "_");
        }
    }

    // Finds a method in generated C++: the comment naming the method, through the function's closing brace.
    public class GeneratedCppCodeMethodSeacher : SourceCodeSearcher
    {
        public override string FindMethod(string sourceCode, string method)
        {
            // Multiline lets ^ match at each line start. The method name is escaped so its dots
            // and brackets match literally, the next line must hold a '{', and the match runs on
            // across lines to the first '}' after that brace.
            var match = Regex.Match(sourceCode, @"^// [^\n]*" + Regex.Escape(method) + @"[^\n]*\n[^\n]*\{[^}]*\}", RegexOptions.Multiline);
            return match.Success ? match.Value : null;
        }
    }

    public class SourceExtractor
    {
        readonly string sourceCode;

        public SourceExtractor(string sourceCode)
        {
            this.sourceCode = sourceCode;
        }

        public string FindMethodInSourceCode(string method, SourceCodeSearcher searcher)
        {
            // A missing method yields a readable message instead of null, so callers always get a
            // string.
            return searcher.FindMethod(sourceCode, method) ?? string.Format("Method {0} not found", method);
        }
    }

    public enum DebuggerBuildOptions
    {
        None,
        DebuggerEnabled,
        DebuggerEnabledWithoutAttach
    }

    public static class DebuggerBuildUtils
    {
        public static DebuggerBuildOptions DetermineBuildOptions(bool enableDebugger, bool disableAttach)
        {
            if (!enableDebugger)
                return DebuggerBuildOptions.None;
            // Attach is considered only when the debugger is on: (false, true) still gives None.
            return disableAttach ? DebuggerBuildOptions.DebuggerEnabledWithoutAttach : DebuggerBuildOptions.DebuggerEnabled;
        }
    }
}

namespace Unity.IL2CPP.Common
{
    public class MonoInstall
    {
        // The Mono install the device runtime comes from; MONO_BLEEDING_EDGE names its root.
        public static MonoInstall BleedingEdge = new MonoInstall(Environment.GetEnvironmentVariable("MONO_BLEEDING_EDGE"));

        readonly NPath root;

        public MonoInstall(string root)
        {
            this.root = root.ToNPath();
        }

        /// <summary>
        /// False when no root is set or when its lib folder does not exist.
        /// </summary>
        public bool Available => root != null && LibDirectory.Exists();

        /// <summary>
        /// Null whenever root is null, rather than throwing.
        /// </summary>
        public NPath LibDirectory => root?.Combine("lib");

        public NPath EtcDirectory => root?.Combine("etc");
    }
}

namespace Unity.IL2CPP.Statistics
{
    [ProgramOptions]
    public static class StatisticsOptions
    {
        public static NPath StatsOutputDir;

        public static void SetToDefaults()
        {
            StatsOutputDir = null;
        }
    }
}
