/*
 * Exercises the N3DS editor code from the console. Main opens the project first, so every relative
 * path used later, such as the staging area and the build output, resolves inside it. The chosen
 * job then drives the settings screen sections, two post-processing builds, or a save and load of
 * the span-id store, printing what it sees. Main returns 1 for an unknown job or a failed
 * development build and 0 otherwise.
 */
using System;
using System.IO;
using System.Linq;
using UnityEditor;
using UnityEditor.N3DS;
using UnityEditor.TestTools.TestRunner.UnityTestProtocol;

namespace EditorExample
{
	// Does the editor's part for the device's settings screen, its build post-process and the span-id store:
	// EditorExample settings|build|spans [project folder]
	static class Program
	{
		// Makes an empty project where there is none and opens it: it becomes the current directory, as the editor keeps it.
		public static string OpenProject(string folder)
		{
			Directory.CreateDirectory(Path.Combine(folder, "Assets"));
			Directory.CreateDirectory(Path.Combine(folder, "ProjectSettings"));
			var settings = Path.Combine(folder, "ProjectSettings", "ProjectSettings.asset");
			// An existing settings file is left as it is, so reopening a project keeps its
			// settings.
			if (!File.Exists(settings))
				File.WriteAllText(settings, "productName: Example\n");
			EditorApplication.OpenProject(folder);
			// Returned so callers can build paths from the folder the editor actually opened.
			return Directory.GetCurrentDirectory();
		}

		// Draws one section of the settings screen and returns what it drew.
		public static string[] Draw(Action section)
		{
			// Cleared first so the result holds only what this section drew.
			EditorGUILayout.drawn.Clear();
			section();
			return EditorGUILayout.drawn.ToArray();
		}

		public static SettingsEditorExtension OpenSettings(PlayerSettingsEditor editor)
		{
			var settings = new SettingsEditorExtension();
			// The extension is enabled against the same editor whose properties the settings job
			// later changes.
			settings.OnEnable(editor);
			return settings;
		}

		// Stages a player: Data/Managed with the given assemblies, as the build does before the post-process.
		public static string Stage(params string[] assemblies)
		{
			const string stagingArea = "StagingArea";
			// Deleting the old area first keeps earlier assemblies out. It also stops File.Copy,
			// which does not overwrite, from throwing on a second stage.
			FileUtil.DeleteFileOrDirectory(stagingArea);
			Directory.CreateDirectory(Path.Combine(stagingArea, "Data", "Managed"));
			foreach (var assembly in assemblies)
				File.Copy(assembly, Path.Combine(stagingArea, "Data", "Managed", Path.GetFileName(assembly)));
			return stagingArea;
		}

		public static void PostProcess(string stagingArea, BuildOptions options)
		{
			// The output path is made absolute against the project folder, which is the current
			// directory.
			new PostProcessN3DS().PostProcess(BuildTarget.N3DS, options, Path.GetFullPath("Builds/Example.cci"), stagingArea + "/Data", stagingArea,
				BuildPipeline.GetPlaybackEngineDirectory(BuildTarget.N3DS, 0), stagingArea + "/Data/Managed", new RuntimeClassRegistry());
		}

		static void Print(string title, string[] lines)
		{
			Console.WriteLine("== " + title);
			foreach (var line in lines)
				Console.WriteLine("  " + line);
		}

		static int Main(string[] args)
		{
			var job = args.Length > 0 ? args[0] : "";
			var project = OpenProject(args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "N3DSExample"));
			switch (job)
			{
				case "settings":
					var editor = new PlayerSettingsEditor();
					var settings = OpenSettings(editor);
					Print("Icon", Draw(settings.IconSectionGUI));
					Print("Resolution", Draw(() => settings.ResolutionSectionGUI(0, 0, 0)));
					Print("Configuration", Draw(settings.ConfigurationSectionGUI));
					Print("Publish", Draw(() => settings.PublishSectionGUI(0, 0, 0)));
					// Each property is changed on the editor the extension was enabled with, so
					// the sections redrawn below reflect the new region, category, StreetPass id
					// and gyroscope setting.
					editor.FindPropertyAssert("n3dsRegion").intValue = (int)PlayerSettings.N3DS.Region.EU_AUS;
					editor.FindPropertyAssert("n3dsBuildCategory").intValue = (int)PlayerSettings.N3DS.BuildCategory.Demo;
					editor.FindPropertyAssert("n3dsStreetPassId").stringValue = "1A2B";
					editor.FindPropertyAssert("n3dsEnableGyroscope").boolValue = true;
					Print("Publish, Europe demo", Draw(() => settings.PublishSectionGUI(0, 0, 0)));
					Print("Configuration, StreetPass on", Draw(settings.ConfigurationSectionGUI));
					Console.WriteLine("StreetPass folder made: " + Directory.Exists(PostProcessN3DS.StreetPassDirName));
					var region = SettingsEditorExtension.GetRegionData((int)PlayerSettings.N3DS.Region.USA);
					Console.WriteLine("America: " + string.Join(", ", region.requiredLanguages.Concat(region.standardLanguages)) + "; " + string.Join(", ", region.ratingCategoriesInt));
					var esrb = SettingsEditorExtension.GetRatingDescription(PlayerSettings.N3DS.RatingCategoryInt.ESRB);
					Console.WriteLine("ESRB: " + string.Join(", ", esrb.IntValues.Select((v, i) => v + "=" + esrb.DisplayNames[i].text)));
					break;
				case "build":
					var stagingArea = Stage(typeof(UnityEngine.Vector3).Assembly.Location);
					PostProcess(stagingArea, BuildOptions.InstallInBuildFolder);
					// Directory.GetFiles throws when build/N3DS was not created; paths are printed
					// relative to the project.
					foreach (var file in Directory.GetFiles(Path.Combine(project, "build", "N3DS"), "*", SearchOption.AllDirectories))
						Console.WriteLine("built " + Path.GetRelativePath(project, file));
					// Stage deletes and refills the staging area, so the second build starts from
					// the same input as the first.
					stagingArea = Stage(typeof(UnityEngine.Vector3).Assembly.Location);
					// Only the development build is guarded: its failure prints the message and
					// exits with 1, while a failure in the first build propagates out of Main.
					try
					{
						PostProcess(stagingArea, BuildOptions.Development);
					}
					catch (Exception e)
					{
						Console.WriteLine("build failed: " + e.Message);
						return 1;
					}
					break;
				case "spans":
					var store = new ScriptableSingletonSpanIdStore();
					var state = new SpanIdReloadState { inFlightSpan = new SpanIdEntry { spanKey = "run", spanId = "a1", iteration = 2 } };
					state.iterationCounters.Add(new IterationEntry { spanKey = "run", count = 3 });
					store.Save(state);
					var loaded = store.Load();
					// ReferenceEquals shows whether Load handed back the very object that was
					// saved or a new one with the same values.
					Console.WriteLine("same object: " + ReferenceEquals(state, loaded) + ", in flight " + loaded.inFlightSpan.spanId + " iteration " + loaded.inFlightSpan.iteration + ", counters " + loaded.iterationCounters.Single().count);
					break;
				default:
					Console.WriteLine("Usage: EditorExample settings|build|spans [project folder]");
					return 1;
			}
			return 0;
		}
	}
}
