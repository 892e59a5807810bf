/*
 * Exercises the Nintendo 3DS player-settings editor and the build post-processing against a
 * throwaway project. Each test gets a fresh temporary project and editor. Most tests change
 * serialized properties through Set, draw a settings section with Example.Draw, and check the
 * returned text lines. Drawing is also when some settings act, so tests look for folders that
 * appear after a draw. The post-process test stages real assemblies and checks the output tree and
 * the caches kept in il2cppAssembly and il2cppNative. Dispose restores the working directory
 * before deleting the project.
 */
using System;
using System.IO;
using System.Linq;
using UnityEditor;
using UnityEditor.N3DS;
using UnityEditor.TestTools.TestRunner.UnityTestProtocol;
using Xunit;
using Example = EditorExample.Program;

namespace Tests
{
	public class EditorTests : IDisposable
	{
		/// <summary>
		/// Field initializers run in textual order, so this captures the working directory before
		/// OpenProject on the next line runs.
		/// </summary>
		readonly string previousDirectory = Environment.CurrentDirectory;
		/// <summary>
		/// xUnit makes a new instance for each test, so each test gets its own temporary project,
		/// and Dispose deletes it. The banner test expects relative paths to resolve inside this
		/// project.
		/// </summary>
		readonly string project = Example.OpenProject(Directory.CreateTempSubdirectory("project").FullName);
		readonly PlayerSettingsEditor editor = new PlayerSettingsEditor();

		/// <summary>
		/// Restores the working directory first, so the tree being deleted is no longer the current
		/// directory.
		/// </summary>
		public void Dispose()
		{
			Environment.CurrentDirectory = previousDirectory;
			Directory.Delete(project, true);
		}

		/// <summary>
		/// Assigns through the property's untyped value, so enum settings are passed as their int
		/// values, as the casts below do.
		/// </summary>
		void Set(string name, object value) => editor.FindPropertyAssert(name).value = value;

		[Fact]
		public void SettingsScreenDrawsTheFieldsTheSettingsChoose()
		{
			var screen = Example.OpenSettings(editor);
			Set("n3dsStereoViewType", (int)PlayerSettings.N3DS.StereoViewType.Enabled);
			// With stereo view enabled, the resolution section adds the one-eye option line.
			Assert.Contains("3D-Volume Off: Only draw one eye", Example.Draw(() => screen.ResolutionSectionGUI(0, 0, 0)));
			Set("n3dsStereoViewType", (int)PlayerSettings.N3DS.StereoViewType.Disabled);
			// With stereo view disabled, the section draws exactly these four lines, in this
			// order.
			Assert.Equal(new[] { "Disable Depth/Stencil: False", "Stereoscopic View: Disabled", "Enable Shared CmdList: False", "VSync Type: Double Buffered" }, Example.Draw(() => screen.ResolutionSectionGUI(0, 0, 0)));

			Set("n3dsTargetPlatform", (int)PlayerSettings.N3DS.TargetPlatform.Old3DS);
			Set("n3dsMaxSessions", 0);
			Set("n3dsUseSaveData", false);
			Set("n3dsUseExtSaveData", true);
			// Old3DS with no sessions, no save data and external save data only: one Device Memory
			// line, no socket, key or backup lines, and the external save-data number is shown.
			var configuration = Example.Draw(screen.ConfigurationSectionGUI);
			Assert.Single(configuration, l => l.StartsWith("Device Memory"));
			Assert.Contains("Device Memory (MiB): 64", configuration);
			Assert.DoesNotContain(configuration, l => l.StartsWith("Socket Memory") || l.StartsWith("Internet Key") || l.StartsWith("Enable Backup"));
			Assert.Contains("ExtSaveDataNumber: 00", configuration);
			// An empty StreetPass id leaves no StreetPass folder after drawing.
			Assert.False(Directory.Exists(PostProcessN3DS.StreetPassDirName));

			Set("n3dsTargetPlatform", (int)PlayerSettings.N3DS.TargetPlatform.New3DS_Old3DS);
			Set("n3dsMaxSessions", 2);
			Set("n3dsUseSaveData", true);
			Set("n3dsUseExtSaveData", false);
			Set("n3dsStreetPassId", "0");
			Example.Draw(screen.ConfigurationSectionGUI);
			// An id of "0" still creates no folder. The next draw with "1f" does create it.
			Assert.False(Directory.Exists(PostProcessN3DS.StreetPassDirName));
			Set("n3dsStreetPassId", "1f");
			configuration = Example.Draw(screen.ConfigurationSectionGUI);
			Assert.True(Directory.Exists(PostProcessN3DS.StreetPassDirName));
			// Targeting both models splits device memory into two lines, N3DS 124 and 3DS 64. Two
			// sessions bring in the socket-memory line.
			Assert.Contains("Device Memory (N3DS) (MiB): 124", configuration);
			Assert.Contains("Device Memory (3DS) (MiB): 64", configuration);
			Assert.Contains("Socket Memory (KiB): 512", configuration);
			Assert.Contains("Enable Backup: False", configuration);
			Assert.DoesNotContain("ExtSaveDataNumber: 00", configuration);
			// Empties the id again, as the publish test also puts back its settings.
			Set("n3dsStreetPassId", "");
		}

