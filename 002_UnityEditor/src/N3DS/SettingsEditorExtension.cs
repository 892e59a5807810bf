/*
 * Adds the 3DS panels to the player settings inspector. OnEnable looks up each serialized setting
 * by name and caches it in a SerializedProperty field, and every section method after it draws
 * from those cached fields, so OnEnable must run first. Most settings appear as popups built from
 * a pair of arrays: one holds the labels and one holds the stored integers. The publish section
 * reads the selected region, looks up its RegionData entry, and then draws per-language name
 * fields and rating popups; the RatingDesc tables for those popups are built once in the static
 * constructor. Two sections also read or write the disk: one reports which banner source exists,
 * and the other creates a folder once a non-zero StreetPass ID is entered.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEditor.Modules;

namespace UnityEditor.N3DS
{
	/// <summary>
	/// Overrides the default extension's section hooks for this platform. The static tables below
	/// are shared by every instance and are read both by the drawing methods and by the two public
	/// static lookups at the end of the class.
	/// </summary>
	class SettingsEditorExtension : DefaultPlayerSettingsEditorExtension
	{
		/// <summary>
		/// The order of these values matters. Each value's integer indexes languageNames and the
		/// four per-language property arrays, and Max (12) sets the size of those arrays. A new
		/// language must therefore go before Max, with a matching languageNames entry and
		/// serialized properties for the next index suffix.
		/// </summary>
		public enum Language
		{
			English,
			French,
			German,
			Italian,
			Spanish,
			Dutch,
			Portuguese,
			Russian,
			ChineseSimplified,
			ChineseTraditional,
			Japanese,
			Korean,
			Max
		};


		/// <summary>
		/// Pairs a heading name with a short code. LanguageSectionGUI uses full in its section
		/// headings.
		/// </summary>
		public struct LanguageName
		{
			public string full;
			public string abbreviated;

			public LanguageName( string full, string abbreviated) {
				this.full = full;
				this.abbreviated = abbreviated;
			}
		};


		/// <summary>
		/// Indexed by (int)Language, so the entries must follow the enum order. For example,
		/// Language.Japanese is 10 and selects "Japanese"/"JP".
		/// </summary>
		public static readonly LanguageName[] languageNames = new LanguageName[]
		{
			new LanguageName("English", "EN"),
			new LanguageName("French", "FR"),
			new LanguageName("German", "GE"),
			new LanguageName("Italian", "IT"),
			new LanguageName("Spanish", "SP"),
			new LanguageName("Dutch", "DU"),
			new LanguageName("Portuguese", "PO"),
			new LanguageName("Russian", "RU"),
			new LanguageName("Chinese-Simplified", "CN"),
			new LanguageName("Chinese-Traditional", "TW"),
			new LanguageName("Japanese", "JP"),
			new LanguageName("Korean", "KR")
		};


		/// <summary>
		/// Holds the per-region choices of which languages get name fields and which rating
		/// categories are drawn. A language array left out of an initializer stays null, and
		/// PublishSectionGUI skips it. The two rating arrays must not be null; they are left empty
		/// when unused, because the loops that read them do not check for null.
		/// </summary>
		public struct RegionData
		{
			public Language[] requiredLanguages;
			public Language[] standardLanguages;
			public Language[] optionalLanguages;
			public PlayerSettings.N3DS.RatingCategoryInt[] ratingCategoriesInt;
			public PlayerSettings.N3DS.RatingCategoryString[] ratingCategoriesString;
		};

		/// <summary>
		/// Equals 12, the number of languages declared before Max.
		/// </summary>
		const int num3dsLanguages = (int)Language.Max;
		/// <summary>
		/// Must be greater than every RatingCategoryInt value, because those values index
		/// ratingDescriptions and m_N3dsRatingsInt. The static constructor fills all nine slots.
		/// </summary>
		const int num3dsRatingCategoriesInt = 9;
		/// <summary>
		/// Must be greater than every RatingCategoryString value, because those values index
		/// m_N3dsRatingsString. Only the four China categories use it.
		/// </summary>
		const int num3dsRatingCategoriesString = 4;

		/// <summary>
		/// Stores one rating category's popup choices as three parallel arrays. At each position it
		/// holds the label shown, the integer written to the serialized setting, and the string
		/// returned by BsfFileValues.
		/// </summary>
		public class RatingDesc
		{
			GUIContent[] displayNames;
			int[] intValues;
			string[] bsfFileValue;

			/// <summary>
			/// Takes alternating value and label strings. Length / 2 rounds down, so a trailing
			/// unpaired string is ignored. Each stored integer is its position plus one, so 0
			/// matches no choice. In the CERO table, "12" is the second pair and is stored as 2,
			/// and "Pending" is stored as 6.
			/// </summary>
			public RatingDesc(string[] bsfValue_uiName_pairs)
			{
				int num = bsfValue_uiName_pairs.Length / 2;

				displayNames = new GUIContent[num];
				intValues = new int[num];
				bsfFileValue = new string[num];

				// j moves two strings per iteration: the value first, then its label.
				int j = 0;
				for (int i=0; i<num; i++)
				{
					bsfFileValue[i] = bsfValue_uiName_pairs[j++];
					displayNames[i] = new GUIContent(bsfValue_uiName_pairs[j++]);
					intValues[i] = i+1;
				}
			}

			public GUIContent[] DisplayNames { get { return displayNames; } }
			public int[] IntValues { get { return intValues; } }
			/// <summary>
			/// Returns the internal array itself, not a copy, so a caller that writes into it
			/// changes the shared table.
			/// </summary>
			public string[] BsfFileValues { get { return bsfFileValue; } }
		};

		/// <summary>
		/// Entries are matched to region values by position, because GetRegionData reads
		/// regionData[region - 1]. Value 1 reads this first (Japan) entry, and value 7 reads the
		/// last, debug-only entry. The order must stay in step with kRegions and kRegionValues.
		/// </summary>
		static RegionData[] regionData = new RegionData[]
		{
			// JPN
			new RegionData {
				// Japan has two required languages and no standardLanguages, so that field stays
				// null and PublishSectionGUI draws no Recommended group for this region.
				requiredLanguages = new Language[] {
					Language.Japanese,
					Language.English
				},

				ratingCategoriesInt = new PlayerSettings.N3DS.RatingCategoryInt[] {
					PlayerSettings.N3DS.RatingCategoryInt.CERO,
				},
				ratingCategoriesString = new PlayerSettings.N3DS.RatingCategoryString[] {
				}
			},

			// USA
			new RegionData {
				requiredLanguages = new Language[] {
					Language.English
				},
				standardLanguages = new Language[] {
					Language.French,
					Language.Spanish,
					Language.Portuguese
				},

				ratingCategoriesInt = new PlayerSettings.N3DS.RatingCategoryInt[] {
					PlayerSettings.N3DS.RatingCategoryInt.ESRB,
				},
				ratingCategoriesString = new PlayerSettings.N3DS.RatingCategoryString[] {
				}
			},

			// EU/AUS
			new RegionData {
				requiredLanguages = new Language[] {
					Language.English
				},
				standardLanguages = new Language[] {
					Language.French,
					Language.German,
					Language.Italian,
					Language.Spanish,
					Language.Dutch,
					Language.Portuguese,
					Language.Russian
				},

				ratingCategoriesInt = new PlayerSettings.N3DS.RatingCategoryInt[] {
					PlayerSettings.N3DS.RatingCategoryInt.PEGI_GEN,
					PlayerSettings.N3DS.RatingCategoryInt.PEGI_PRT,
					PlayerSettings.N3DS.RatingCategoryInt.PEGI_BBFC,
					PlayerSettings.N3DS.RatingCategoryInt.PEGI_NZ,
					PlayerSettings.N3DS.RatingCategoryInt.USK
				},
				ratingCategoriesString = new PlayerSettings.N3DS.RatingCategoryString[] {
				}
			},

			// CHN
			new RegionData {
				requiredLanguages = new Language[] {
					Language.ChineseSimplified,
					Language.English
				},

				ratingCategoriesInt = new PlayerSettings.N3DS.RatingCategoryInt[] {
				},
				ratingCategoriesString = new PlayerSettings.N3DS.RatingCategoryString[] {
					PlayerSettings.N3DS.RatingCategoryString.GRB_CHN_CARD_1,
					PlayerSettings.N3DS.RatingCategoryString.GRB_CHN_CARD_2,
					PlayerSettings.N3DS.RatingCategoryString.GRB_CHN_DISC_1,
					PlayerSettings.N3DS.RatingCategoryString.GRB_CHN_DISC_2,
				}
			},


			// KOR
			new RegionData {
				requiredLanguages = new Language[] {
					Language.Korean,
					Language.English
				},

				ratingCategoriesInt = new PlayerSettings.N3DS.RatingCategoryInt[] {
					PlayerSettings.N3DS.RatingCategoryInt.GRB_KOR,
				},
				ratingCategoriesString = new PlayerSettings.N3DS.RatingCategoryString[] {
				}
			},


			// TWN/HKG
			new RegionData {
				requiredLanguages = new Language[] {
					Language.ChineseTraditional,
					Language.English
				},

				ratingCategoriesInt = new PlayerSettings.N3DS.RatingCategoryInt[] {
					PlayerSettings.N3DS.RatingCategoryInt.GRB_TWN,
				},
				ratingCategoriesString = new PlayerSettings.N3DS.RatingCategoryString[] {
				}
			},


			// ALL (debug only)
			new RegionData {
				requiredLanguages = new Language[] {
					Language.English
				},

				ratingCategoriesInt = new PlayerSettings.N3DS.RatingCategoryInt[] {
				},
				ratingCategoriesString = new PlayerSettings.N3DS.RatingCategoryString[] {
				}
			}
		};


		/// <summary>
		/// Indexed by (int)RatingCategoryInt. C# runs the static field initializers before the
		/// static constructor body, so this array already exists when the constructor fills its
		/// slots.
		/// </summary>
		static RatingDesc[] ratingDescriptions = new RatingDesc[num3dsRatingCategoriesInt];
		/// <summary>
		/// Runs once, before the class is first used. Each table lists value and label pairs in
		/// display order, with "Pending" last. If a category used by a region had no table, its
		/// slot would stay null and PublishSectionGUI would throw when it read desc.DisplayNames.
		/// </summary>
		static SettingsEditorExtension() {
			// Six pairs, so the popup stores 1 through 6 and "Pending" is 6.
			ratingDescriptions[(int)PlayerSettings.N3DS.RatingCategoryInt.CERO] = new RatingDesc(new string[]
			{
				"0",  "A (all ages)",
				"12", "B (age 12 and up)",
				"15", "C (age 15 and up)",
				"17", "D (age 17 and up)",
				"18", "Z (age 18 and up)",
				"Pending", "Under review"
			});
			// The first pair stores 1, even though its value string is "3"; stored integers are
			// positions, not ages.
			ratingDescriptions[(int)PlayerSettings.N3DS.RatingCategoryInt.ESRB] = new RatingDesc(new string[]
			{
				"3",  "EARLY CHILDHOOD (all ages)",
				"6",  "EVERYONE (age 6 and up)",
				"10", "EVERYONE10+ (age 10 and up)",
				"13", "TEEN (age 13 and up)",
				"17", "MATURE (age 17 and up)",
				"Pending", "Under review"
			});
			ratingDescriptions[(int)PlayerSettings.N3DS.RatingCategoryInt.PEGI_GEN] = new RatingDesc(new string[]
			{
				"0",  "No age restriction",
				"6",  "Age 6 and up",
				"12", "Age 12 and up",
				"16", "Age 16 and up",
				"18", "Inappropriate for minors",
				"Pending", "Under review"
			});
			ratingDescriptions[(int)PlayerSettings.N3DS.RatingCategoryInt.PEGI_PRT] = new RatingDesc(new string[]
			{
				"3",  "Age 3 and up",
				"7",  "Age 7 and up",
				"12", "Age 12 and up",
				"16", "Age 16 and up",
				"18", "Age 18 and up",
				"Pending", "Under review"
			});
			ratingDescriptions[(int)PlayerSettings.N3DS.RatingCategoryInt.PEGI_BBFC] = new RatingDesc(new string[]
			{
				"4",  "Age 4 and up",
				"6",  "Age 6 and up",
				"12", "Age 12 and up",
				"16", "Age 16 and up",
				"18", "Age 18 and up",
				"Pending", "Under review"
			});
			// Nine pairs, the longest table, so stored values run from 1 to 9 with "Pending" at 9.
			// For example, "12" is the fifth pair and is stored as 5.
			ratingDescriptions[(int)PlayerSettings.N3DS.RatingCategoryInt.PEGI_NZ] = new RatingDesc(new string[]
			{
				"3",  "Age 3 and up",
				"4",  "U, Uc (age 4 and up)",
				"7",  "Age 7 and up",
				"8",  "PG (age 8 and up)",
				"12", "Age 12 and up",
				"15", "Age 15 and up",
				"16", "Age 16 and up",
				"18", "Age 18 and up",
				"Pending", "Under review"
			});
			ratingDescriptions[(int)PlayerSettings.N3DS.RatingCategoryInt.USK] = new RatingDesc(new string[]
			{
				"0",  "G (General)",
				"7",  "PG (Parental guidance)",
				"14", "M (Adults)",
				"15", "MA15+ (age 15 and up)",
				"18", "R18+ (age 18 and up)",
				"Pending", "Under review"
			});
			// Only five pairs, so "Pending" is stored as 5 here, not 6 as in most of the other
			// tables.
			ratingDescriptions[(int)PlayerSettings.N3DS.RatingCategoryInt.GRB_KOR] = new RatingDesc(new string[]
			{
				"0",  "All ages",
				"12", "Age 12 and up",
				"15", "Age 15 and up",
				"18", "Not for minors",
				"Pending", "Under review"
			});
			ratingDescriptions[(int)PlayerSettings.N3DS.RatingCategoryInt.GRB_TWN] = new RatingDesc(new string[]
			{
				"0",  "General (all ages)",
				"6",  "Protect (ages 6 and up)",
				"12", "Counsel 12 (ages 12 and up)",
				"15", "Counsel 15 (ages 15 and up)",
				"18", "Restrict (ages 18 and up)",
				"Pending", "Under review"
			});
		}


		/// <summary>
		/// Each label array in this class pairs with the value array that follows it. IntPopup
		/// shows label i and stores value i, so the two arrays must keep the same length and order.
		/// </summary>
		static GUIContent[] kBuildCategories = new GUIContent[]
		{
			new GUIContent("Application"),
			new GUIContent("Demo"),
		};

		/// <summary>
		/// "Application" stores BuildCategory.Production. PublishSectionGUI shows the demo index
		/// only for Demo.
		/// </summary>
		static int[] kBuildCategoryValues = new int[]
		{
			(int)PlayerSettings.N3DS.BuildCategory.Production,
			(int)PlayerSettings.N3DS.BuildCategory.Demo,
		};


		static GUIContent[] kFmodLibraries = new GUIContent[]
		{
			new GUIContent("Hardware only (GCADPCM)"),
			new GUIContent("Include software codecs"),
		};

		/// <summary>
		/// The popup stores the FmodLibType enum integer, not the label's position.
		/// </summary>
		static int[] kFmodLibraryValues = new int[]
		{
			(int)PlayerSettings.N3DS.FmodLibType.HardwareOnly,
			(int)PlayerSettings.N3DS.FmodLibType.Full,
		};


		static GUIContent[] kMobiclipLibraries = new GUIContent[]
		{
			new GUIContent ("None"),
			new GUIContent ("Fast"),
			new GUIContent ("Small"),
		};

		static int[] kMobiclipLibraryValues = new int[]
		{
			(int)PlayerSettings.N3DS.MobiclipLibType.None,
			(int)PlayerSettings.N3DS.MobiclipLibType.Fast,
			(int)PlayerSettings.N3DS.MobiclipLibType.Small,
		};


		/// <summary>
		/// Note the mapping: the label "Manually Enabled" stores MicrophonePolicy.AutoOff.
		/// </summary>
		static GUIContent[] kMicrophonePolicies = new GUIContent[]
		{
			new GUIContent("Manually Enabled"),
			new GUIContent("Auto (Best Effort)"),
			new GUIContent("Always On"),
		};

		static int[] kMicrophonePolicyValues = new int[]
		{
			(int)PlayerSettings.N3DS.MicrophonePolicy.AutoOff,
			(int)PlayerSettings.N3DS.MicrophonePolicy.AutoBestEffort,
			(int)PlayerSettings.N3DS.MicrophonePolicy.AlwaysOn,
		};


		static GUIContent[] kVSyncTypes = new GUIContent[]
		{
			new GUIContent("Double Buffered"),
			new GUIContent("Triple Buffered"),
			new GUIContent("Runtime Select"),
		};

		static int[] kVSyncTypeValues = new int[]
		{
			(int)PlayerSettings.N3DS.VSyncType.DoubleBuffer,
			(int)PlayerSettings.N3DS.VSyncType.TripleBuffer,
			(int)PlayerSettings.N3DS.VSyncType.Runtime,
		};


		static GUIContent[] kStereoViewTypes = new GUIContent[]
		{
			new GUIContent("Enabled"),
			new GUIContent("Enabled on New 3DS Only"),
			new GUIContent("Disabled"),
		};

		/// <summary>
		/// ResolutionSectionGUI draws the 3D-off popup only for the first two values, Enabled and
		/// Enabled_Max3DS.
		/// </summary>
		static int[] kStereoViewTypeValues = new int[]
		{
			(int)PlayerSettings.N3DS.StereoViewType.Enabled,
			(int)PlayerSettings.N3DS.StereoViewType.Enabled_Max3DS,
			(int)PlayerSettings.N3DS.StereoViewType.Disabled,
		};


		static GUIContent[] kStereoSliderOffModeTypes = new GUIContent[]
		{
			new GUIContent("Only draw one eye"),
			new GUIContent("Keep drawing both eyes"),
		};

		static int[] kStereoSliderOffModeValues = new int[]
		{
			(int)PlayerSettings.N3DS.StereoSliderOffMode.FreezeOneEye,
			(int)PlayerSettings.N3DS.StereoSliderOffMode.KeepDrawingBothEyes,
		};


		static GUIContent[] kTargetPlatforms = new GUIContent[]
		{
			new GUIContent ("Nintendo 3DS"),
			new GUIContent ("New Nintendo 3DS"),
			new GUIContent ("New + Original"),
		};

		/// <summary>
		/// The default list, which has no Large variants. PublishSectionGUI uses it when
		/// UNITY_3DS_LARGE_APP is not set.
		/// </summary>
		static int[] kTargetPlatformValues = new int[]
		{
			(int)PlayerSettings.N3DS.TargetPlatform.Old3DS,
			(int)PlayerSettings.N3DS.TargetPlatform.New3DS,
			(int)PlayerSettings.N3DS.TargetPlatform.New3DS_Old3DS,
		};


		/// <summary>
		/// A superset of kTargetPlatforms that adds Old3DS_Large and New3DS_Old3DS_Large.
		/// PublishSectionGUI offers it only when the UNITY_3DS_LARGE_APP environment variable is
		/// set.
		/// </summary>
		static GUIContent[] kTargetPlatformsSecret = new GUIContent[]
		{
			new GUIContent ("Nintendo 3DS"),
			new GUIContent ("Nintendo 3DS (Large App)"),
			new GUIContent ("New Nintendo 3DS"),
			new GUIContent ("New + Original"),
			new GUIContent ("New + Large App"),
		};

		static int[] kTargetPlatformValuesSecret = new int[]
		{
			(int)PlayerSettings.N3DS.TargetPlatform.Old3DS,
			(int)PlayerSettings.N3DS.TargetPlatform.Old3DS_Large,
			(int)PlayerSettings.N3DS.TargetPlatform.New3DS,
			(int)PlayerSettings.N3DS.TargetPlatform.New3DS_Old3DS,
			(int)PlayerSettings.N3DS.TargetPlatform.New3DS_Old3DS_Large,
		};


		/// <summary>
		/// Values run from 0 to 12 in declaration order and are stored directly as the serialized
		/// setting. kOrcsDumpButtons must list a label for each value in the same order.
		/// </summary>
		public enum OrcsDumpButton
		{
			Debug = 0,
			L,
			R,
			ZL,
			ZR,
			Up,
			Down,
			Left,
			Right,
			A,
			B,
			X,
			Y
		}


		static GUIContent[] kOrcsDumpButtons = new GUIContent[]
		{
			new GUIContent("DEBUG"),
			new GUIContent("L"),
			new GUIContent("R"),
			new GUIContent("ZL"),
			new GUIContent("ZR"),
			new GUIContent("Up"),
			new GUIContent("Down"),
			new GUIContent("Left"),
			new GUIContent("Right"),
			new GUIContent("A"),
			new GUIContent("B"),
			new GUIContent("X"),
			new GUIContent("Y"),
		};

		static int[] kOrcsDumpButtonValues = new int[]
		{
			(int)OrcsDumpButton.Debug,
			(int)OrcsDumpButton.L,
			(int)OrcsDumpButton.R,
			(int)OrcsDumpButton.ZL,
			(int)OrcsDumpButton.ZR,
			(int)OrcsDumpButton.Up,
			(int)OrcsDumpButton.Down,
			(int)OrcsDumpButton.Left,
			(int)OrcsDumpButton.Right,
			(int)OrcsDumpButton.A,
			(int)OrcsDumpButton.B,
			(int)OrcsDumpButton.X,
			(int)OrcsDumpButton.Y,
		};


		/// <summary>
		/// Listed in the same order as the regionData entries, so the label at each position
		/// describes the entry that GetRegionData returns for that region.
		/// </summary>
		static GUIContent[] kRegions = new GUIContent[]
		{
			new GUIContent("Japan"),
			new GUIContent("America"),
			new GUIContent("Europe and Australia"),
			new GUIContent("China"),
			new GUIContent("Korea"),
			new GUIContent("Taiwan and Hong Kong"),
			new GUIContent("All (debug only)"),
		};

		/// <summary>
		/// The value chosen here is passed to GetRegionData in PublishSectionGUI.
		/// </summary>
		static int[] kRegionValues = new int[]
		{
			(int)PlayerSettings.N3DS.Region.JPN,
			(int)PlayerSettings.N3DS.Region.USA,
			(int)PlayerSettings.N3DS.Region.EU_AUS,
			(int)PlayerSettings.N3DS.Region.CHN,
			(int)PlayerSettings.N3DS.Region.KOR,
			(int)PlayerSettings.N3DS.Region.TWN_HKG,
			(int)PlayerSettings.N3DS.Region.ALL,
		};


		static GUIContent[] kMediaSizes = new GUIContent[]
		{
			new GUIContent("128 MiB"),
			new GUIContent("256 MiB"),
			new GUIContent("512 MiB"),
			new GUIContent("1 GiB"),
			new GUIContent("2 GiB"),
		};

		/// <summary>
		/// The popup stores the MediaSize enum integer; the MiB and GiB text lives only in the
		/// labels.
		/// </summary>
		static int[] kMediaSizeValues = new int[]
		{
			(int)PlayerSettings.N3DS.MediaSize._128MiB,
			(int)PlayerSettings.N3DS.MediaSize._256MiB,
			(int)PlayerSettings.N3DS.MediaSize._512MiB,
			(int)PlayerSettings.N3DS.MediaSize._1GiB,
			(int)PlayerSettings.N3DS.MediaSize._2GiB,
		};


		static GUIContent[] kSaveDataSizes = new GUIContent[]
		{
			new GUIContent("0 KiB"),
			new GUIContent("128 KiB"),
			new GUIContent("512 KiB"),
			new GUIContent("1 MiB"),
		};

		/// <summary>
		/// The first value, _0Bytes, is shown as "0 KiB".
		/// </summary>
		static int[] kSaveDataSizeValues = new int[]
		{
			(int)PlayerSettings.N3DS.SaveDataSize._0Bytes,
			(int)PlayerSettings.N3DS.SaveDataSize._128KiB,
			(int)PlayerSettings.N3DS.SaveDataSize._512KiB,
			(int)PlayerSettings.N3DS.SaveDataSize._1MiB,
		};


		static GUIContent[] kLogoStyles = new GUIContent[]
		{
			new GUIContent("Nintendo 1st Party"),
			new GUIContent("Distributed by Nintendo"),
			new GUIContent("Chinese Region"),
			new GUIContent("All Other Titles"),
		};

		/// <summary>
		/// The label "All Other Titles" stores LogoStyle.Licensed.
		/// </summary>
		static int[] kLogoStyleValues = new int[]
		{
			(int)PlayerSettings.N3DS.LogoStyle.Nintendo,
			(int)PlayerSettings.N3DS.LogoStyle.DistributedByNintendo,
			(int)PlayerSettings.N3DS.LogoStyle.Chinese,
			(int)PlayerSettings.N3DS.LogoStyle.Licensed,
		};


		/// <summary>
		/// These fields are null until OnEnable binds them. Every section method reads them without
		/// a null check.
		/// </summary>
		SerializedProperty m_DisableDepthAndStencilBuffers;
		SerializedProperty m_N3dsStereoViewType;
		SerializedProperty m_N3dsStereoSliderOffMode;
		SerializedProperty m_N3dsEnableSharedListOpt;
		SerializedProperty m_N3dsVSyncType;

		SerializedProperty m_N3dsRomFSMaxFiles;
		SerializedProperty m_N3dsRomFSMaxDirs;
		SerializedProperty m_N3dsRomFSUseCache;
		SerializedProperty m_N3dsUseSaveData;
		SerializedProperty m_N3dsUseExtSaveData;
		SerializedProperty m_N3dsExtSaveDataNumber;
		SerializedProperty m_N3dsExtSaveDataMaxFiles;
		SerializedProperty m_N3dsExtSaveDataMaxDirs;
		SerializedProperty m_N3dsStreetPassId;
		SerializedProperty m_N3dsSaveDataMaxFiles;
		SerializedProperty m_N3dsSaveDataMaxDirs;
		SerializedProperty m_N3dsAllowDirectSDMC;
		SerializedProperty m_N3dsCompressStaticMem;
		SerializedProperty m_N3dsGcPriority;
		SerializedProperty m_N3dsStackSizeK;
		SerializedProperty m_N3dsDeviceMemory;
		SerializedProperty m_N3dsOldDeviceMemory;
		SerializedProperty m_N3dsReservedVram;
		SerializedProperty m_N3dsInitialManagedHeapSize;
		SerializedProperty m_N3dsVboSize;
		SerializedProperty m_N3dsSocketMemK;
		SerializedProperty m_N3dsMaxSessions;
		SerializedProperty m_N3dsMicrophonePolicy;
		SerializedProperty m_N3dsIsProfilerDisabled;
		SerializedProperty m_N3dsFmodLibrary;
		SerializedProperty m_N3dsEnableCamera;
		SerializedProperty m_N3dsEnableNex;
		SerializedProperty m_N3dsEnablePia;
		SerializedProperty m_N3dsEnableAmiibo;
		SerializedProperty m_N3dsEnableMiiverse;
		SerializedProperty m_N3dsEnableFaceTracking;
		SerializedProperty m_N3dsMobiclipLibType;
		SerializedProperty m_N3dsAllocJobsNumBuckets;
		SerializedProperty m_N3dsAllocJobsBucketSize;
		SerializedProperty m_N3dsEnableGyroscope;
		SerializedProperty m_N3dsEnableExtraPad;

		SerializedProperty m_N3dsTargetPlatform;
        /// <summary>
        /// This line and the next are indented with spaces, unlike their neighbours; their meaning
        /// is the same.
        /// </summary>
        SerializedProperty m_N3dsBuildCategory;
        SerializedProperty m_N3dsOrcsDumpButton;
		SerializedProperty m_N3dsRegion;

		SerializedProperty m_N3dsMediaSize;
		SerializedProperty m_N3dsSaveDataSize;
		SerializedProperty m_N3dsEnableSaveDataBackup;
		SerializedProperty m_N3dsEnableAutoSave;
		SerializedProperty m_N3dsEnableAutoBoot;
		SerializedProperty m_N3dsLogoStyle;

		SerializedProperty m_N3dsTitle;
		SerializedProperty m_N3dsProductCode;

		SerializedProperty m_N3dsApplicationId;
		SerializedProperty m_N3dsDemoIndex;

		SerializedProperty m_N3dsNetLibKey;
		SerializedProperty m_N3dsLargeAppKey;
		SerializedProperty m_N3dsManualFile;
		SerializedProperty m_N3dsDiscloseManual;

		SerializedProperty m_N3dsCFAFiles;

		SerializedProperty m_N3dsIsEulaRequired;

		/// <summary>
		/// One slot per Language value, bound in OnEnable to the properties n3dsLongNamesLine1_0
		/// through n3dsLongNamesLine1_11. The three arrays below are bound the same way with their
		/// own name prefixes.
		/// </summary>
		SerializedProperty[] m_N3dsLongNamesLine1 = new SerializedProperty[num3dsLanguages];
		SerializedProperty[] m_N3dsLongNamesLine2 = new SerializedProperty[num3dsLanguages];
		SerializedProperty[] m_N3dsShortNames = new SerializedProperty[num3dsLanguages];
		SerializedProperty[] m_N3dsPublisherNames = new SerializedProperty[num3dsLanguages];
		/// <summary>
		/// Drawn in the Ratings group for every region, even one that lists no rating categories.
		/// </summary>
		SerializedProperty m_N3dsIsRatingRequired;
		/// <summary>
		/// Indexed by (int)RatingCategoryInt and bound to n3dsRatingsInt_0 through
		/// n3dsRatingsInt_8.
		/// </summary>
		SerializedProperty[] m_N3dsRatingsInt = new SerializedProperty[num3dsRatingCategoriesInt];
		/// <summary>
		/// Indexed by (int)RatingCategoryString and bound to n3dsRatingsString_0 through
		/// n3dsRatingsString_3.
		/// </summary>
		SerializedProperty[] m_N3dsRatingsString = new SerializedProperty[num3dsRatingCategoriesString];


		/// <summary>
		/// Binds every cached property by its serialized name through FindPropertyAssert. The
		/// string names must match the serialized player settings exactly. The grouping here
		/// loosely follows the order of the fields above, but only the names matter.
		/// </summary>
		public override void OnEnable(PlayerSettingsEditor settingsEditor)
		{
			m_DisableDepthAndStencilBuffers = settingsEditor.FindPropertyAssert("disableDepthAndStencilBuffers");
			m_N3dsStereoViewType            = settingsEditor.FindPropertyAssert("n3dsStereoViewType");
			m_N3dsStereoSliderOffMode       = settingsEditor.FindPropertyAssert("n3dsStereoSliderOffMode");
			m_N3dsEnableSharedListOpt       = settingsEditor.FindPropertyAssert("n3dsEnableSharedListOpt");
			m_N3dsVSyncType                 = settingsEditor.FindPropertyAssert("n3dsVSyncType");

			m_N3dsRomFSMaxFiles             = settingsEditor.FindPropertyAssert("n3dsRomFSMaxFiles");
			m_N3dsRomFSMaxDirs              = settingsEditor.FindPropertyAssert("n3dsRomFSMaxDirs");
			m_N3dsRomFSUseCache             = settingsEditor.FindPropertyAssert("n3dsRomFSUseCache");

			m_N3dsSaveDataMaxFiles          = settingsEditor.FindPropertyAssert("n3dsSaveDataMaxFiles");
			m_N3dsSaveDataMaxDirs           = settingsEditor.FindPropertyAssert("n3dsSaveDataMaxDirs");
			m_N3dsUseSaveData               = settingsEditor.FindPropertyAssert("n3dsUseSaveData");

			m_N3dsUseExtSaveData            = settingsEditor.FindPropertyAssert("n3dsUseExtSaveData");
			m_N3dsExtSaveDataNumber         = settingsEditor.FindPropertyAssert("n3dsExtSaveDataNumber");
			m_N3dsExtSaveDataMaxFiles       = settingsEditor.FindPropertyAssert("n3dsExtSaveDataMaxFiles");
			m_N3dsExtSaveDataMaxDirs        = settingsEditor.FindPropertyAssert("n3dsExtSaveDataMaxDirs");

			m_N3dsAllowDirectSDMC           = settingsEditor.FindPropertyAssert("n3dsAllowDirectSDMC");

			m_N3dsStreetPassId              = settingsEditor.FindPropertyAssert("n3dsStreetPassId");

			m_N3dsIsRatingRequired          = settingsEditor.FindPropertyAssert("n3dsIsRatingRequired");

			m_N3dsCompressStaticMem         = settingsEditor.FindPropertyAssert("n3dsCompressStaticMem");
			m_N3dsStackSizeK                = settingsEditor.FindPropertyAssert("n3dsStackSizeK");
			m_N3dsDeviceMemory              = settingsEditor.FindPropertyAssert("n3dsDeviceMemory");
			m_N3dsOldDeviceMemory           = settingsEditor.FindPropertyAssert("n3dsOldDeviceMemory");
			m_N3dsReservedVram              = settingsEditor.FindPropertyAssert("n3dsReservedVram");
			m_N3dsInitialManagedHeapSize    = settingsEditor.FindPropertyAssert("n3dsInitialManagedHeapSize");
			m_N3dsVboSize                   = settingsEditor.FindPropertyAssert("n3dsVboSize");

			m_N3dsGcPriority                = settingsEditor.FindPropertyAssert("n3dsGcPriority");

			m_N3dsAllocJobsNumBuckets       = settingsEditor.FindPropertyAssert("n3dsAllocJobsNumBuckets");
			m_N3dsAllocJobsBucketSize       = settingsEditor.FindPropertyAssert("n3dsAllocJobsBucketSize");

			m_N3dsMaxSessions               = settingsEditor.FindPropertyAssert("n3dsMaxSessions");
			m_N3dsSocketMemK                = settingsEditor.FindPropertyAssert("n3dsSocketMemK");

			m_N3dsMicrophonePolicy          = settingsEditor.FindPropertyAssert("n3dsMicrophonePolicy");

			m_N3dsIsProfilerDisabled        = settingsEditor.FindPropertyAssert("n3dsIsProfilerDisabled");

			m_N3dsFmodLibrary               = settingsEditor.FindPropertyAssert("n3dsFmodLibrary");

			m_N3dsEnableGyroscope           = settingsEditor.FindPropertyAssert("n3dsEnableGyroscope");
			m_N3dsEnableExtraPad            = settingsEditor.FindPropertyAssert("n3dsEnableExtraPad");

			m_N3dsEnableCamera              = settingsEditor.FindPropertyAssert("n3dsEnableCamera");
			m_N3dsEnableNex                 = settingsEditor.FindPropertyAssert("n3dsEnableNex");
			m_N3dsEnablePia                 = settingsEditor.FindPropertyAssert("n3dsEnablePia");
			m_N3dsEnableAmiibo              = settingsEditor.FindPropertyAssert("n3dsEnableAmiibo");
			m_N3dsEnableMiiverse            = settingsEditor.FindPropertyAssert("n3dsEnableMiiverse");
			m_N3dsEnableFaceTracking        = settingsEditor.FindPropertyAssert("n3dsEnableFaceTracking");

			m_N3dsMobiclipLibType           = settingsEditor.FindPropertyAssert("n3dsMobiclipLibType");

			m_N3dsTargetPlatform            = settingsEditor.FindPropertyAssert("n3dsTargetPlatform");
			m_N3dsBuildCategory             = settingsEditor.FindPropertyAssert("n3dsBuildCategory");
            m_N3dsOrcsDumpButton            = settingsEditor.FindPropertyAssert("n3dsOrcsDumpButton");
			m_N3dsRegion                    = settingsEditor.FindPropertyAssert("n3dsRegion");

			m_N3dsMediaSize                 = settingsEditor.FindPropertyAssert("n3dsMediaSize");
			m_N3dsSaveDataSize              = settingsEditor.FindPropertyAssert("n3dsSaveDataSize");
			m_N3dsEnableSaveDataBackup      = settingsEditor.FindPropertyAssert("n3dsEnableSaveDataBackup");
			m_N3dsEnableAutoSave            = settingsEditor.FindPropertyAssert("n3dsEnableAutoSave");
			m_N3dsEnableAutoBoot            = settingsEditor.FindPropertyAssert("n3dsEnableAutoBoot");
			m_N3dsLogoStyle                 = settingsEditor.FindPropertyAssert("n3dsLogoStyle");

			m_N3dsTitle                     = settingsEditor.FindPropertyAssert("n3dsTitle");
			m_N3dsProductCode               = settingsEditor.FindPropertyAssert("n3dsProductCode");

			m_N3dsApplicationId             = settingsEditor.FindPropertyAssert("n3dsApplicationId");
			m_N3dsDemoIndex                 = settingsEditor.FindPropertyAssert("n3dsDemoIndex");

			m_N3dsNetLibKey                 = settingsEditor.FindPropertyAssert("n3dsNetLibKey");
			m_N3dsLargeAppKey               = settingsEditor.FindPropertyAssert("n3dsLargeAppKey");
			m_N3dsManualFile                = settingsEditor.FindPropertyAssert("n3dsManualFile");
			m_N3dsDiscloseManual            = settingsEditor.FindPropertyAssert("n3dsDiscloseManual");

			m_N3dsCFAFiles                  = settingsEditor.FindPropertyAssert("n3dsCfaFiles");

			m_N3dsIsEulaRequired            = settingsEditor.FindPropertyAssert("n3dsIsEulaRequired");

			// The loop index is the Language integer, so for i = 3 (Italian) it binds names such
			// as "n3dsShortNames_3", and m_N3dsShortNames[3] becomes the Italian short name.
			for (int i=0; i<num3dsLanguages; ++i)
			{
				m_N3dsLongNamesLine1[i]   = settingsEditor.FindPropertyAssert("n3dsLongNamesLine1_"   + i);
				m_N3dsLongNamesLine2[i]   = settingsEditor.FindPropertyAssert("n3dsLongNamesLine2_"   + i);
				m_N3dsShortNames[i]       = settingsEditor.FindPropertyAssert("n3dsShortNames_"       + i);
				m_N3dsPublisherNames[i]   = settingsEditor.FindPropertyAssert("n3dsPublisherNames_"   + i);
			}

			// The suffix equals the RatingCategoryInt value. For example,
			// m_N3dsRatingsInt[(int)RatingCategoryInt.CERO] is the property named with CERO's
			// integer.
			for (int i=0; i<num3dsRatingCategoriesInt; ++i)
				m_N3dsRatingsInt[i]    = settingsEditor.FindPropertyAssert("n3dsRatingsInt_"    + i);

			for (int i=0; i<num3dsRatingCategoriesString; ++i)
				m_N3dsRatingsString[i] = settingsEditor.FindPropertyAssert("n3dsRatingsString_" + i);
		}


		/// <summary>
		/// Set the first time ConfigurationSectionGUI sees a non-zero StreetPass ID and has made
		/// sure its folder exists. It is never cleared, so the folder step runs at most once per
		/// editor instance, even if the ID is later removed and entered again.
		/// </summary>
		bool hadStreetPassId = false;


		public override bool HasResolutionSection()
		{
			return true;
		}


		/// <summary>
		/// Reports the banner source in priority order. If the banner folder is missing, the status
		/// stays "&lt;default&gt;". Otherwise a user file from PostProcessN3DS.TryGetUserBNR wins.
		/// Failing that, a Model subfolder gives "Created from". If none of these applies, the
		/// status again stays "&lt;default&gt;".
		/// </summary>
		public override void IconSectionGUI()
		{
			// Clears the GUI change flag before this section draws.
			GUI.changed = false;

			EditorGUILayout.Space();

			EditorGUILayout.LabelField("Banner", EditorStyles.boldLabel);
			string bannerStatus = "Using: <default>";
			string bannerSrc = PostProcessN3DS.BannerDirName;
			if (Directory.Exists(bannerSrc))
			{
				string userBanner = PostProcessN3DS.TryGetUserBNR();
				// A null result is how this method detects that no user banner exists; any other
				// string is shown as is.
				if (userBanner != null)
				{
					bannerStatus = "Using: " + userBanner;
				}
				else
				{
					// Only the presence of this subfolder decides the "Created from" status; its
					// contents are not checked.
					string modelDir = bannerSrc + Path.DirectorySeparatorChar + "Model";
					if (Directory.Exists(modelDir))
					{
						bannerStatus = "Created from: " + bannerSrc;
					}
				}
			}

			EditorGUILayout.LabelField(bannerStatus);
		}


		/// <summary>
		/// Draws depth, stereo and vsync settings. viewType is read right after the stereo popup,
		/// so a change made in the current frame shows or hides the 3D-Volume Off popup
		/// immediately. While that popup is hidden, its property keeps its stored value.
		/// </summary>
		public override void ResolutionSectionGUI(float h, float midWidth, float maxWidth)
		{
			EditorGUILayout.PropertyField(m_DisableDepthAndStencilBuffers, EditorGUIUtility.TextContent("Disable Depth/Stencil"));
			EditorGUILayout.IntPopup(m_N3dsStereoViewType, kStereoViewTypes, kStereoViewTypeValues, EditorGUIUtility.TextContent("Stereoscopic View"));
			PlayerSettings.N3DS.StereoViewType viewType = (PlayerSettings.N3DS.StereoViewType)m_N3dsStereoViewType.intValue;
			if ((viewType == PlayerSettings.N3DS.StereoViewType.Enabled) || (viewType == PlayerSettings.N3DS.StereoViewType.Enabled_Max3DS))
				EditorGUILayout.IntPopup(m_N3dsStereoSliderOffMode, kStereoSliderOffModeTypes, kStereoSliderOffModeValues, EditorGUIUtility.TextContent("3D-Volume Off"));
			EditorGUILayout.PropertyField(m_N3dsEnableSharedListOpt, EditorGUIUtility.TextContent("Enable Shared CmdList"));
			EditorGUILayout.IntPopup(m_N3dsVSyncType, kVSyncTypes, kVSyncTypeValues, EditorGUIUtility.TextContent("VSync Type"));
		}

		/// <summary>
		/// Draws runtime, memory, networking, file system and feature settings. Some fields appear
		/// only when another setting enables them; hidden fields keep their stored values.
		/// </summary>
		public override void ConfigurationSectionGUI()
		{
			EditorGUILayout.PropertyField(m_N3dsIsProfilerDisabled, EditorGUIUtility.TextContent("Disable Profiler"));
			EditorGUILayout.PropertyField(m_N3dsGcPriority, EditorGUIUtility.TextContent("GC Priority"));
			EditorGUILayout.IntPopup(m_N3dsFmodLibrary, kFmodLibraries, kFmodLibraryValues, EditorGUIUtility.TextContent("Audio Library"));
			EditorGUILayout.IntPopup(m_N3dsMicrophonePolicy, kMicrophonePolicies, kMicrophonePolicyValues, EditorGUIUtility.TextContent("Microphone Policy"));
			EditorGUILayout.IntPopup(m_N3dsOrcsDumpButton, kOrcsDumpButtons, kOrcsDumpButtonValues, EditorGUIUtility.TextContent("ORCS Dump Button"));
			EditorGUILayout.PropertyField(m_N3dsEnableAutoBoot, EditorGUIUtility.TextContent("Auto Boot"));
			EditorGUILayout.LabelField("Memory", EditorStyles.boldLabel);
			// The target platform is edited in PublishSectionGUI and read here. Old3DS and
			// Old3DS_Large show only the old-device memory field, and New3DS shows only the
			// new-device one. Any other value, such as New3DS_Old3DS, shows both fields, labelled
			// to tell them apart.
			PlayerSettings.N3DS.TargetPlatform target = (PlayerSettings.N3DS.TargetPlatform)m_N3dsTargetPlatform.intValue;
			if ((target == PlayerSettings.N3DS.TargetPlatform.Old3DS) || (target == PlayerSettings.N3DS.TargetPlatform.Old3DS_Large))
				EditorGUILayout.PropertyField(m_N3dsOldDeviceMemory, EditorGUIUtility.TextContent("Device Memory (MiB)"));
			else if (target == PlayerSettings.N3DS.TargetPlatform.New3DS)
				EditorGUILayout.PropertyField(m_N3dsDeviceMemory, EditorGUIUtility.TextContent("Device Memory (MiB)"));
			else
			{
				EditorGUILayout.PropertyField(m_N3dsDeviceMemory, EditorGUIUtility.TextContent("Device Memory (N3DS) (MiB)"));
				EditorGUILayout.PropertyField(m_N3dsOldDeviceMemory, EditorGUIUtility.TextContent("Device Memory (3DS) (MiB)"));
			}
			EditorGUILayout.PropertyField(m_N3dsReservedVram,                new GUIContent("Reserved VRAM (KiB)", "Reserve VRAM for render textures."));
			EditorGUILayout.PropertyField(m_N3dsInitialManagedHeapSize,      new GUIContent("Initial Managed Heap (KiB)", "Initial size of managed heap (GC)."));
			EditorGUILayout.PropertyField(m_N3dsStackSizeK,                  EditorGUIUtility.TextContent("Stack Size (KiB)"));
			EditorGUILayout.PropertyField(m_N3dsVboSize,                     EditorGUIUtility.TextContent("Dynamic Vertices (KiB)"));
			EditorGUILayout.PropertyField(m_N3dsCompressStaticMem,           EditorGUIUtility.TextContent("Compress Static Memory"));
			EditorGUILayout.PropertyField(m_N3dsAllocJobsNumBuckets,         EditorGUIUtility.TextContent("Jobs, Num Buckets"));
			EditorGUILayout.PropertyField(m_N3dsAllocJobsBucketSize,         EditorGUIUtility.TextContent("Jobs, Bucket Size (KiB)"));

			EditorGUILayout.LabelField("Networking", EditorStyles.boldLabel);
			EditorGUILayout.PropertyField(m_N3dsMaxSessions,      EditorGUIUtility.TextContent("Max Network Sessions"));
			// Socket memory and the internet key are offered only when at least one session is
			// allowed. At 0, or a negative value, they are hidden.
			int maxSessions = m_N3dsMaxSessions.intValue;
			if (maxSessions > 0)
			{
				EditorGUILayout.PropertyField(m_N3dsSocketMemK,    EditorGUIUtility.TextContent("Socket Memory (KiB)"));
				EditorGUILayout.PropertyField(m_N3dsNetLibKey,     EditorGUIUtility.TextContent("Internet Key"));
			}
			EditorGUILayout.PropertyField(m_N3dsStreetPassId, EditorGUIUtility.TextContent("StreetPass ID"));
			string streetPassIdText = m_N3dsStreetPassId.stringValue;
			int streetPassIdVal;
			// Parses the ID as hex with invariant culture. For example, "1A2B" gives 6699. Non-hex
			// characters, a "0x" prefix or more than eight digits make TryParse fail, and the ID
			// then counts as 0, meaning no ID.
			if (!Int32.TryParse(streetPassIdText, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out streetPassIdVal))
				streetPassIdVal = 0;
			bool hasStreetPassId = (streetPassIdVal != 0);
			// Runs only for the first non-zero ID this instance sees, and creates the folder named
			// by PostProcessN3DS.StreetPassDirName when it is missing.
			if (hasStreetPassId && !hadStreetPassId)
			{
				string streetPassDestDir = PostProcessN3DS.StreetPassDirName;
				if (!Directory.Exists(streetPassDestDir))
				{
					Directory.CreateDirectory(streetPassDestDir);
				}
				hadStreetPassId = true;
			}

			EditorGUILayout.LabelField("File System: ROM", EditorStyles.boldLabel);
			EditorGUILayout.PropertyField(m_N3dsRomFSMaxFiles,      EditorGUIUtility.TextContent("Max Open Files"));
			EditorGUILayout.PropertyField(m_N3dsRomFSMaxDirs,       EditorGUIUtility.TextContent("Max Open Directories"));
			EditorGUILayout.PropertyField(m_N3dsRomFSUseCache,      EditorGUIUtility.TextContent("Cache Metadata"));

			EditorGUILayout.LabelField("File System: Save Data", EditorStyles.boldLabel);
			EditorGUILayout.PropertyField(m_N3dsUseSaveData,        EditorGUIUtility.TextContent("Use SaveData"));
			// Save data limits, backup and auto save are shown only while Use SaveData is on.
			if (m_N3dsUseSaveData.boolValue)
			{
				EditorGUILayout.PropertyField(m_N3dsSaveDataMaxFiles,              EditorGUIUtility.TextContent("Max Total Files"));
				EditorGUILayout.PropertyField(m_N3dsSaveDataMaxDirs,               EditorGUIUtility.TextContent("Max Total Directories"));
				EditorGUILayout.PropertyField(m_N3dsEnableSaveDataBackup,          EditorGUIUtility.TextContent("Enable Backup"));
				EditorGUILayout.PropertyField(m_N3dsEnableAutoSave,                EditorGUIUtility.TextContent("Auto Save"));
			}

			EditorGUILayout.LabelField("File System: ExtSaveData (SD Card)", EditorStyles.boldLabel);
			EditorGUILayout.PropertyField(m_N3dsUseExtSaveData,     EditorGUIUtility.TextContent("Use ExtSaveData"));
			// The ExtSaveData number, limits and direct SDMC access are shown only while Use
			// ExtSaveData is on.
			if (m_N3dsUseExtSaveData.boolValue)
			{
				EditorGUILayout.PropertyField(m_N3dsExtSaveDataNumber,     EditorGUIUtility.TextContent("ExtSaveDataNumber"));
				EditorGUILayout.PropertyField(m_N3dsExtSaveDataMaxFiles,   EditorGUIUtility.TextContent("Max Total Files"));
				EditorGUILayout.PropertyField(m_N3dsExtSaveDataMaxDirs,    EditorGUIUtility.TextContent("Max Total Directories"));

				EditorGUILayout.PropertyField(m_N3dsAllowDirectSDMC,        EditorGUIUtility.TextContent("Allow Direct SDMC"));
			}

			EditorGUILayout.LabelField("Optional Features", EditorStyles.boldLabel);
			EditorGUILayout.PropertyField(m_N3dsEnableGyroscope,      EditorGUIUtility.TextContent("Gyroscope"));
			EditorGUILayout.PropertyField(m_N3dsEnableExtraPad,       EditorGUIUtility.TextContent("Extra Pad"));
			EditorGUILayout.PropertyField(m_N3dsEnableCamera,         EditorGUIUtility.TextContent("Camera (Photo + Video)"));
			EditorGUILayout.PropertyField(m_N3dsEnableNex,            EditorGUIUtility.TextContent("NEX (Matchmaking, etc.)"));
			EditorGUILayout.PropertyField(m_N3dsEnablePia,            EditorGUIUtility.TextContent("Pia (P2P)"));
			EditorGUILayout.PropertyField(m_N3dsEnableAmiibo,         EditorGUIUtility.TextContent("Amiibo (Link only)"));
			EditorGUILayout.PropertyField(m_N3dsEnableMiiverse,       EditorGUIUtility.TextContent("Miiverse (Link only)"));
			EditorGUILayout.PropertyField(m_N3dsEnableFaceTracking,   EditorGUIUtility.TextContent("Face Tracking (Link only)"));
			EditorGUILayout.IntPopup(m_N3dsMobiclipLibType, kMobiclipLibraries, kMobiclipLibraryValues, EditorGUIUtility.TextContent("Mobiclip (video player)"));
		}


		/// <summary>
		/// Draws identity and packaging settings first, then the per-language name fields and
		/// rating fields chosen by the region selected above. Because each dependent value is read
		/// right after its popup, changing the target, build type or region swaps the dependent
		/// fields in the same frame.
		/// </summary>
		public override void PublishSectionGUI(float h, float kLabelFloatMinW, float kLabelFloatMaxW)
		{
			// Only whether the variable is set matters; its value is never read.
			bool isSecretPlatformsAllowed = (Environment.GetEnvironmentVariable("UNITY_3DS_LARGE_APP") != null);
			GUIContent[] platforms = isSecretPlatformsAllowed ? kTargetPlatformsSecret : kTargetPlatforms;
			int[] platformValues  = isSecretPlatformsAllowed ? kTargetPlatformValuesSecret : kTargetPlatformValues;

			EditorGUILayout.PropertyField(m_N3dsApplicationId, EditorGUIUtility.TextContent("Application ID"));
			EditorGUILayout.IntPopup(m_N3dsTargetPlatform, platforms, platformValues, EditorGUIUtility.TextContent("Target Platform"));

			int curTargetPlatform = m_N3dsTargetPlatform.intValue;
			// Only Old3DS_Large asks for the large app key; New3DS_Old3DS_Large does not show it.
			if (curTargetPlatform == (int)PlayerSettings.N3DS.TargetPlatform.Old3DS_Large)
			{
				EditorGUILayout.PropertyField(m_N3dsLargeAppKey, EditorGUIUtility.TextContent("Large App Key"));
			}

			EditorGUILayout.IntPopup(m_N3dsBuildCategory, kBuildCategories, kBuildCategoryValues, EditorGUIUtility.TextContent("Build Type"));

			int curBuildCategory = m_N3dsBuildCategory.intValue;
			// The demo index is shown only for the Demo build type and is hidden for Production.
			if (curBuildCategory == (int)PlayerSettings.N3DS.BuildCategory.Demo)
			{
				EditorGUILayout.PropertyField(m_N3dsDemoIndex, EditorGUIUtility.TextContent("Demo Index"));
			}

			EditorGUILayout.IntPopup(m_N3dsRegion, kRegions, kRegionValues, EditorGUIUtility.TextContent("Region"));
			EditorGUILayout.IntPopup(m_N3dsMediaSize, kMediaSizes, kMediaSizeValues, EditorGUIUtility.TextContent("Media Size"));
			EditorGUILayout.IntPopup(m_N3dsSaveDataSize, kSaveDataSizes, kSaveDataSizeValues, EditorGUIUtility.TextContent("Save Data Size"));
			EditorGUILayout.IntPopup(m_N3dsLogoStyle, kLogoStyles, kLogoStyleValues, EditorGUIUtility.TextContent("Logo Style"));

			EditorGUILayout.PropertyField(m_N3dsTitle, EditorGUIUtility.TextContent("Title"));
			EditorGUILayout.PropertyField(m_N3dsProductCode, EditorGUIUtility.TextContent("Product Code"));
			EditorGUILayout.PropertyField(m_N3dsManualFile, EditorGUIUtility.TextContent("e-Manual File(.bcma)"));
			EditorGUILayout.PropertyField(m_N3dsDiscloseManual, EditorGUIUtility.TextContent("Disclose Manual"));

			// The final true draws the array property with its elements, so the CFA file list can
			// be expanded and edited.
			EditorGUILayout.PropertyField(m_N3dsCFAFiles, EditorGUIUtility.TextContent("CFA Files"), true);

			EditorGUILayout.PropertyField(m_N3dsIsEulaRequired, EditorGUIUtility.TextContent("Agree EULA"));

			// A region value outside 1 to 7 would index regionData out of range and throw before
			// any language or rating field is drawn.
			RegionData thisRegionData = GetRegionData(m_N3dsRegion.intValue);
			LanguageSectionGUI("Required", thisRegionData.requiredLanguages);
			// Required languages are always drawn, because every region defines them. The other
			// two groups are drawn only when the region sets them.
			if (thisRegionData.standardLanguages != null)
				LanguageSectionGUI("Recommended", thisRegionData.standardLanguages);
			if (thisRegionData.optionalLanguages != null)
				LanguageSectionGUI("Optional", thisRegionData.optionalLanguages);

			EditorGUILayout.LabelField("Ratings", EditorStyles.boldLabel);
			EditorGUILayout.PropertyField(m_N3dsIsRatingRequired, EditorGUIUtility.TextContent("Is Rating Required"));
			// For each listed category, its enum value selects both the RatingDesc table and the
			// serialized property. The Europe and Australia entry lists five categories, so five
			// popups appear, while China lists none here.
			foreach (PlayerSettings.N3DS.RatingCategoryInt ratingCategory in thisRegionData.ratingCategoriesInt)
			{
				string ratingCategoryName = ratingCategory.ToString();                 // "ESRB"
				// Relies on the enum matching the _N suffix bound in OnEnable.
				int    ratingCategoryIndex = (int)ratingCategory;                      // enum is same index as serialized field
				RatingDesc desc = ratingDescriptions[ratingCategoryIndex];
				EditorGUILayout.IntPopup(m_N3dsRatingsInt[ratingCategoryIndex], desc.DisplayNames, desc.IntValues, EditorGUIUtility.TextContent(ratingCategoryName));
			}
			// String ratings are plain text fields rather than popups. Only the China entry lists
			// any, so other regions draw nothing here.
			foreach (PlayerSettings.N3DS.RatingCategoryString ratingCategory in thisRegionData.ratingCategoriesString)
			{
				string ratingCategoryName = ratingCategory.ToString();	              // "GRB_CHN_DISC_1"
				int    ratingCategoryIndex = (int)ratingCategory;                      // enum is same index as serialized field
				EditorGUILayout.PropertyField(m_N3dsRatingsString[ratingCategoryIndex], EditorGUIUtility.TextContent(ratingCategoryName));
			}
		}

		/// <summary>
		/// For each language, draws a heading such as "French (Recommended)" followed by four name
		/// fields, all taken from the arrays indexed by the enum value. A language listed in two
		/// groups of one region would have its fields drawn twice.
		/// </summary>
		private void LanguageSectionGUI(string title, Language[] languages)
		{
			foreach (Language language in languages)
			{
				int langIdx = (int)language;
				string sectionTitle = languageNames[langIdx].full + " (" + title + ")";
				EditorGUILayout.LabelField(sectionTitle, EditorStyles.boldLabel);
				EditorGUILayout.PropertyField(m_N3dsLongNamesLine1[langIdx], EditorGUIUtility.TextContent("Long Name L1"));
				EditorGUILayout.PropertyField(m_N3dsLongNamesLine2[langIdx], EditorGUIUtility.TextContent("Long Name L2"));
				EditorGUILayout.PropertyField(m_N3dsShortNames[langIdx], EditorGUIUtility.TextContent("Short Name"));
				EditorGUILayout.PropertyField(m_N3dsPublisherNames[langIdx], EditorGUIUtility.TextContent("Publisher"));
			}
		}


		public override bool SupportsOrientation()
		{
			return false;
		}


		public override void SplashSectionGUI()
		{
			GUILayout.Label("n/a");
		}


		/// <summary>
		/// Maps a stored region value to its entry by subtracting one. Value 1 returns the Japan
		/// entry and 7 returns the debug-only entry, while 0 or anything above 7 throws
		/// IndexOutOfRangeException. The struct is returned as a copy, but its arrays are the
		/// shared static ones.
		/// </summary>
		public static RegionData GetRegionData(int region)
		{
			return regionData[region-1];
		}


		/// <summary>
		/// Returns the shared RatingDesc that PublishSectionGUI also uses for its popups. A
		/// category value of 9 or more throws IndexOutOfRangeException.
		/// </summary>
		public static RatingDesc GetRatingDescription(PlayerSettings.N3DS.RatingCategoryInt ratingCategory)
		{
			return ratingDescriptions[(int)ratingCategory];
		}
	}
}
