// Stand-in for the editor's player settings, serialized properties and immediate-mode GUI (a host that is not rebuilt):
// the settings live in one store that both the settings screen and PlayerSettings read, kept in the open project's
// ProjectSettings/ProjectSettings.asset; the GUI draws nothing and writes each field it would draw (label and value)
// to EditorGUILayout.drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityEngine
{
	public class GUIContent
	{
		public string text;
		public string tooltip;

		public GUIContent(string text, string tooltip = null)
		{
			this.text = text;
			this.tooltip = tooltip;
		}
	}

	public static class GUI
	{
		/// <summary>
		/// Nothing in this stub sets this flag, while in Unity a GUI control sets it when the user
		/// changes a value, so here it only holds what callers assign.
		/// </summary>
		public static bool changed { get; set; }
	}

	public static class GUILayout
	{
		public static void Label(string text) => UnityEditor.EditorGUILayout.drawn.Add(text);
	}
}

namespace UnityEditor
{
	public sealed class PlayerSettings
	{
		// The stored player settings, by serialized name, with their defaults.
		internal static readonly Dictionary<string, object> store = Defaults();

		// The open project's settings file: a "name: value" line for each int, bool and string setting.
		static string settingsFile;

		// Reads the settings file over the defaults.
		internal static void Load(string file)
		{
			settingsFile = file;
			store.Clear();
			foreach (var pair in Defaults())
				store[pair.Key] = pair.Value;
			foreach (var line in File.Exists(file) ? File.ReadAllLines(file) : new string[0])
			{
				var colon = line.IndexOf(": ");
				if (colon < 0)
					continue;
				var name = line.Substring(0, colon);
				var text = line.Substring(colon + 2);
				store.TryGetValue(name, out var value);
				store[name] = value is int ? int.Parse(text) : value is bool ? bool.Parse(text) : text;
			}
		}

		// Stores a setting and writes the settings file again.
		internal static void Set(string name, object value)
		{
			store[name] = value;
			if (settingsFile != null)
				File.WriteAllLines(settingsFile, store.Where(p => p.Value is int || p.Value is bool || p.Value is string).Select(p => p.Key + ": " + p.Value));
		}

		static Dictionary<string, object> Defaults()
		{
			var ints = new Dictionary<string, int>
			{
				{ "n3dsStereoViewType", 1 }, { "n3dsStereoSliderOffMode", 0 }, { "n3dsVSyncType", 0 }, { "n3dsRomFSMaxFiles", 32 }, { "n3dsRomFSMaxDirs", 32 },
				{ "n3dsSaveDataMaxFiles", 32 }, { "n3dsSaveDataMaxDirs", 32 }, { "n3dsExtSaveDataMaxFiles", 32 }, { "n3dsExtSaveDataMaxDirs", 32 },
				{ "n3dsStackSizeK", 64 }, { "n3dsDeviceMemory", 124 }, { "n3dsOldDeviceMemory", 64 }, { "n3dsReservedVram", 0 }, { "n3dsInitialManagedHeapSize", 4096 },
				{ "n3dsVboSize", 512 }, { "n3dsGcPriority", 0 }, { "n3dsAllocJobsNumBuckets", 8 }, { "n3dsAllocJobsBucketSize", 64 }, { "n3dsMaxSessions", 0 },
				{ "n3dsSocketMemK", 512 }, { "n3dsMicrophonePolicy", 0 }, { "n3dsFmodLibrary", 0 }, { "n3dsMobiclipLibType", 0 }, { "n3dsTargetPlatform", 1 },
				{ "n3dsBuildCategory", 0 }, { "n3dsOrcsDumpButton", 0 }, { "n3dsRegion", 1 }, { "n3dsMediaSize", 0 }, { "n3dsSaveDataSize", 0 }, { "n3dsLogoStyle", 3 }
			};
			var bools = new[] { "disableDepthAndStencilBuffers", "n3dsEnableSharedListOpt", "n3dsRomFSUseCache", "n3dsUseSaveData", "n3dsUseExtSaveData", "n3dsAllowDirectSDMC",
				"n3dsIsRatingRequired", "n3dsCompressStaticMem", "n3dsIsProfilerDisabled", "n3dsEnableGyroscope", "n3dsEnableExtraPad", "n3dsEnableCamera", "n3dsEnableNex",
				"n3dsEnablePia", "n3dsEnableAmiibo", "n3dsEnableMiiverse", "n3dsEnableFaceTracking", "n3dsEnableSaveDataBackup", "n3dsEnableAutoSave", "n3dsEnableAutoBoot",
				"n3dsDiscloseManual", "n3dsIsEulaRequired" };
			var strings = new[] { "n3dsExtSaveDataNumber", "n3dsStreetPassId", "n3dsTitle", "n3dsProductCode", "n3dsApplicationId", "n3dsDemoIndex", "n3dsNetLibKey", "n3dsLargeAppKey" }
				.Concat(Enumerable.Range(0, 12).SelectMany(i => new[] { "n3dsLongNamesLine1_" + i, "n3dsLongNamesLine2_" + i, "n3dsShortNames_" + i, "n3dsPublisherNames_" + i }))
				.Concat(Enumerable.Range(0, 4).Select(i => "n3dsRatingsString_" + i));
			var values = new Dictionary<string, object> { { "n3dsManualFile", null }, { "n3dsCfaFiles", new Object[0] } };
			foreach (var pair in ints.Concat(Enumerable.Range(0, 9).Select(i => new KeyValuePair<string, int>("n3dsRatingsInt_" + i, 1))))
				values[pair.Key] = pair.Value;
			foreach (var name in bools)
				values[name] = false;
			foreach (var name in strings)
				values[name] = "";
			values["n3dsExtSaveDataNumber"] = "00";
			return values;
		}

