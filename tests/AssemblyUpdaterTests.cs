/*
 * Tests the assembly-updater extension methods against small assemblies and config files written
 * into a fresh temporary directory. Library uses Mono.Cecil to emit an assembly that references
 * Foo.Bar and may carry a UnityAPICompatibilityVersion marker, and Config writes the XML files
 * whose names are matched against those references. The first two tests check the candidate state,
 * which configs count as referenced, and the name-plus-SHA-1 strings. The last test reads this
 * test assembly's own metadata to check the name helpers on method and attribute handles.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using AssemblyUpdater.Extensions;
using Mono.Cecil;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Gives MetadataNamesOfMethodsAndAttributes a second custom attribute defined in this
	/// assembly, next to Fact, which comes from another assembly.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class MarkAttribute : Attribute { }

	public class AssemblyUpdaterTests : IDisposable
	{
		/// <summary>
		/// xUnit creates a new instance for each test, so each test gets its own empty directory,
		/// and Dispose deletes it with everything in it.
		/// </summary>
		readonly string dir = Directory.CreateTempSubdirectory("updater").FullName;

		public void Dispose() => Directory.Delete(dir, true);

		/// <summary>
		/// The file name without .xml is what is compared with a referenced assembly name, so
		/// Foo.Bar.xml counts as the config of the Foo.Bar reference.
		/// </summary>
		string Config(string name, string text)
		{
			var path = Path.Combine(dir, name);
			File.WriteAllText(path, text);
			return path;
		}

		// Writes a library referencing Foo.Bar, marked with UnityAPICompatibilityVersion(version, second) when version is given.
		string Library(string version = null, Func<ModuleDefinition, CustomAttributeArgument> second = null)
		{
			var asm = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition("Lib", new Version(1, 0)), "Lib", ModuleKind.Dll);
			var module = asm.MainModule;
			var engine = new AssemblyNameReference("Foo.Bar", new Version(1, 0));
			module.AssemblyReferences.Add(engine);
			if (version != null)
			{
				// Whenever version is given, second must be given too; the type of the argument it
				// returns also becomes the type of the constructor's second parameter.
				var argument = second(module);
				var ctor = new MethodReference(".ctor", module.TypeSystem.Void, new TypeReference("UnityEngine", "UnityAPICompatibilityVersionAttribute", module, engine)) { HasThis = true };
				ctor.Parameters.Add(new ParameterDefinition(module.TypeSystem.String));
				ctor.Parameters.Add(new ParameterDefinition(argument.Type));
				var attribute = new Mono.Cecil.CustomAttribute(ctor);
				attribute.ConstructorArguments.Add(new CustomAttributeArgument(module.TypeSystem.String, version));
				attribute.ConstructorArguments.Add(argument);
				asm.CustomAttributes.Add(attribute);
			}
			// All these assemblies are named Lib, so a GUID file name lets one test write several
			// of them side by side.
			var path = Path.Combine(dir, Guid.NewGuid() + ".dll");
			asm.Write(path);
			return path;
		}

		/// <summary>
		/// Hashes("Foo.Bar:00"), for example, gives a string[] argument holding that single string.
		/// </summary>
		static Func<ModuleDefinition, CustomAttributeArgument> Hashes(params string[] hashes) => module =>
			new CustomAttributeArgument(new ArrayType(module.TypeSystem.String), hashes.Select(h => new CustomAttributeArgument(module.TypeSystem.String, h)).ToArray());

		[Fact]
		public void CandidateStateFollowsReferencesMarkerAndHashes()
		{
			var config = Config("Foo.Bar.xml", "<config/>");
			var other = Config("Other.xml", "<config/>");
			// One string for Foo.Bar.xml: "Foo.Bar:" followed by the hex SHA-1 of the file's
			// bytes, as ReferencedConfigurationsAndHashes checks.
			var hashes = new[] { config }.HashesFor().ToArray();

			// The only config offered is Other.xml, which matches no reference of the library, so
			// neither the marker nor the hashes are looked at.
			Assert.Equal(AssemblyObsoleteAPIUsageState.NoReferencesToAssembliesWithUpdaterConfig, Library("1.0", Hashes(hashes)).IsPotentialCandidateForUpdating("1.0", new[] { other }));
			Assert.Equal(AssemblyObsoleteAPIUsageState.MayNeedUpdating, Library().IsPotentialCandidateForUpdating("1.0", new[] { config }));
			Assert.Equal(AssemblyObsoleteAPIUsageState.UpdatedForApiCompatVersion, Library("1.0", Hashes(hashes)).IsPotentialCandidateForUpdating("1.0", new[] { config }));
			// The marker says 1.0 while the current version is 2.0, so matching hashes are not
			// enough.
			Assert.Equal(AssemblyObsoleteAPIUsageState.MayNeedUpdating, Library("1.0", Hashes(hashes)).IsPotentialCandidateForUpdating("2.0", new[] { config }));
			// "00" is not the file's SHA-1, so the recorded hash does not match the current
			// config.
			Assert.Equal(AssemblyObsoleteAPIUsageState.MayNeedUpdating, Library("1.0", Hashes("Foo.Bar:00")).IsPotentialCandidateForUpdating("1.0", new[] { config }));
			// When the second argument is a boolean and not a hash array, the matching version
			// alone gives the updated state.
			Assert.Equal(AssemblyObsoleteAPIUsageState.UpdatedForApiCompatVersion,
				Library("1.0", m => new CustomAttributeArgument(m.TypeSystem.Boolean, true)).IsPotentialCandidateForUpdating("1.0", new[] { config }));
		}

		[Fact]
		public void ReferencedConfigurationsAndHashes()
		{
			var matching = Config("Foo.Bar.xml", "a");
			var wrongCase = Config("foo.bar.xml", "b");
			using (var asm = AssemblyDefinition.ReadAssembly(Library()))
				Assert.Equal(new[] { matching }, asm.ReferencedAssembliesWithUpdatedAPIs(new[] { matching, wrongCase }));

			var expected = Convert.ToHexString(SHA1.HashData(File.ReadAllBytes(matching)));
			// HashesFor does no filtering: every file yields a string, and the prefix keeps the
			// file's own casing.
			Assert.Equal(new[] { "Foo.Bar:" + expected, "foo.bar:" + Convert.ToHexString(SHA1.HashData(File.ReadAllBytes(wrongCase))) },
				new[] { matching, wrongCase }.HashesFor());
		}

		[Fact, Mark]
		public void MetadataNamesOfMethodsAndAttributes()
		{
			// Opens the compiled test assembly from disk, so the method and its attributes are
			// read as metadata, not through reflection.
			using (var pe = new PEReader(File.OpenRead(typeof(AssemblyUpdaterTests).Assembly.Location)))
			{
				var reader = System.Reflection.Metadata.PEReaderExtensions.GetMetadataReader(pe);
				// Single throws unless exactly one method has this name, so this lookup needs the
				// test's name to stay unique in the assembly.
				var method = reader.MethodDefinitions.Single(h => reader.GetString(reader.GetMethodDefinition(h).Name) == nameof(MetadataNamesOfMethodsAndAttributes));
				Assert.Equal(nameof(MetadataNamesOfMethodsAndAttributes), ((System.Reflection.Metadata.EntityHandle)method).Name(reader));

				var attributes = reader.GetMethodDefinition(method).GetCustomAttributes().Select(reader.GetCustomAttribute).ToArray();
				// The test expects the attributes in the order written in the source, Fact before
				// Mark.
				Assert.Equal(new[] { "Xunit.FactAttribute", "Tests.MarkAttribute" }, attributes.Select(a => a.FullTypeName(reader)));
				// Fact's constructor is a member reference into another assembly, while Mark's is
				// a method definition in this one, so Name must resolve both kinds of handle to
				// .ctor.
				Assert.Equal(new[] { ".ctor", ".ctor" }, attributes.Select(a => a.Constructor.Name(reader)));
			}
		}
	}
}
