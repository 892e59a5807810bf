/*
 * Decides whether an assembly may still need API updating. The path overload loads the assembly
 * with Mono.Cecil and hands it to the assembly overload. That overload first compares
 * configuration file names with the assemblies it references. It then hashes every configuration
 * file and looks for a compatibility attribute that records the same version and the same hashes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Mono.Cecil;
using System.IO;
using System.Security.Cryptography;

namespace AssemblyUpdater.Extensions
{
	public static class StringExtensions
	{
		public static AssemblyObsoleteAPIUsageState IsPotentialCandidateForUpdating(this AssemblyDefinition assembly, string version, IEnumerable<string> extraAssemblyConfigurationPaths)
		{
			var referencesConfiguredAssemblies = ReferencedAssembliesWithUpdatedAPIs(assembly, extraAssemblyConfigurationPaths);
			if (referencesConfiguredAssemblies.Count == 0)
				return AssemblyObsoleteAPIUsageState.NoReferencesToAssembliesWithUpdaterConfig;

			// All configuration paths are hashed here, not just the ones whose assemblies are
			// referenced.
			var currentHashes = extraAssemblyConfigurationPaths.HashesFor();
			var updatedAtCompatibilityLevel = GetCompatibilityVersionFrom(assembly, version, currentHashes);
			if (updatedAtCompatibilityLevel != null)
				return AssemblyObsoleteAPIUsageState.UpdatedForApiCompatVersion;

			return AssemblyObsoleteAPIUsageState.MayNeedUpdating;
		}

		public static AssemblyObsoleteAPIUsageState IsPotentialCandidateForUpdating(this string assemblyPath, string version, IEnumerable<string> extraAssemblyConfigurationPaths)
		{
			using (var assembly = AssemblyDefinition.ReadAssembly(assemblyPath))
			{
				return assembly.IsPotentialCandidateForUpdating(version, extraAssemblyConfigurationPaths);
			}
		}

		/// <summary>
		/// An attribute whose first argument equals apiVersion is accepted only when it has exactly
		/// two arguments. A boolean second argument accepts it outright, a string array must hold
		/// the same set of hashes as configHashes, and any other second argument is skipped.
		/// </summary>
		private static CustomAttribute GetCompatibilityVersionFrom(AssemblyDefinition assembly, string apiVersion, IEnumerable<string> configHashes)
		{
			if (!assembly.HasCustomAttributes)
				return null;

			var compatVersions = assembly.CustomAttributes.Where(ca =>
				ca.AttributeType.FullName == "UnityEngine.UnityAPICompatibilityVersionAttribute"
				&& ca.HasConstructorArguments
				&& ca.ConstructorArguments[0].Type == assembly.MainModule.TypeSystem.String
				&& (string)ca.ConstructorArguments[0].Value == apiVersion);


		    if (!compatVersions.Any())
				return null;

			foreach (var compat in compatVersions)
			{
				if (compat.ConstructorArguments.Count != 2)
					continue;

				if (compat.ConstructorArguments[1].Type == assembly.MainModule.TypeSystem.Boolean)
                    return compat;

				if (!compat.ConstructorArguments[1].Type.IsArray || compat.ConstructorArguments[1].Type.GetElementType() != assembly.MainModule.TypeSystem.String)
					continue;

				var args = ((CustomAttributeArgument[]) compat.ConstructorArguments[1].Value).Select(a => (string) a.Value);
				// The two Except calls test set equality, ignoring order and duplicates: stored
				// {"A:H1","B:H2"} matches current {"B:H2","A:H1"}, while stored {"A:H1"} fails
				// against {"A:H1","B:H2"} because "B:H2" is left over.
				var storedHashesMatch = !args.Except(configHashes).Any() && !configHashes.Except(args).Any();
				if (storedHashesMatch)
					return compat;
			}

			return null;
		}

		public static IList<string> ReferencedAssembliesWithUpdatedAPIs(this AssemblyDefinition assembly, IEnumerable<string> configurationProviders)
		{
			var references = assembly.Modules.SelectMany(m => m.AssemblyReferences).Select(assemblyRef => assemblyRef.Name);

			// This is a case-sensitive name match, so "cfg/Foo.Bar.dll" is kept when any module
			// references an assembly named "Foo.Bar".
			return configurationProviders.Where(candidate => references.Contains(Path.GetFileNameWithoutExtension(candidate))).ToList();
		}

		/// <summary>
		/// Yields one "name:HEX" entry per path: the file name without extension, then the
		/// upper-case SHA-1 of the file contents with BitConverter's dashes removed.
		/// </summary>
		public static IEnumerable<string> HashesFor(this IEnumerable<string> extraAssemblyConfigurationPaths)
		{
			var result = new List<string>();

			using (var crypto = SHA1.Create())
			{
				var sb = new StringBuilder();

				foreach (var path in extraAssemblyConfigurationPaths)
				{
					using (var fileStream = File.OpenRead(path))
					{
						var fileHash = crypto.ComputeHash(fileStream);

						sb.AppendFormat("{0}:{1}", Path.GetFileNameWithoutExtension(path), BitConverter.ToString(fileHash).Replace("-", ""));
					}

					result.Add(sb.ToString());

					// The builder is reused across paths, so without clearing each entry would
					// also contain all earlier ones.
					sb.Clear();
				}

				return result;
			}
		}
	}
}