		static T Get<T>(string name) => (T)store[name];

		public static class N3DS
		{
			public enum RatingCategoryInt { CERO, ESRB, PEGI_GEN, PEGI_PRT, PEGI_BBFC, PEGI_NZ, USK, GRB_KOR, GRB_TWN }
			public enum RatingCategoryString { GRB_CHN_CARD_1, GRB_CHN_CARD_2, GRB_CHN_DISC_1, GRB_CHN_DISC_2 }
			public enum Region { JPN = 1, USA, EU_AUS, CHN, KOR, TWN_HKG, ALL }
			public enum TargetPlatform { Old3DS = 1, New3DS = 2, New3DS_Old3DS = 3, Old3DS_Large = 5, New3DS_Old3DS_Large = 7 }
			public enum StereoViewType { Enabled = 1, Enabled_Max3DS = 2, Disabled = 3 }
			public enum MobiclipLibType { None, Fast, Small }
			public enum BuildCategory { Production = 0, Demo = 2 }
			public enum MediaSize { _128MiB, _256MiB, _512MiB, _1GiB, _2GiB }
			public enum SaveDataSize { _0Bytes, _128KiB, _512KiB, _1MiB }
			public enum LogoStyle { Nintendo, DistributedByNintendo, Chinese, Licensed }
			public enum FMODLibrary { Slim, Fat }
			public enum FmodLibType { HardwareOnly, Full }
			public enum MicrophonePolicy { AutoOff, AutoBestEffort, AlwaysOn }
			public enum VSyncType { DoubleBuffer, TripleBuffer, Runtime }
			public enum StereoSliderOffMode { FreezeOneEye, KeepDrawingBothEyes }

			public static bool enableGyroscope => Get<bool>("n3dsEnableGyroscope");
			public static bool enableExtraPad => Get<bool>("n3dsEnableExtraPad");
			public static bool enableCamera => Get<bool>("n3dsEnableCamera");
			public static bool enableNex => Get<bool>("n3dsEnableNex");
			public static bool enablePia => Get<bool>("n3dsEnablePia");
			public static bool enableAmiibo => Get<bool>("n3dsEnableAmiibo");
			public static bool enableMiiverse => Get<bool>("n3dsEnableMiiverse");
			public static bool enableFaceTracking => Get<bool>("n3dsEnableFaceTracking");
			public static bool enableAutoSave => Get<bool>("n3dsEnableAutoSave");
			public static bool enableAutoBoot => Get<bool>("n3dsEnableAutoBoot");
			public static bool enableSaveDataBackup => Get<bool>("n3dsEnableSaveDataBackup");
			public static bool useSaveData => Get<bool>("n3dsUseSaveData");
			public static bool useExtSaveData => Get<bool>("n3dsUseExtSaveData");
			public static bool allowDirectSDMC => Get<bool>("n3dsAllowDirectSDMC");
			public static bool isEulaRequired => Get<bool>("n3dsIsEulaRequired");
			public static bool isRatingRequired => Get<bool>("n3dsIsRatingRequired");
			public static int stereoViewType => Get<int>("n3dsStereoViewType");
			public static int mobiclipLibType => Get<int>("n3dsMobiclipLibType");
			public static int buildCategory => Get<int>("n3dsBuildCategory");
			public static int stackSizeK => Get<int>("n3dsStackSizeK");
			public static string extSaveDataNumber => Get<string>("n3dsExtSaveDataNumber");
			public static string title => Get<string>("n3dsTitle");
			public static string applicationId => Get<string>("n3dsApplicationId");
			public static string streetPassId => Get<string>("n3dsStreetPassId");
			public static string productCode => Get<string>("n3dsProductCode");
			public static string demoIndex => Get<string>("n3dsDemoIndex");
			public static Region region => (Region)Get<int>("n3dsRegion");
			public static TargetPlatform targetPlatform => (TargetPlatform)Get<int>("n3dsTargetPlatform");
			public static MediaSize mediaSize => (MediaSize)Get<int>("n3dsMediaSize");
			public static LogoStyle logoStyle => (LogoStyle)Get<int>("n3dsLogoStyle");
			public static SaveDataSize saveDataSize => (SaveDataSize)Get<int>("n3dsSaveDataSize");
			public static FMODLibrary fmodLibrary => (FMODLibrary)Get<int>("n3dsFmodLibrary");

