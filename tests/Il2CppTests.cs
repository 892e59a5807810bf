/*
 * Runs the il2cpp command line in-process on small assemblies written with Mono.Cecil and checks
 * exit codes, console output and files. Each test gets its own temporary directory as the working
 * directory, with Game.dll already written there by the constructor. The relative paths in the
 * argument lists (gen, out, cache, stats) therefore resolve inside that directory. Run swaps
 * Console.Out for a StringWriter to capture the tool's output and puts it back in finally. Because
 * the working directory and Console.Out are process-wide, the assembly attribute turns off
 * parallel test runs.
 */
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	public class Il2CppTests : IDisposable
	{
		readonly string dir = Directory.CreateTempSubdirectory("il2cpp").FullName;
		readonly string previousDirectory = Environment.CurrentDirectory;

		public Il2CppTests()
		{
			Environment.CurrentDirectory = dir;
			// Game.dll is built as a console module with Main as its entry point. Every argument
			// list that names it relies on it existing.
			Library("Game", true);
		}

		public void Dispose()
		{
			Environment.CurrentDirectory = previousDirectory;
			Directory.Delete(dir, true);
		}

		// Writes NAME.dll holding Program.Main, its entry point when entry is set, and Reset() beside Reset<T>().
		string Library(string name, bool entry)
		{
			// With entry set, the module kind is Console; otherwise it is Dll. Only the console
			// kind gets an entry point below.
			var asm = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition(name, new Version(1, 0)), name, entry ? ModuleKind.Console : ModuleKind.Dll);
			var module = asm.MainModule;
			var program = new TypeDefinition("Demo", "Program", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed, module.TypeSystem.Object);
			var main = new MethodDefinition("Main", MethodAttributes.Public | MethodAttributes.Static, module.TypeSystem.Void);
			main.Body.GetILProcessor().Emit(OpCodes.Ret);
			program.Methods.Add(main);
			// The loop runs twice and adds two methods named Reset, one plain and one with a
			// generic parameter T, so the converter sees a same-named generic and non-generic
			// pair.
			foreach (var generic in new[] { false, true })
			{
				var reset = new MethodDefinition("Reset", MethodAttributes.Public | MethodAttributes.Static, module.TypeSystem.Void);
				if (generic)
					reset.GenericParameters.Add(new GenericParameter("T", reset));
				reset.Body.GetILProcessor().Emit(OpCodes.Ret);
				program.Methods.Add(reset);
			}
			module.Types.Add(program);
			if (entry)
				asm.EntryPoint = main;
			var path = Path.Combine(dir, name + ".dll");
			asm.Write(path);
			return path;
		}

		static (int code, string output) Run(params string[] args)
		{
			var previous = Console.Out;
			var output = new StringWriter();
			Console.SetOut(output);
			try
			{
				// The output is read inside try, before finally puts the previous writer back.
				return (il2cpp.Program.Run(args, true), output.ToString());
			}
			finally
			{
				Console.SetOut(previous);
			}
		}

		/// <summary>
		/// Game.dll with the shared output, generated-code, cache and platform options, plus any
		/// extra flags.
		/// </summary>
		static string[] Build(params string[] more) => BuildAs("out/game", "Game.dll").Concat(more).ToArray();

		static string[] BuildAs(string output, string assembly) => new[] { "--generatedcppdir=gen", "--outputpath=" + output, "--cachedirectory=cache", "--platform=Linux", assembly };

		[Fact]
		public void HelpListsTheOptions()
		{
			// No arguments and --help both print the usage text and exit with 0.
			foreach (var args in new[] { new string[0], new[] { "--help" } })
			{
				var run = Run(args);
				Assert.Equal(0, run.code);
				Assert.Contains("--convert-to-cpp", run.output);
				Assert.Contains("--outputpath=<npath>", run.output);
			}
		}

		[Fact]
		public void UnknownOptionsAndMissingAssembliesAreListed()
		{
			var run = Run("--bogus", "Missing.dll", "--copy-level=2", "Game.dll");
			// An unknown option or a missing file gives exit code 1, and each offender is listed
			// on its own tab-indented line. The known option --copy-level and the existing
			// Game.dll are not listed.
			Assert.Equal(1, run.code);
			Assert.Contains("\t --bogus", run.output);
			Assert.Contains("\t Missing.dll", run.output);
			Assert.DoesNotContain("copy-level", run.output);
			Assert.DoesNotContain("Game.dll", run.output);
		}

		[Fact]
		public void ConvertWritesCppAndData()
		{
			Assert.Equal(0, Run("--convert-to-cpp", "--generatedcppdir=gen", "Game.dll").code);
			Assert.Contains("// System.Void Demo.Program::Main()", File.ReadAllText(Path.Combine(dir, "gen", "Game.cpp")));
			Assert.True(Directory.Exists(Path.Combine(dir, "gen", "Data")));
			// Conversion alone writes C++ and the data folder but does not build the program.
			Assert.False(File.Exists(Path.Combine(dir, "out", "game")));
		}

		[Fact]
		public void CompileBuildsAProgramFromALibraryAndReusesTheCache()
		{
			Library("Lib", false);
			var first = Run(BuildAs("out/lib", "Lib.dll"));
			Assert.Equal(0, first.code);
			// The first build converts one C++ file with nothing cached. Even though Lib.dll has
			// no entry point, the program it produces runs and exits with 0.
			Assert.Contains("1 C++ files, 0 cache hits", first.output);
			using (var program = System.Diagnostics.Process.Start(Path.Combine(dir, "out", "lib")))
			{
				program.WaitForExit();
				Assert.Equal(0, program.ExitCode);
			}
			// The same build again, with --compile-cpp, finds that one file in the cache.
			Assert.Contains("1 C++ files, 1 cache hits", Run(BuildAs("out/lib", "Lib.dll").Append("--compile-cpp").ToArray()).output);
		}

		[Fact]
		public void GenerateCmakeWritesTheProject()
		{
			Assert.Equal(0, Run(Build("--generate-cmake=Demo", "--convert-to-cpp")).code);
			var cmake = File.ReadAllText(Path.Combine(dir, "gen", "CMakeLists.txt"));
			Assert.Contains("project(Demo CXX)", cmake);
			// An output path without an extension gives an executable target.
			Assert.Contains("add_executable(game Game.cpp)", cmake);
			Assert.False(File.Exists(Path.Combine(dir, "out", "game")));

			Run(BuildAs("out/game.so", "Game.dll").Append("--generate-cmake=Demo").ToArray());
			// An output ending in .so makes the CMake target a shared library.
			Assert.Contains("add_library(game SHARED Game.cpp)", File.ReadAllText(Path.Combine(dir, "gen", "CMakeLists.txt")));
		}

		[Fact]
		public void StatsAndProfilerReport()
		{
			var run = Run(Build("--enable-stats", "--profiler-report"));
			Assert.Contains("C++ file cache hits: 0", run.output);
			Assert.Contains("Converted: ", File.ReadAllText(Path.Combine(dir, "gen", "statistics.txt")));
			Assert.Contains("\"name\":\"ConvertAssemblies\"", File.ReadAllText(Path.Combine(dir, "gen", "profile.json")));

			// --stats-output-dir moves profile.json out of gen and into stats.
			Assert.Contains("C++ files compiled: 0", Run(Build("--enable-stats", "--profiler-report", "--stats-output-dir=stats")).output);
			Assert.True(File.Exists(Path.Combine(dir, "stats", "profile.json")));
		}

		[Fact]
		public void AssemblyOutputPrintsCppAndAssembly()
		{
			var run = Run(Build("--assembly-output", "--assembly-method=Program::Main"));
			Assert.Equal(0, run.code);
			Assert.Contains("**Generated C++ code for `Program::Main`", run.output);
			Assert.Contains("**GCC assembly code for `Program::Main`", run.output);
			// Carriage returns are removed so that the pattern holds on Windows line endings as
			// well.
			Assert.Contains("```\n// System.Void Demo.Program::Main()\nvoid ", run.output.Replace("\r", ""));
			Assert.Matches(@"```\n\w*Program__Main\w*:\n[^`]*\.cfi_endproc\n```", run.output.Replace("\r", ""));
		}

		[Fact]
		public void PluginIsLoadedBeforeConversion()
		{
			// A unique name keeps the plugin from matching an assembly already loaded by another
			// test. Checking Location proves it was loaded from this file.
			var plugin = Library("Plugin" + Guid.NewGuid().ToString("N"), false);
			Assert.Equal(0, Run("--convert-to-cpp", "--generatedcppdir=gen", "--plugin=" + plugin, "Game.dll").code);
			Assert.Contains(AppDomain.CurrentDomain.GetAssemblies(), a => !a.IsDynamic && a.Location == plugin);
		}
	}
}
