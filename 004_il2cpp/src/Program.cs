/*
 * Drives the il2cpp command-line tool from parsed options to converted C++ sources and an optional
 * native build. Main wraps Run, which resets and parses the static option classes, turns leftover
 * path arguments into input assemblies, and stops early for help or unknown arguments. DoRun then
 * converts the assemblies into generated C++ when asked, and afterwards builds that output and/or
 * writes a CMake project. Option state lives in static classes such as IL2CPPOptions and
 * CodeGenOptions, so ParseArguments must run before DoRun reads them. Timings and file counts
 * collect in Globals.StatsService for the optional statistics report.
 */
using NiceIO;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Unity.Options;
using Unity.IL2CPP;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Building;
using Unity.IL2CPP.Building.BuildDescriptions;
using Unity.IL2CPP.Building.Platforms;
using Unity.IL2CPP.Building.Statistics;
using Unity.IL2CPP.Statistics;
using Unity.MiniProfiling;

namespace il2cpp
{
    public class Program
    {
        /// <summary>
        /// Entry point: any exception is printed and then rethrown, so the process still fails with
        /// the original stack trace; path-length failures get an extra hint about choosing a
        /// shorter output location.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                return Run(args, true);
            }
            catch (PathTooLongException e)
            {
                Console.WriteLine("IL2CPP error: The specified output path is too long to write generated files. Please choose a location with a shorter path.");
                Console.WriteLine(e);
                throw;
            }
            catch (Exception e)
            {
                Console.WriteLine("il2cpp.exe didn't catch exception: " + e);
                throw;
            }
        }

        /// <summary>
        /// Parses arguments and, unless parsing ends the run, performs the full conversion and
        /// build, returning DoRun's exit code.
        /// </summary>
        public static int Run(string[] args, bool setInvariantCulture)
        {
            // Invariant culture makes number and text formatting in generated output independent
            // of the host machine's locale.
            if (setInvariantCulture)
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            }

            bool continueToRun;
            int exitCode;
            List<NPath> foundAssemblies;
            ParseArguments(args, out continueToRun, out exitCode, out foundAssemblies);
            if (!continueToRun)
                return exitCode;

            // The outermost profiler section covers all of DoRun; it only records data if
            // ParseArguments enabled the profiler.
            using (MiniProfiler.Section("il2cpp.exe"))
                return DoRun(args, foundAssemblies);
        }

        /// <summary>
        /// Fills the static option classes from args and reports whether DoRun should follow;
        /// exitCode only matters when continueToRun is false.
        /// </summary>
        static void ParseArguments(string[] args, out bool continueToRun, out int exitCode, out List<NPath> foundAssemblies)
        {
            // Options are static, so they are reset first; a second Run in the same process would
            // otherwise inherit values from the previous call.
            CodeGenOptions.SetToDefaults();
            il2cpp.IL2CPPOptions.SetToDefaults();
            il2cpp.BuildingOptionsParser.SetToDefaults();
            StatisticsOptions.SetToDefaults();
            var types = CollectAllOptionTypes();

            // Either no arguments or a help request prints the help for every collected option
            // type and exits with 0.
            if (OptionsParser.HelpRequested(args) || args.Length == 0) {
                OptionsParser.DisplayHelp(types);
                exitCode = 0;
                continueToRun = false;
                foundAssemblies = null;
                return;
            }
            string[] deprecatedOptions = { "copy-level=" };
            // Leftover arguments that contain a deprecated option are dropped silently instead of
            // being reported as unknown, e.g. "--copy-level=none" disappears here.
            var remainingArguments = OptionsParser.Prepare(args, types, OptionsHelpers.CommonCustomOptionParser).Where(r => !deprecatedOptions.Any(o => r.Contains(o))).ToList();
            // Leftovers that resolve to existing paths become input assemblies; only what still
            // cannot be matched stays in the list.
            remainingArguments = CollectFoundAssembliesFromRemainingArguments(Environment.CurrentDirectory.ToNPath(), remainingArguments, out foundAssemblies).ToList();

            // Any argument still unmatched is an error: all of them are listed and the run stops
            // with exit code 1.
            if (remainingArguments.Count > 0) {
                Console.WriteLine("Either unknown arguments were used or one or more assemblies could not be found : ");
                foreach (var r in remainingArguments)
                {
                    Console.WriteLine("\t {0}", r);
                }
                continueToRun = false;
                exitCode = 1;
                return;
            }

            CodeGenOptions.Validate();

            // The profiler is switched on before Run opens its outer section, so the whole run is
            // measured.
            if (CodeGenOptions.EnableStats)
            {
                MiniProfiler.Enable();
            }

            continueToRun = true;
            // This value is not used, because Run returns DoRun's result whenever continueToRun is
            // true.
            exitCode = -1;
        }

        /// <summary>
        /// Runs conversion, building, CMake generation and statistics inside one Globals scope;
        /// returns 1 only when assembly output is requested from a toolchain that cannot produce
        /// it, otherwise 0.
        /// </summary>
        private static int DoRun(string[] args, List<NPath> foundAssemblies)
        {
            using (Globals.Use())
            {
#pragma warning disable 612
                // Assembly paths found among the positional arguments are appended after those
                // given through the Assembly option.
                il2cpp.IL2CPPOptions.Assembly = il2cpp.IL2CPPOptions.Assembly.Concat(foundAssemblies).ToArray();
#pragma warning restore 612

                // Giving neither mode means doing both: convert to C++ and then compile it.
                if (!il2cpp.IL2CPPOptions.CompileCpp && !il2cpp.IL2CPPOptions.ConvertToCpp)
                {
                    il2cpp.IL2CPPOptions.CompileCpp = true;
                    il2cpp.IL2CPPOptions.ConvertToCpp = true;
                }

                if(il2cpp.IL2CPPOptions.Plugin != null)
                    foreach (var plugin in il2cpp.IL2CPPOptions.Plugin)
                        Assembly.LoadFrom(plugin.ToString());

                // Without an explicit output directory a fresh temporary directory is used; a
                // relative one is anchored to the current directory.
                var generatedcppdir = il2cpp.IL2CPPOptions.Generatedcppdir != null ? il2cpp.IL2CPPOptions.Generatedcppdir : NPath.CreateTempDirectory("il2cpp_generatedcpp");
                if (generatedcppdir.IsRelative)
                    generatedcppdir = NPath.CurrentDirectory.Combine(generatedcppdir);

                // Data and symbols default to "Data" and "Symbols" under the generated C++
                // directory; only the data folder is created here.
                var dataFolder = il2cpp.IL2CPPOptions.DataFolder != null ? il2cpp.IL2CPPOptions.DataFolder : generatedcppdir.Combine("Data");
                var symbolsFolder = il2cpp.IL2CPPOptions.SymbolsFolder != null ? il2cpp.IL2CPPOptions.SymbolsFolder : generatedcppdir.Combine("Symbols");

                dataFolder.EnsureDirectoryExists();

                // Profiler and statistics files go to the generated C++ directory unless a
                // statistics output directory was configured.
                NPath profilerSnapshotDirectory = StatisticsOptions.StatsOutputDir == null ? generatedcppdir : StatisticsGenerator.DetermineAndSetupOutputDirectory();

                if (il2cpp.IL2CPPOptions.ProfilerReport)
                {
                    MiniProfiler.ConfigureOutput(profilerSnapshotDirectory.Combine("profile.json"));
                }

                RuntimePlatform buildPlatformImplementation = null;
                BuildingOptions buildingOptions = null;
                // Input assemblies are made absolute once and this array is shared by option
                // parsing and conversion.
                NPath[] convertedAssemblies = il2cpp.IL2CPPOptions.Assembly.Select(a => a.MakeAbsolute()).ToArray();
                var createCMakeListsFile = !String.IsNullOrEmpty(il2cpp.IL2CPPOptions.GenerateCmake);
                // Building options are parsed only when compiling or generating CMake; the later
                // block uses the same condition, so buildingOptions is never read while still
                // null.
                if (il2cpp.IL2CPPOptions.CompileCpp || createCMakeListsFile)
                {
                    BuildingOptionsParser.Parse(generatedcppdir, convertedAssemblies, out buildPlatformImplementation, out buildingOptions, CodeGenOptions.DevelopmentMode);
                    buildingOptions.Validate();

                    // Assembly-output support is checked before any conversion work, so an
                    // unsupported toolchain stops the run with 1 without generating files.
                    if (buildingOptions.AssemblyOutput)
                    {
                        var buildPlatform = PlatformSupport.For(buildPlatformImplementation);
                        var toolChain = buildPlatform.MakeCppToolChain(buildingOptions);
                        if (!toolChain.CanGenerateAssemblyCode())
                        {
                            Console.WriteLine(String.Format("The {0} toolchain does not support assembly output.", toolChain));
                            return 1;
                        }
                    }
                }

                IEnumerable<NPath> convertedFiles = null;
                if (il2cpp.IL2CPPOptions.ConvertToCpp)
                {
                    var stopwatch = new Stopwatch();
                    stopwatch.Start();

                    NPath monoLibFolderOnDevice = null;
                    NPath monoEtcFolderOnDevice = null;
                    // For the Mono runtime, an explicit lib or etc folder option wins; otherwise
                    // the MonoInstall.BleedingEdge directories are used, and their absence throws
                    // ArgumentException.
                    if (CodeGenOptions.MonoRuntime)
                    {
                        if (IL2CPPOptions.MonoLibFolderOnDevice != null)
                            monoLibFolderOnDevice = IL2CPPOptions.MonoLibFolderOnDevice;
                        else
                        {
                            if (!MonoInstall.BleedingEdge.Available)
                                throw new ArgumentException("A MonoInstall could not be found and is required if " + IL2CPPOptions.NameFor(il2cpp.IL2CPPOptions.MonoLibFolderOnDevice) + " is not used");
                            monoLibFolderOnDevice = MonoInstall.BleedingEdge.LibDirectory;
                        }

                        if (IL2CPPOptions.MonoEtcFolderOnDevice != null)
                            monoEtcFolderOnDevice = IL2CPPOptions.MonoEtcFolderOnDevice;
                        else
                        {
                            if (!MonoInstall.BleedingEdge.Available)
                                throw new ArgumentException("A MonoInstall could not be found and is required if " + IL2CPPOptions.NameFor(il2cpp.IL2CPPOptions.MonoEtcFolderOnDevice) + " is not used");
                            monoEtcFolderOnDevice = MonoInstall.BleedingEdge.EtcDirectory;
                        }
                    }

                    // A missing ExtraTypesFile option is passed on as an empty array rather than
                    // null.
                    using (MiniProfiler.Section("ConvertAssemblies"))
                        convertedFiles = AssemblyConverter.ConvertAssemblies(IL2CPPOptions.Directory, convertedAssemblies, generatedcppdir, dataFolder, symbolsFolder, IL2CPPOptions.ExecutableAssembliesFolderOnDevice, monoLibFolderOnDevice, monoEtcFolderOnDevice, IL2CPPOptions.SearchDir, IL2CPPOptions.EntryAssemblyName, il2cpp.IL2CPPOptions.ExtraTypesFile != null ? il2cpp.IL2CPPOptions.ExtraTypesFile : new NPath[] {});
                    stopwatch.Stop();
                    // Conversion time, including the Mono folder lookup, is recorded for the
                    // statistics output.
                    Globals.StatsService.ConversionMilliseconds = stopwatch.ElapsedMilliseconds;
                }

                if (il2cpp.IL2CPPOptions.CompileCpp || createCMakeListsFile)
                {
                    // Extra C++ files are copied into the source directory so the build and CMake
                    // generation see them alongside the generated code.
                    foreach (var cpp in buildingOptions.AdditionalCpp)
                        cpp.Copy(buildingOptions.SourceDirectory);

                    var debuggerBuildOptions = DebuggerBuildUtils.DetermineBuildOptions(enableDebugger: CodeGenOptions.EnableDebugger, disableAttach: CodeGenOptions.DebuggerOff);
                    // Any debugger build mode other than None turns on script debugging and hands
                    // the build the data folder.
                    if (debuggerBuildOptions != DebuggerBuildOptions.None)
                    {
                        buildingOptions.EnableScriptDebugging = true;
                        buildingOptions.DataFolder = dataFolder;
                    }

                    // Flags are split on single spaces with empty entries kept, so "-O2  -g"
                    // yields "-O2", "" and "-g"; an empty or null string becomes null.
                    var compilerFlags = string.IsNullOrEmpty(buildingOptions.CompilerFlags) ? null : buildingOptions.CompilerFlags.Split(new[] { " " }, StringSplitOptions.None);
                    var linkerFlags = string.IsNullOrEmpty(buildingOptions.LinkerFlags) ? null : buildingOptions.LinkerFlags.Split(new[] { " " }, StringSplitOptions.None);

                    var platform = PlatformSupport.For(buildPlatformImplementation);
                    var toolchain = platform.MakeCppToolChain(buildingOptions);

                    var buildDescription = new IL2CPPOutputBuildDescription(
                        buildingOptions.SourceDirectory,
                        cacheDirectory: buildingOptions.CacheDirectory,
                        outputFile: buildingOptions.OutputPath,
                        dotNetProfile: CodeGenOptions.Dotnetprofile,
                        platform: platform,
                        toolChain: toolchain,
                        dataDirectory: dataFolder,
                        relativeDataPath: buildingOptions.RelativeDataPath,
                        forceRebuild: buildingOptions.ForceRebuild,
                        runtimeConfiguration: buildingOptions.Runtime,
                        runtimeGC: buildingOptions.RuntimeGC,
                        architecture: buildingOptions.Architecture,
                        additionalDefines: buildingOptions.AdditionalDefines,
                        additionalIncludeDirectories: buildingOptions.AdditionalIncludeDirectories,
                        additionalLibraries: buildingOptions.AdditionalLibraries.Select(lib => new NPath(lib)),
                        compilerFlags: compilerFlags,
                        linkerFlags: linkerFlags,
                        libIL2CPPCacheDirectory: buildingOptions.LibIL2CPPCacheDirectory,
                        mapFileParser: IL2CPPOptions.MapFileParser,
                        debuggerBuildOptions: debuggerBuildOptions,
                        disableRuntimeLumping: buildingOptions.DisableRuntimeLumping,
                        writeBarrierValidation: CodeGenOptions.WriteBarrierValidation,
                        incrementalGCTimeSlice: CodeGenOptions.IncrementalGCTimeSlice,
                        developmentMode: CodeGenOptions.DevelopmentMode
                        );

                    // The platform may replace or adjust the description; both the CMake step and
                    // the builder use this final version.
                    var finalBuildDescription = platform.PostProcessProgramBuildDescription(buildDescription);

                    if (createCMakeListsFile)
                    {
                        CppProgramCMakeGenerator.AddBuild(finalBuildDescription, toolchain);
                    }

                    if (il2cpp.IL2CPPOptions.CompileCpp)
                    {
                        // Build commands are logged to the source directory for the duration of
                        // the build.
                        using (BuildShell.CreateCommandLogger(buildingOptions.SourceDirectory, IL2CPPOptions.CommandLog))
                        {
                            var builder = new CppProgramBuilder(toolchain, finalBuildDescription,
                                                                verbose: buildingOptions.Verbose,
                                                                forceRebuild: buildingOptions.ForceRebuild,
                                                                includeFileNamesInHashes: buildingOptions.IncludeFileNamesInHashes,
                                                                sourceFilesToMethodsMap: MethodToSourceFileMap.Instance.GetSourceFiles());
                            using (MiniProfiler.Section("Build"))
                            {
                                IBuildStatistics buildStats;

                                // File and cache-hit counts from the build are added to the run's
                                // statistics.
                                var result = BuildingTestRunnerHelper.BuildAndLogStatsForTestRunner(builder, out buildStats);

                                Globals.StatsService.AddCppTotalFiles(buildStats.TotalFiles);
                                Globals.StatsService.AddCppFileCacheHits(buildStats.CacheHits);
                            }
                        }
                    }

                    // CMake generation failures are only printed; they do not change the exit
                    // code.
                    if (createCMakeListsFile)
                    {
                        try
                        {
                            new CppProgramCMakeGenerator(buildingOptions.SourceDirectory, il2cpp.IL2CPPOptions.GenerateCmake).Generate();
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("Failed to generate CMake project: " + e.ToString());
                        }
                    }

                    // For a method named by AssemblyMethod, each generated source file that holds
                    // it is printed twice: first the C++ text, then the matching ".s" file found
                    // by the toolchain's searcher.
                    if (il2cpp.BuildingOptionsParser.BuildingOptionsArgs.AssemblyOutput && !string.IsNullOrEmpty(CodeGenOptions.AssemblyMethod))
                    {
                        foreach (var sourceCodeFile in MethodToSourceFileMap.Instance.GetSourceFiles(CodeGenOptions.AssemblyMethod))
                        {
                            OutputSourceCodeFor(CodeGenOptions.AssemblyMethod, sourceCodeFile, new GeneratedCppCodeMethodSeacher(), "Generated C++");

                            var searcher = toolchain.SourceCodeSearcher();
                            // A toolchain without a source searcher cannot locate the method in
                            // assembly, so the run stops with an exception.
                            if (searcher == null)
                                throw new InvalidOperationException(String.Format("{0} does not implement IFindMethodInSourceCode", toolchain));

                            OutputSourceCodeFor(CodeGenOptions.AssemblyMethod, sourceCodeFile.ChangeExtension("s"), searcher, String.Format("{0} assembly", toolchain));
                        }
                    }
                }

                // Statistics are printed to stdout and written with a profiler snapshot, the raw
                // arguments and the converted files, which stay null if no conversion ran.
                if (CodeGenOptions.EnableStats)
                {
                    Globals.StatsService.WriteStats(ConsoleOutput.Info.Stdout);

                    StatisticsGenerator.Generate(profilerSnapshotDirectory, generatedcppdir, Globals.StatsService, ProfilerSnapshot.Capture(), args, convertedFiles);
                }
            }

            return 0;
        }

        /// <summary>
        /// Prints the method's source text from one file as a titled block fenced by triple
        /// backticks.
        /// </summary>
        static void OutputSourceCodeFor(string methodToFind, NPath sourceCodeFile, SourceCodeSearcher searcher, string nameOfCode)
        {
            var extractor = new SourceExtractor(sourceCodeFile.ReadAllText());
            Console.WriteLine();
            Console.WriteLine(String.Format("**{0} code for `{1}` ({2})**", nameOfCode, methodToFind, sourceCodeFile));
            Console.WriteLine("```");
            Console.WriteLine(extractor.FindMethodInSourceCode(methodToFind, searcher));
            Console.WriteLine("```");
        }

        /// <summary>
        /// Collects option types from this program's assembly; the filter lambda keeps every
        /// referenced assembly except the one named in the switch, and types come from GetTypes.
        /// </summary>
        private static Type[] CollectAllOptionTypes()
        {
            return OptionsParser.LoadOptionTypesFromAssembly(typeof(Program).Assembly,
                    true,
                    asm => {
                        var name = asm.Name;
                        {
	                        //These assembly names are embedded from other assemblies and their option types should be excluded
	                        switch (name) {
	                            case "Unity.IL2CPP.RuntimeServices":
	                                return false;
	                        }

	                        return true;
	                    }
                    }, asm => asm.GetTypes());
        }

        /// <summary>
        /// Splits arguments into existing paths and everything else, keeping input order in both
        /// lists.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "2#")]
        public static IEnumerable<string> CollectFoundAssembliesFromRemainingArguments(NPath currentDirectory, IEnumerable<string> remainingArguments, out List<NPath> foundAssemblies)
        {
            var foundAssembliesTmp = new List<NPath>();
            var remainingArgumentsTmp = new List<string>();

            foreach (var remainingArgument in remainingArguments)
            {
                try
                {
                    // If path is absolute
                    if (System.IO.Path.IsPathRooted(remainingArgument))
                    {
                        // A rooted path counts only if File.Exists finds it, e.g. "C:\a\Foo.dll"
                        // must exist exactly as given.
                        if (System.IO.File.Exists(remainingArgument))
                            foundAssembliesTmp.Add(remainingArgument.ToNPath());
                        else
                            remainingArgumentsTmp.Add(remainingArgument);
                    }
                    else
                    {
                        // Path is relative, try combining it with current working directory
                        var assemblyPath = currentDirectory.Combine(remainingArgument);
                        // A relative argument is tried under currentDirectory: with "/work" and
                        // "Foo.dll", "/work/Foo.dll" is added if it exists, otherwise "Foo.dll"
                        // stays unmatched.
                        if (assemblyPath.Exists())
                            foundAssembliesTmp.Add(assemblyPath);
                        else
                            remainingArgumentsTmp.Add(remainingArgument);
                    }
                }
                catch (ArgumentException)
                {
                    // ArgumentException could get thrown if a variable is entered into remaining args, such as Release, sadly there's no way to check
                    // if something is a valid path, so this have to be caught
                    remainingArgumentsTmp.Add(remainingArgument);
                }
            }

            // The out list is assigned only after the loop finishes.
            foundAssemblies = foundAssembliesTmp;
            return remainingArgumentsTmp;
        }

        /// <summary>
        /// Returns the first input assembly if any, else the first directory option, else a fixed
        /// fallback title.
        /// </summary>
        private static string CreateProfilerReportTitle()
        {
            if (il2cpp.IL2CPPOptions.Assembly != null && il2cpp.IL2CPPOptions.Assembly.Length > 0)
                return il2cpp.IL2CPPOptions.Assembly.First();

            if (il2cpp.IL2CPPOptions.Directory != null && il2cpp.IL2CPPOptions.Directory.Length > 0)
                return il2cpp.IL2CPPOptions.Directory.First();

            return "Generic Title";
        }
    }
}