		[Fact]
		public void PublishSectionFollowsTargetBuildTypeAndRegion()
		{
			var screen = Example.OpenSettings(editor);
			Set("n3dsTargetPlatform", (int)PlayerSettings.N3DS.TargetPlatform.Old3DS);
			Set("n3dsBuildCategory", (int)PlayerSettings.N3DS.BuildCategory.Production);
			Set("n3dsRegion", (int)PlayerSettings.N3DS.Region.JPN);
			var publish = Example.Draw(() => screen.PublishSectionGUI(0, 0, 0));
			Assert.DoesNotContain(publish, l => l.StartsWith("Large App Key") || l.StartsWith("Demo Index"));
			// For Old3DS, Production and JPN, the language headers are Japanese and English, both
			// required, followed by the ratings header.
			Assert.Equal(new[] { "[Japanese (Required)]", "[English (Required)]", "[Ratings]" }, publish.Where(l => l.StartsWith("[")));
			Assert.Contains("CERO: A (all ages)", publish);

			// The Large App build is only shown with this variable set.
			Environment.SetEnvironmentVariable("UNITY_3DS_LARGE_APP", "1");
			Set("n3dsTargetPlatform", (int)PlayerSettings.N3DS.TargetPlatform.Old3DS_Large);
			Set("n3dsBuildCategory", (int)PlayerSettings.N3DS.BuildCategory.Demo);
			Set("n3dsRegion", (int)PlayerSettings.N3DS.Region.USA);
			Set("n3dsRatingsInt_1", 4);
			publish = Example.Draw(() => screen.PublishSectionGUI(0, 0, 0));
			// Cleared straight after drawing and before any assert, so a failing check cannot
			// leave the process-wide variable set for later tests.
			Environment.SetEnvironmentVariable("UNITY_3DS_LARGE_APP", null);
			Assert.Contains("Target Platform: Nintendo 3DS (Large App)", publish);
			Assert.Contains("Large App Key: ", publish);
			Assert.Contains("Demo Index: ", publish);
			// For USA, English is required and French, Spanish and Portuguese are recommended. The
			// rating value 4 on board 1 reads as ESRB TEEN.
			Assert.Equal(new[] { "[English (Required)]", "[French (Recommended)]", "[Spanish (Recommended)]", "[Portuguese (Recommended)]", "[Ratings]" }, publish.Where(l => l.StartsWith("[")));
			Assert.Contains("ESRB: TEEN (age 13 and up)", publish);
			Set("n3dsBuildCategory", (int)PlayerSettings.N3DS.BuildCategory.Production);
			Set("n3dsTargetPlatform", (int)PlayerSettings.N3DS.TargetPlatform.Old3DS);
			Set("n3dsRegion", (int)PlayerSettings.N3DS.Region.JPN);
		}

