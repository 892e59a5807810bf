// Stand-in for the editor's build pipeline services (a host that is not rebuilt): file utilities, build settings,
// the progress bar, plugin importers, the device-support install (stubs/N3DSPlayer) and IL2CPP, which hands the
// staged assemblies to the il2cpp program of 004.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;

namespace UnityEditor
{
	public class ScriptableSingleton<T> : ScriptableObject where T : ScriptableSingleton<T>, new()
	{
		static T cached;

		// The one object of T, made on first use and kept for the editor's life.
		public static T instance => cached ?? (cached = new T());
	}

	public enum BuildTarget
	{
		N3DS = 35
	}

	[Flags]
	public enum BuildOptions
	{
		None = 0,
		Development = 1,
		AutoRunPlayer = 4,
		InstallInBuildFolder = 64
	}

	public class RuntimeClassRegistry
	{
	}

	public static class EditorUserBuildSettings
	{
		public static bool n3dsCreateCIAFile { get; set; }
	}

	public static class BuildPipeline
	{
		// The device-support install: the player package beside the editor.
		public static string GetPlaybackEngineDirectory(BuildTarget target, BuildOptions options)
		{
			return Path.Combine(AppContext.BaseDirectory, "N3DSPlayer");
		}
	}

	public static class PostprocessBuildPlayer
	{
		// Copies the project's StreamingAssets into the player data as Raw.
		public static void InstallStreamingAssets(string stagingAreaData)
		{
			if (Directory.Exists("Assets/StreamingAssets"))
				FileUtil.CopyFileOrDirectory("Assets/StreamingAssets", Path.Combine(stagingAreaData, "Raw"));
		}
	}

	public static class FileUtil
	{
		public static void MoveFileOrDirectory(string source, string destination)
		{
			if (Directory.Exists(source))
				Directory.Move(source, destination);
			else
				File.Move(source, destination);
		}

		public static void CopyFileOrDirectory(string source, string destination)
		{
			if (!Directory.Exists(source))
			{
				File.Copy(source, destination);
				return;
			}
			Directory.CreateDirectory(destination);
			foreach (var entry in Directory.GetFileSystemEntries(source))
				CopyFileOrDirectory(entry, Path.Combine(destination, Path.GetFileName(entry)));
		}

		public static void DeleteFileOrDirectory(string path)
		{
			if (Directory.Exists(path))
				Directory.Delete(path, true);
			else if (File.Exists(path))
				File.Delete(path);
		}

		public static void CreateOrCleanDirectory(string path)
		{
			DeleteFileOrDirectory(path);
			Directory.CreateDirectory(path);
		}
	}

	public static class AssetDatabase
	{
		public static string GetAssetPath(UnityEngine.Object asset) => "Assets/" + asset.name;
	}

	public static class EditorUtility
	{
		// Shows the bar on the console; the user never cancels here.
		public static bool DisplayCancelableProgressBar(string title, string info, float progress)
		{
			Console.WriteLine("[{0:P0}] {1}: {2}", progress, title, info);
			return false;
		}
	}

	public static class Unsupported
	{
		public static string GetBaseUnityDeveloperFolder() => Directory.GetCurrentDirectory();
	}

	// The native plugins of the project's Assets/Plugins/N3DS folder, each for both configurations.
	public class PluginImporter
	{
		public string assetPath { get; private set; }

		public static IEnumerable<PluginImporter> GetImporters(string platform)
		{
			var folder = Path.Combine("Assets", "Plugins", platform);
			return Directory.Exists(folder) ? Directory.GetFiles(folder).Select(f => new PluginImporter { assetPath = f }) : new PluginImporter[0];
		}

		public bool GetCompatibleWithPlatform(BuildTarget target) => true;
		public bool GetCompatibleWithAnyPlatform() => false;
		public string GetPlatformData(BuildTarget target, string key) => key == "N3DS_CONFIGURATION" ? "Development, Release" : "";
	}
}

namespace UnityEditor.Utils
{
	public class Program
	{
		public readonly Process process;

		public Program(Process process)
		{
			this.process = process;
		}
	}
}

namespace UnityEditorInternal
{
	public interface IIl2CppPlatformProvider
	{
	}

	public static class IL2CPPUtils
	{
		// Converts the staged assemblies with 004's il2cpp into stagingArea/Native, then hands that folder to the callback.
		public static void RunIl2Cpp(string stagingArea, IIl2CppPlatformProvider platformProvider, Action<string> modifyOutputBeforeCompile, UnityEditor.RuntimeClassRegistry registry, bool developmentBuild)
		{
			var output = Path.GetFullPath(Path.Combine(stagingArea, "Native"));
			var args = new[] { "--convert-to-cpp", "--generatedcppdir=" + output }.Concat(Directory.GetFiles(Path.Combine(stagingArea, "Managed"), "*.dll").Select(Path.GetFullPath));
			if (il2cpp.Program.Run(args.ToArray(), false) != 0)
				throw new UnityException("il2cpp failed");
			modifyOutputBeforeCompile?.Invoke(output);
		}

		public static void CopyEmbeddedResourceFiles(string stagingArea, string destination) => CopyData(stagingArea, "Resources", destination);

		public static void CopyMetadataFiles(string stagingArea, string destination) => CopyData(stagingArea, "Metadata", destination);

		static void CopyData(string stagingArea, string kind, string destination)
		{
			var source = Path.Combine(stagingArea, "Native", "Data", kind);
			if (Directory.Exists(source))
				foreach (var file in Directory.GetFiles(source))
					File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), true);
		}
	}
}