			public static int GetRatingInt(int category) => Get<int>("n3dsRatingsInt_" + category);
			public static string GetRatingString(int category) => Get<string>("n3dsRatingsString_" + category);
			public static string GetLongNameLine1(int language) => Get<string>("n3dsLongNamesLine1_" + language);
			public static string GetLongNameLine2(int language) => Get<string>("n3dsLongNamesLine2_" + language);
			public static string GetShortName(int language) => Get<string>("n3dsShortNames_" + language);
			public static string GetPublisherName(int language) => Get<string>("n3dsPublisherNames_" + language);
			public static Object[] GetCfaFiles() => Get<Object[]>("n3dsCfaFiles");
			public static Object GetManualFile() => Get<Object>("n3dsManualFile");
			public static bool GetIfDiscloseManual() => Get<bool>("n3dsDiscloseManual");
		}
	}

	// A stored setting, read and written by its serialized name.
	public class SerializedProperty
	{
		public readonly string name;

		internal SerializedProperty(string name)
		{
			this.name = name;
		}

		/// <summary>
		/// Setting a value stores it and rewrites the settings file at once, while in Unity a
		/// change to a serialized property takes effect only after ApplyModifiedProperties on its
		/// serialized object.
		/// </summary>
		public object value { get { return PlayerSettings.store[name]; } set { PlayerSettings.Set(name, value); } }
		public int intValue { get { return (int)value; } set { this.value = value; } }
		public string stringValue { get { return (string)value; } set { this.value = value; } }
		public bool boolValue { get { return (bool)value; } set { this.value = value; } }
	}

	public static class EditorApplication
	{
		// The project becomes the current directory and its player settings are read.
		public static void OpenProject(string projectPath)
		{
			// Unity opens the project in a new editor session, while this stub only changes the
			// current directory and reloads the player settings in the running process.
			Directory.SetCurrentDirectory(projectPath);
			PlayerSettings.Load(Path.Combine(projectPath, "ProjectSettings", "ProjectSettings.asset"));
		}
	}

	public class PlayerSettingsEditor
	{
		public SerializedProperty FindPropertyAssert(string name)
		{
			if (!PlayerSettings.store.ContainsKey(name))
				throw new ArgumentException("Player setting not found: " + name);
			return new SerializedProperty(name);
		}
	}

	public class GUIStyle
	{
	}

	public static class EditorStyles
	{
		public static GUIStyle boldLabel { get; } = new GUIStyle();
	}

	public static class EditorGUIUtility
	{
		/// <summary>
		/// The whole string becomes the label text, while Unity's TextContent also splits a tooltip
		/// off after a '|' character.
		/// </summary>
		public static GUIContent TextContent(string text) => new GUIContent(text);
	}

	public static class EditorGUILayout
	{
		// What the screen would draw, a line a field.
		public static readonly List<string> drawn = new List<string>();

		public static void Space() => drawn.Add("");
		public static void LabelField(string label) => drawn.Add(label);
		/// <summary>
		/// The style is not applied: the label is only wrapped in brackets in drawn.
		/// </summary>
		public static void LabelField(string label, GUIStyle style) => drawn.Add("[" + label + "]");

		/// <summary>
		/// This returns nothing and ignores includeChildren, while Unity's PropertyField returns a
		/// bool and draws child properties when asked.
		/// </summary>
		public static void PropertyField(SerializedProperty property, GUIContent label, bool includeChildren = false)
		{
			var value = property.value is Object[] items ? string.Join(", ", items.Select(i => i.name)) : property.value;
			drawn.Add(label.text + ": " + value);
		}

		/// <summary>
		/// No input is read, so the stored value comes back unchanged, while in Unity the user
		/// could pick another option. A value that no option lists is drawn as its number instead
		/// of a name.
		/// </summary>
		public static int IntPopup(SerializedProperty property, GUIContent[] displayedOptions, int[] optionValues, GUIContent label)
		{
			var index = Array.IndexOf(optionValues, property.intValue);
			drawn.Add(label.text + ": " + (index < 0 ? property.intValue.ToString() : displayedOptions[index].text));
			return property.intValue;
		}
	}
}

namespace UnityEditor.Modules
{
	public class DefaultPlayerSettingsEditorExtension
	{
		public virtual void OnEnable(PlayerSettingsEditor settingsEditor) { }
		public virtual bool HasResolutionSection() => false;
		public virtual void IconSectionGUI() { }
		public virtual void ResolutionSectionGUI(float h, float midWidth, float maxWidth) { }
		public virtual void ConfigurationSectionGUI() { }
		public virtual void PublishSectionGUI(float h, float kLabelFloatMinW, float kLabelFloatMaxW) { }
		public virtual bool SupportsOrientation() => true;
		public virtual void SplashSectionGUI() { }
	}
}