		[Fact]
		public void BannerLineNamesTheBannerInUse()
		{
			var screen = Example.OpenSettings(editor);
			// The last line of the icon section names the banner source. With no banner folder, it
			// names the default.
			Assert.Equal("Using: <default>", Example.Draw(screen.IconSectionGUI).Last());
			Directory.CreateDirectory(Path.Combine(PostProcessN3DS.BannerDirName, "Model"));
			// A Model folder inside the banner directory makes the banner count as created from
			// that directory.
			Assert.Equal("Created from: " + PostProcessN3DS.BannerDirName, Example.Draw(screen.IconSectionGUI).Last());
			File.WriteAllText(Path.Combine(PostProcessN3DS.BannerDirName, "Title.BNR"), "");
			// A Title.BNR file takes precedence over the Model folder, and the line shows its full
			// path under the project.
			Assert.Equal("Using: " + Path.Combine(project, PostProcessN3DS.BannerDirName, "Title.BNR"), Example.Draw(screen.IconSectionGUI).Last());
		}

		[Fact]
		public void RegionsAndRatingBoards()
		{
			var europe = SettingsEditorExtension.GetRegionData((int)PlayerSettings.N3DS.Region.EU_AUS);
			Assert.Equal(new[] { SettingsEditorExtension.Language.English }, europe.requiredLanguages);
			// EU_AUS requires only English, offers seven standard languages and five integer
			// rating boards.
			Assert.Equal(7, europe.standardLanguages.Length);
			Assert.Equal(5, europe.ratingCategoriesInt.Length);
			var china = SettingsEditorExtension.GetRegionData((int)PlayerSettings.N3DS.Region.CHN);
			Assert.Equal(4, china.ratingCategoriesString.Length);
			// CHN has four string-valued rating categories and no standard-language list at all
			// (null, not empty).
			Assert.Null(china.standardLanguages);
			// Region value 0 is outside the region data, and looking it up throws rather than
			// returning empty data.
			Assert.Throws<IndexOutOfRangeException>(() => SettingsEditorExtension.GetRegionData(0));

			var nz = SettingsEditorExtension.GetRatingDescription(PlayerSettings.N3DS.RatingCategoryInt.PEGI_NZ);
			// The NZ board's values run 1 to 9. Display names and file values are indexed from 0,
			// so index 3 is the value 4 and index 8 is the value 9.
			Assert.Equal(Enumerable.Range(1, 9), nz.IntValues);
			Assert.Equal("PG (age 8 and up)", nz.DisplayNames[3].text);
			Assert.Equal("Pending", nz.BsfFileValues[8]);
		}

		[Fact]
		public void DevicePostProcessStagesTheBuild()
		{
			// Gyroscope on and extra pad off. The stub checks below show the gyroscope reader
			// being created and a NULL return.
			Set("n3dsEnableGyroscope", true);
			Set("n3dsEnableExtraPad", false);
			Directory.CreateDirectory("Assets/StreamingAssets");
			File.WriteAllText("Assets/StreamingAssets/level.txt", "1");
			var assemblies = new[] { typeof(UnityEngine.Vector3).Assembly.Location, typeof(PlayerSettings).Assembly.Location };
			// Stages the engine and editor assemblies and installs into build/N3DS under the
			// project.
			Example.PostProcess(Example.Stage(assemblies), BuildOptions.InstallInBuildFolder);

			var platform = Path.Combine(project, "build", "N3DS");
			Assert.True(File.Exists(Path.Combine(platform, "Media", "Data", "Raw", "level.txt")));
			Assert.True(File.Exists(Path.Combine(platform, "Media", "Data", "Resources", "unity default resources")));
			Assert.Contains("// System.Void UnityEngine.EngineLoop::Reset()", File.ReadAllText(Path.Combine(platform, "Native", "UnityEngine.cpp")));
			Assert.Contains("// System.Void UnityEditor.EditorApplication::OpenProject(System.String)", File.ReadAllText(Path.Combine(platform, "Native", "UnityEditor.cpp")));
			var stub = Path.Combine(platform, "Native", "DeviceEntryStub.cpp");
			Assert.Contains("GyroscopeReader.h", File.ReadAllText(stub));
			Assert.Contains("\treturn new N3DS::GyroscopeReaderInternal(pAccReader);", File.ReadAllText(stub));
			Assert.Contains(" return NULL;", File.ReadAllText(stub));
			// One md5 file per assembly and one for the project settings are the keys the cache
			// compares on the next build.
			Assert.True(File.Exists(Path.Combine(project, "il2cppAssembly", "UnityEngine.md5")));
			Assert.True(File.Exists(Path.Combine(project, "il2cppAssembly", "UnityEditor.md5")));
			Assert.True(File.Exists(Path.Combine(project, "il2cppAssembly", "ProjectSettings__ProjectSettings.bin.md5")));

			// The same assemblies and settings again: the caches hold, so the native code comes back from il2cppNative.
			File.WriteAllText(Path.Combine(project, "il2cppNative", "cached.cpp"), "");
			Example.PostProcess(Example.Stage(assemblies), BuildOptions.InstallInBuildFolder);
			Assert.True(File.Exists(Path.Combine(platform, "Native", "cached.cpp")));

			// A changed setting is a cache miss: IL2CPP runs again with the new stub.
			editor.FindPropertyAssert("n3dsEnableGyroscope").boolValue = false;
			Example.PostProcess(Example.Stage(assemblies), BuildOptions.InstallInBuildFolder);
			Assert.False(File.Exists(Path.Combine(platform, "Native", "cached.cpp")));
			Assert.DoesNotContain("GyroscopeReaderInternal", File.ReadAllText(stub));

			// A new assembly that IL2CPP fails on: the build fails, and so does the same build again, not taken from the cache.
			File.WriteAllText(Path.Combine(project, "Broken.dll"), "not an assembly");
			// Broken.dll is not a valid assembly, so every build that includes it must fail.
			var broken = assemblies.Append(Path.Combine(project, "Broken.dll")).ToArray();
			Assert.ThrowsAny<Exception>(() => Example.PostProcess(Example.Stage(broken), BuildOptions.InstallInBuildFolder));
			// The second run fails too, which shows a failed build left nothing in the cache to
			// reuse.
			Assert.ThrowsAny<Exception>(() => Example.PostProcess(Example.Stage(broken), BuildOptions.InstallInBuildFolder));

			// The build writes its link error to the console, so output is captured here and
			// restored in finally even when the assert throws.
			var log = new StringWriter();
			var previous = Console.Out;
			Console.SetOut(log);
			// Points the ARM compiler at project/armcc, which this test never creates.
			Environment.SetEnvironmentVariable("ARMCC5BIN", Path.Combine(project, "armcc"));
			try
			{
				// BuildOptions.None goes on to linking, which InstallInBuildFolder builds above
				// did not reach.
				Assert.ThrowsAny<Exception>(() => Example.PostProcess(Example.Stage(assemblies), BuildOptions.None));
			}
			finally
			{
				Console.SetOut(previous);
			}
			Assert.Contains("Error: Unable to link .axf file", log.ToString());
		}

		[Fact]
		public void SpanIdStoreKeepsTheSavedState()
		{
			// Saving through one store and loading through a new one tests whether the state
			// outlives the store instance.
			var store = new ScriptableSingletonSpanIdStore();
			var state = new SpanIdReloadState { inFlightSpan = new SpanIdEntry { spanKey = "run", spanId = "a1", iteration = 2 } };
			state.iterationCounters.Add(new IterationEntry { spanKey = "run", count = 3 });
			store.Save(state);
			var loaded = new ScriptableSingletonSpanIdStore().Load();
			// Assert.Same shows the load returns the very object saved, not a copy, so later
			// changes to state would show in loaded too.
			Assert.Same(state, loaded);
			Assert.Equal("a1", loaded.inFlightSpan.spanId);
			Assert.Equal(3, loaded.iterationCounters.Single().count);
		}
	}
}
