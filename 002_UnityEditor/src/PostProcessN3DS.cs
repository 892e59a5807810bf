/*
 * Finishes a 3DS player build once the managed assemblies are staged. It decides whether the
 * IL2CPP output from the last build can be reused, writes a small C++ stub, and gathers native
 * code, icons and banner data. It then runs the SDK command-line tools to link an executable,
 * write the title spec and banner files, and pack a card image; it can also make a downloadable
 * image and launch the title. PostProcess is the entry point and calls the helpers in a fixed
 * order. Each tool step treats a missing or empty output file as failure, logging it and throwing.
 */
using UnityEditor.N3DS;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System;
using Debug = UnityEngine.Debug;
using System.Collections.Generic;

namespace UnityEditor
{
    /// <summary>
    /// Holds state shared across one build: the progress bar, the texture converter path and the
    /// cache flag. PostProcess sets nw4cTextureConverter, so the TGA conversion methods must not
    /// run before it.
    /// </summary>
    internal class PostProcessN3DS
    {
        /// <summary>
        /// Each helper that launches a tool calls progress.Advance() to get the value shown while
        /// that tool runs. Step calls also move this bar.
        /// </summary>
        ProgressHelper progress = new ProgressHelper();

        public PostProcessN3DS()
        {
            // This starting range is replaced when PostProcess calls Reset(3).
            progress.Reset(1.0f);
        }

        /// <summary>
        /// stagingArea is the build's working folder and stagingAreaData is its Data subfolder.
        /// playerPackage is the platform support folder that holds tools and default resources.
        /// installPath is the target .cci file, unless the build goes into the developer build
        /// folder.
        /// </summary>
        public void PostProcess(BuildTarget target, BuildOptions options, string installPath, string stagingAreaData, string stagingArea, string playerPackage, string stagingAreaDataManaged, RuntimeClassRegistry usedClassRegistry)
        {
            try
            {
                // Uses Windows separators so that later joins with backslash-based names, such as
                // iconDirNameRelative, give one consistent path style.
                stagingArea = stagingArea.Replace('/', '\\');
                // Must be set before any icon or banner conversion, because those methods read
                // this field rather than taking the path as an argument.
                nw4cTextureConverter = Path.Combine(playerPackage, @"Tools/NW4C_TextureConverter.exe");

                // A Development build is passed on as researchMode. It selects the debug libraries
                // and linker flags in CreateAXF, the development plugin configuration and the
                // Debug file-system access in the RSF.
                var researchMode = (options & BuildOptions.Development) != 0;
                var autorun = (options & BuildOptions.AutoRunPlayer) != 0;
                var buildFolder = (options & BuildOptions.InstallInBuildFolder) != 0;

                PostprocessBuildPlayer.InstallStreamingAssets(stagingAreaData);

                global::UnityEditor.N3DS.N3DSBannerExporter.TryExport();

                // Generated script code is always compiled at Release level, whatever the build
                // options are.
                ArmccCompiler.OptimizationLevel config = ArmccCompiler.OptimizationLevel.Release;

                // GetAssetsDir walks up two folders from the staging area. For example
                // "C:\Proj\Temp\Staging" gives "C:\Proj\Assets".
                ArmccCompiler.AssetsDir = GetAssetsDir(stagingArea);

                if (researchMode)
                {
                    UnityEngine.Debug.LogWarning("Development Build will use 'Release' optimization level for generated script code");
                }

                // Each progress.Advance and Step call moves the bar along, so more steps than this
                // estimate overrun it.
                progress.Reset(3); // progressbar. Getting rough estimate ...

                progress.Step("N3DS build", "Run IL2CPP");
                // IL2CPP and the assembly cache check both read the assemblies from
                // stagingArea/Managed, so they are moved out of Data first.
                FileUtil.MoveFileOrDirectory(stagingArea + "/Data/Managed", stagingArea + "/Managed");
                // The sibling folder il2cppAssembly outlives each build and stores the .md5 files
                // that the cache checks compare against.
                var il2cppAssembly = Path.Combine(Directory.GetParent(stagingArea).FullName, "il2cppAssembly");
                // il2cppManaged keeps the Data/Managed output of the last IL2CPP run, so an
                // unchanged build can copy it back instead of running IL2CPP again.
                var il2cppManaged = Path.GetDirectoryName(stagingArea) + "/il2cppManaged";
                // The flag starts as whether a saved copy exists and is then ANDed with both cache
                // checks. Because &= does not short-circuit, both checks still run and refresh
                // their .md5 files even when the copy is missing.
                var il2cppManagedExists = Directory.Exists(il2cppManaged);
                // The cache checks write .md5 files into this folder, so it must exist before they
                // run.
                Directory.CreateDirectory(il2cppAssembly);
                il2cppManagedExists &= CheckAssemblyCache(playerPackage, stagingArea, stagingArea + "/Managed", il2cppAssembly);
                il2cppManagedExists &= CheckBinaryCache("ProjectSettings/ProjectSettings.asset", il2cppAssembly);

                // The stub is regenerated on every build, including cache hits, but it is only
                // used when IL2CPP runs and copies it.
                var stub = new DeviceEntryStub(stagingArea);
                stub.Generate();

                // IL2CPP runs only when some cache check failed. The stub is copied into the
                // IL2CPP output through the callback, so it is compiled together with the
                // generated code.
                // On a miss the old il2cppManaged copy goes first: the new hashes are already
                // stored, so a build that fails before the copy is made again is not cached.
                if (!il2cppManagedExists)
                {
                    FileUtil.DeleteFileOrDirectory(il2cppManaged);
                    // Carries the target and the fixed Release optimization level to IL2CPP.
                    var platformProvider = new N3DS.Il2CppPlatformProvider(target, config);
                    // The callback receives the IL2CPP output folder, and stub.Copy puts
                    // DeviceEntryStub.cpp into it.
                    UnityEditorInternal.IL2CPPUtils.RunIl2Cpp(stagingArea, platformProvider, (p) => stub.Copy(p), usedClassRegistry, researchMode);
                }

                var managedPath = stagingAreaData + "/Managed";
                var resourcesPath = managedPath + "/Resources";
                var metadataDir = managedPath + "/Metadata";
                if (!il2cppManagedExists)
                {
                    // After a fresh IL2CPP run, Resources and Metadata are emptied and refilled
                    // from its output, so files from an older run do not survive.
                    FileUtil.CreateOrCleanDirectory(resourcesPath);
                    FileUtil.CreateOrCleanDirectory(metadataDir);
                    UnityEditorInternal.IL2CPPUtils.CopyEmbeddedResourceFiles(stagingArea, resourcesPath);
                    UnityEditorInternal.IL2CPPUtils.CopyMetadataFiles(stagingArea, metadataDir);

                    // The saved copy is replaced in full with the new Data/Managed. The next build
                    // with matching hashes will then restore exactly this output.
                    FileUtil.DeleteFileOrDirectory(il2cppManaged);
                    FileUtil.CopyFileOrDirectory(managedPath, il2cppManaged);
                }
                else
                {
                    // On a cache hit, the managed output saved by an earlier run is restored into
                    // the data folder instead.
                    FileUtil.CopyFileOrDirectory(il2cppManaged, managedPath);
                }

                // Add built-in resources
                progress.Step("N3DS build", "Copy built-in resources");
                
                // The Resources folder is created first so that the default resources file can be
                // copied into it.
                Directory.CreateDirectory(stagingAreaData + "/Resources");
                
                string srcBuiltinResources = playerPackage + "/Data/Resources/unity default resources";
                string dstBuiltinResources = stagingAreaData + "/Resources/unity default resources";
                FileUtil.CopyFileOrDirectory(srcBuiltinResources, dstBuiltinResources);

                // il2cppNative is a sibling of the staging area that keeps the last native output.
                // The linker later reads Native\libAssembly.a relative to the staging area.
                var inputNativeDir = Path.Combine(Path.GetDirectoryName(stagingArea), "il2cppNative");
                var outputNativeDir = Path.Combine(stagingArea, "Native");
                System.IO.Directory.CreateDirectory(outputNativeDir);
                // If Native already holds files, they are saved over the old il2cppNative copy. An
                // empty Native is filled from the saved copy instead, so a cached build still has
                // something to link.
                if (Directory.GetFiles(outputNativeDir).Length > 0)
                {
                    FileUtil.DeleteFileOrDirectory(inputNativeDir);
                    FileUtil.CopyFileOrDirectory(outputNativeDir, inputNativeDir);
                }
                else
                {
                    FileUtil.DeleteFileOrDirectory(outputNativeDir);
                    FileUtil.CopyFileOrDirectory(inputNativeDir, outputNativeDir);
                }

                // iconDirNameRelative starts and ends with a backslash, so this gives
                // "<staging>\Data\Icons\" and file names can be appended directly.
                var bannerDirectory = stagingArea + iconDirNameRelative;
                Directory.CreateDirectory(bannerDirectory);

                // StreetPass icons go into Data\Icons now, before Data is moved into RomFS by
                // CreateCCI or copied to the build folder.
                ProcessStreetPassIcons(stagingArea, bannerDirectory);

                if (buildFolder)
                {
                    // Installing into the build folder skips linking and packing: the data, native
                    // output and plugins are only moved into the developer build tree.
                    CopyDataToBuildsFolder(researchMode, stagingArea);
                }
                else
                {
                    // Both paths are normalized before being passed on, because the SDK tools
                    // receive them quoted inside command lines.
                    installPath = installPath.Replace('/', Path.DirectorySeparatorChar);
                    stagingArea = stagingArea.Replace('/', Path.DirectorySeparatorChar);
                    progress.Step("N3DS build", "Creating CCI");
                    // The list order becomes the content index in CreateCCI: the first entry is
                    // content 1, the second is content 2, and so on.
                    List<string> CfaPathList = new List<string>();

                    // Create Manual file (cfa)
                    var CfaPath = GenerateCfaFromBcma(stagingArea);
                    // An empty result means no manual was configured, so no manual content is
                    // added.
                    if(!string.IsNullOrEmpty(CfaPath))
                        CfaPathList.Add(CfaPath.Replace('/', '\\'));
                    
                    // Add additional cfa files
                    foreach (var additionalCfa in PlayerSettings.N3DS.GetCfaFiles())
                    {
                        // Asset paths are relative to the project root, so they are joined to the
                        // parent of the Assets folder. For example "C:\Proj" + "\" +
                        // "Assets/Extra.cfa" becomes "C:\Proj\Assets\Extra.cfa".
                        CfaPathList.Add((Directory.GetParent(UnityEngine.Application.dataPath).FullName +
                            Path.DirectorySeparatorChar +
                            AssetDatabase.GetAssetPath(additionalCfa)).Replace('/', '\\'));
                    }

                    CreateCCI(researchMode, CfaPathList, installPath, stagingArea);

                    // The CIA is made from the finished CCI, so it must come after CreateCCI,
                    // which throws if the CCI is missing.
                    if (EditorUserBuildSettings.n3dsCreateCIAFile)
                    {
                        CreateCIA(installPath);
                    }

                    if (autorun)
                    {
                        // The loader comes from the IS_CTR_DIR environment variable, read through
                        // IntelligentSystemsRoot.
                        string ctrload = IntelligentSystemsRoot + @"\X86\bin\ctrload.exe";
                        string currentDirectory = Path.GetDirectoryName(installPath);
                        string cciFilename = Path.GetFileName(installPath);

                        ProcessStartInfo psi = new ProcessStartInfo();
                        psi.FileName = ctrload;
                        // Only the file name is passed, in quotes. The working directory set below
                        // is the CCI's folder, so that name resolves there.
                        psi.Arguments = "-n \"" + cciFilename + "\"";
                        psi.WorkingDirectory = currentDirectory;

                        Run(psi, new Progress("N3DS build", "Launching application...", progress.Advance()).Show, "Unable to start 3DS title");
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Every failure, including a cancel from the progress bar, is logged here and
                // rethrown, so the build caller sees the build fail.
                UnityEngine.Debug.LogError(string.Format("{0}\n{1}", ex.Message, ex.StackTrace));
                throw;
            }
        }

        /// <summary>
        /// Written by several parallel workers in CheckAssemblyCache. Workers only ever set it to
        /// false.
        /// </summary>
        private bool m_MD5AllPassed = true;

        /// <summary>
        /// Returns true only when every .dll in assemblyPath has a code hash equal to its stored
        /// hash. An empty folder gives true. ildasm is taken from the player package's Tools
        /// folder.
        /// </summary>
        private bool CheckAssemblyCache(string playerPackage, string stagingArea, string assemblyPath, string cachePath)
        {
            var ildasm = Path.Combine(playerPackage, @"Tools/ildasm.exe");
            m_MD5AllPassed = true;
            // The files are checked in parallel, and a worker whose check fails sets m_MD5AllPassed
            // to false (it never sets it back), so the flag must be reset to true before the loop
            // starts. One changed assembly makes the whole result false.
            NativeCompiler.ParallelFor(Directory.GetFiles(assemblyPath, "*.dll"), (file) => CheckAssemblyCache(ildasm, file, cachePath));
            return m_MD5AllPassed;
        }

        /// <summary>
        /// Hashes one assembly's disassembly with comment lines removed and compares it with
        /// &lt;cachePath&gt;/&lt;name&gt;.md5. A mismatch or missing hash clears the shared flag.
        /// </summary>
        private void CheckAssemblyCache(string ildasm, string assembly, string cachePath)
        {
            // The disassembly is written next to the assembly, for example Managed\Foo.dll gives
            // Managed\Foo.txt.
            var tempPath = Path.ChangeExtension(assembly, ".txt");
            Disassemble(ildasm, assembly, tempPath);

            var codeTextBuilder = new StringBuilder();
            // Filter out comment lines from the disassembly, so that only code changes cause cache dirtying.
            var disasmLines = File.ReadAllLines(tempPath);
            foreach (var line in disasmLines.Where(line => !line.StartsWith("// ")))
                codeTextBuilder.AppendLine(line);

            // For example "Assembly-CSharp.dll" is checked against "Assembly-CSharp.md5" in the
            // cache folder.
            string md5Path = Path.Combine(cachePath, Path.ChangeExtension(Path.GetFileName(assembly), ".md5"));
            if (!CheckMD5(codeTextBuilder.ToString(), md5Path))
                m_MD5AllPassed = false;
        }

        /// <summary>
        /// Compares a project file against its stored hash. The path is relative to the project
        /// root, and the text hashed is the hyphen-separated hex string that BitConverter.ToString
        /// produces, such as "0A-1B-...".
        /// </summary>
        private bool CheckBinaryCache(string bin, string cachePath)
        {
            string str = "";
            FileStream fs;
            byte[] data;

            try
            {
                // Application.dataPath is the Assets folder, so "/../" climbs to the project root.
                fs = File.Open(UnityEngine.Application.dataPath + "/../" + bin, FileMode.Open);
                data = new byte[fs.Length];
                fs.Read(data, 0, data.Length);
                fs.Close();
                str = BitConverter.ToString(data);
            }
            catch
            {
                // If the file cannot be read, it counts as unchanged and its stored hash is left
                // as it is.
                return true;
            }
            // Slashes become "__" and the extension is replaced. For example
            // "ProjectSettings/ProjectSettings.asset" gives
            // "ProjectSettings__ProjectSettings.bin.md5".
            string md5Path = Path.Combine(cachePath, Path.ChangeExtension(bin.Replace("/","__"), ".bin.md5"));
            return CheckMD5(str, md5Path);
        }

        private static void Disassemble(string ildasm, string assembly, string disasm)
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = ildasm;
            // /nobar stops ildasm from showing its own progress window, and /out sends the text to
            // the given file.
            psi.Arguments = "/nobar /out=" + disasm + " " + assembly;
            // No progress callback is passed, so this step does not update the bar or check for a
            // cancel.
            Run(psi, null, "Failed to launch ildasm.exe");
        }

        /// <summary>
        /// Encoding.ASCII turns each non-ASCII character into '?' before hashing. Each of the 16
        /// hash bytes becomes two lowercase hex digits, giving a 32-character string.
        /// </summary>
        private string CalculateMD5Hash(string input)
        {
            System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < hash.Length; i++)
                sb.Append(hash[i].ToString("x2"));

            return sb.ToString();
        }

        private bool CheckMD5(string contents, string md5file)
        {
            var md5 = CalculateMD5Hash(contents);
            // The new hash is written whether or not it matched. PostProcess deletes the
            // il2cppManaged copy on a miss, so a build that fails after this point is not cached.
            var isSameAsStored = File.Exists(md5file) && File.ReadAllText(md5file) == md5;
            File.WriteAllText(md5file, md5);
            return isSameAsStored;
        }

        /// <summary>
        /// Every tool runs without a console window and is read as UTF-8. The string returned is
        /// the tool's output, which callers log when the expected file is missing.
        /// </summary>
        private static string Run(ProcessStartInfo psi, N3DS.Command.WaitingForProcessToExit waitingForProcessToExit, string errorMsg)
        {
            psi.CreateNoWindow = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            return N3DS.Command.Run(psi, waitingForProcessToExit, errorMsg);
        }

        /// <summary>
        /// Pairs a plugin's asset path with the place it was copied to. Linking uses
        /// destinationPath.
        /// </summary>
        class PluginFile
        {
            public string sourcePath;
            public string destinationPath;
            public PluginFile()
            {
                this.sourcePath = null;
                this.destinationPath = null;
            }
        }

        /// <summary>
        /// Adds an overload that builds the PluginFile from two paths.
        /// </summary>
        class PluginFileList : List<PluginFile>
        {
            public PluginFileList()
            { }

            public void Add(string srcPath, string dstPath)
            {
                var p = new PluginFile();
                p.sourcePath = srcPath;
                p.destinationPath = dstPath;
                Add(p);
            }
        }

        /// <summary>
        /// Writes DeviceEntryStub.cpp into the staging area with extern "C" functions whose bodies
        /// depend on player settings. Copy then puts it among the IL2CPP sources.
        /// </summary>
        private class DeviceEntryStub
        {
            private static string fileName = "DeviceEntryStub.cpp";
            private string stagingArea = "";

            public DeviceEntryStub(string path)
            {
                stagingArea = path;
            }

            private string GetOutputFilePath()
            {
                // The stub lives directly in the staging area, which is the folder given to the
                // constructor.
                return Path.Combine(stagingArea, fileName);
            }

            /// <summary>
            /// Builds two lists, include lines and function bodies, and writes the include lines
            /// first, a blank line, then the functions.
            /// </summary>
            public void Generate()
            {
                List<string> includes = new List<string>();
                List<string> functions = new List<string>();
                // The folder ends in "/", so header names are appended directly. Each path is
                // wrapped in quotes, giving a quoted #include.
                string includesDir = BuildPipeline.GetPlaybackEngineDirectory(BuildTarget.N3DS, 0) + "/Includes/";

                // Gyroscope
                includes.Add("\"" + includesDir + "InputN3DSInterface.h\"");
                if (PlayerSettings.N3DS.enableGyroscope)
                {
                    // The gyroscope header is only included when the reader it declares is
                    // actually created below.
                    includes.Add("\"" + includesDir + "GyroscopeReader.h\"");
                }
                includes.Add("<nn/hid/CTR/hid_AccelerometerReader.h>");
                // The function is always emitted. When the gyroscope is disabled it returns NULL,
                // so the symbol exists in both cases.
                functions.Add(string.Join(Environment.NewLine, new string[] {
                    "extern \"C\" {",
                    "N3DS::IGyroscopeReader* CreateGyroscopeReader (nn::hid::CTR::AccelerometerReader* pAccReader)",
                    "{",
                    PlayerSettings.N3DS.enableGyroscope ? "    return new N3DS::GyroscopeReaderInternal(pAccReader);" : "\treturn NULL;",
                    "}",
                    "}" }));

                // Extra pad
                bool extraPad = PlayerSettings.N3DS.enableExtraPad;
                includes.Add("\"" + includesDir + "InputN3DSInterface.h\"");
                if (extraPad)
                {
                    // As with the gyroscope, the extra pad header is only included when the
                    // setting is on.
                    includes.Add("\"" + includesDir + "ExtraPadReader.h\"");
                }
                // All three extra pad functions are always defined. With the setting off, the init
                // and finalize bodies are empty and the factory returns NULL.
                functions.Add(string.Join(Environment.NewLine, new string[] {
                    "extern \"C\" {",
                    "void InitializeExtraPad ()",
                    "{",
                    extraPad ? "    N3DS::ExtraPadReaderInternal::StaticInitialize();" : "",
                    "}",
                    "void FinalizeExtraPad ()",
                    "{",
                    extraPad ? "    N3DS::ExtraPadReaderInternal::StaticFinalize();" : "",
                    "}",
                    "N3DS::IExtraPadReader* CreateExtraPadReader ()",
                    "{",
                    extraPad ? "    return new N3DS::ExtraPadReaderInternal();" : " return NULL;",
                    "}",
                    "}" }));

                string source = "";
                foreach (var include in includes)
                {
                    source += "#include " + include + Environment.NewLine;
                }
                source += Environment.NewLine;
                // The function blocks are separated by a single newline.
                source += string.Join(Environment.NewLine, functions.ToArray());

                using (StreamWriter writer = new StreamWriter(GetOutputFilePath()))
                {
                    // Every run of four spaces becomes a tab, so the indented body lines come out
                    // tab-indented.
                    writer.Write(source.Replace("    ", "\t"));
                }
            }

            /// <summary>
            /// Copies only when Generate has written the file, otherwise nothing is added to the
            /// output.
            /// </summary>
            public void Copy(string outputDirectory)
            {
                if (File.Exists(GetOutputFilePath()))
                    FileUtil.CopyFileOrDirectory(GetOutputFilePath(), Path.Combine(outputDirectory, fileName));
            }
        }

        /// <summary>
        /// Gives Command.Run a callback while a tool runs. The bar value is fixed when the object
        /// is built, because callers pass progress.Advance() to the constructor.
        /// </summary>
        private class Progress
        {
            private string m_Title;
            private string m_Message;
            private float m_Value;

            public Progress(string title, string message, float val)
            {
                m_Title = title;
                m_Message = message;
                m_Value = val;
            }

            public void Show(UnityEditor.Utils.Program program)
            {
                // A cancel click throws ProcessAbortedException. PostProcess catches it, logs it
                // and rethrows, which fails the build.
                if (EditorUtility.DisplayCancelableProgressBar(m_Title, m_Message, m_Value))
                    throw new ProcessAbortedException(m_Title);
            }
        }

        /// <summary>
        /// Copies every N3DS plugin that can be linked into one flat folder and records each copy
        /// in pluginFiles. It also gathers the plugins' declared dependencies into dependencyList,
        /// with duplicates removed and first-seen order kept.
        /// </summary>
        private static void CopyNativePluginFiles(bool developmentBuild, PluginFileList pluginFiles, List<string> dependencyList, string outputDirectory)
        {
            string platform = "N3DS";
            Directory.CreateDirectory(outputDirectory);

            foreach (PluginImporter plugin in PluginImporter.GetImporters(platform))
            {
                // A plugin passes if it is marked for N3DS or for any platform.
                if (!plugin.GetCompatibleWithPlatform(BuildTarget.N3DS) && !plugin.GetCompatibleWithAnyPlatform())
                {
                    continue;
                }

                if (!ShouldAddPluginToProject(plugin.assetPath))
                {
                    continue;
                }

                if (!String.IsNullOrEmpty("N3DS_CONFIGURATION"))
                {
                    // The stored configuration is parsed as enum names. Text that does not parse
                    // makes Enum.Parse throw, which stops the build.
                    string configuration = plugin.GetPlatformData(BuildTarget.N3DS, "N3DS_CONFIGURATION");
                    TargetExtension.BuildConfiguration pluginConfig = (TargetExtension.BuildConfiguration)Enum.Parse(typeof(TargetExtension.BuildConfiguration), configuration);
                    // Keeps the plugin only when its configuration includes the current build
                    // type, Development or Release. A plugin marked for both passes either way.
                    if ((pluginConfig & (developmentBuild ? TargetExtension.BuildConfiguration.Development : TargetExtension.BuildConfiguration.Release)) == 0)
                    {
                        continue;
                    }

                    string dependencies = plugin.GetPlatformData(BuildTarget.N3DS, "N3DS_DEPENDENCY");
                    // Dependency names may be separated by spaces, commas or semicolons. For
                    // example "libA.a, libB.a;libC.a" gives three entries.
                    string[] collection = dependencies.Split(new char[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var dependency in collection)
                    {
                        // A name already in the list is skipped, so two plugins sharing a
                        // dependency link it once, at its first position.
                        if (!dependencyList.Exists(o => o == dependency))
                        {
                            dependencyList.Add(dependency);
                        }
                    }
                }

                // Only the file name is kept, so plugins from different asset folders all land
                // side by side in outputDirectory.
                string destination = Path.Combine(outputDirectory, Path.GetFileName(plugin.assetPath));

                FileUtil.CopyFileOrDirectory(plugin.assetPath, destination);
                pluginFiles.Add(plugin.assetPath, destination);
            }
        }
        /// <summary>
        /// Only static archives with the ".a" extension count as linkable plugins.
        /// </summary>
        static string[] kPluginFileExtensions = { ".a" };

        /// <summary>
        /// The extension must match exactly, including case, so "lib.A" is rejected.
        /// </summary>
        internal static bool ShouldAddPluginToProject(string path)
        {
            string extension = System.IO.Path.GetExtension(path);
            foreach (var pluginEx in kPluginFileExtensions)
            {
                if (pluginEx == extension)
                    return true;
            }

            return false;
        }

        // This invokes a linker to create an Arm9 executable (.axf)
        private string CreateAXF(bool developmentBuild, string stagingArea)
        {
            // Links the Native output, the player and runtime archives, SDK and feature libraries
            // and native plugins into Player.axf in the staging area, and returns its full path.
            // Throws if the file is missing or empty afterwards.
            const string axfFilename = "Player.axf";

            string axfPath = stagingArea + "\\" + axfFilename;

            // Build up args ready to pass to either the compiler or the linker
            StringBuilder args = new StringBuilder();

            // Development links against the verbose SDK libraries with debug info. Release uses
            // the release libraries, drops debug data and hides the listed warnings.
            if (developmentBuild)
            {
                args.Append(" --userlibpath=\"" + CtrSdkRoot + "\\libraries\\CTR-TS.Process.MPCore\\verbose\"");
                args.Append(" --debug");
                args.Append(" --tailreorder");
                args.Append(" --inline");
            }
            else
            {
                args.Append(" --userlibpath=\"" + CtrSdkRoot + "\\libraries\\CTR-TS.Process.MPCore\\release\"");
                args.Append(" --no_debug");
                args.Append(" --no_bestdebug");
                args.Append(" --tailreorder"); // Reorder code sections for best image locality when pages are loaded from storage
                args.Append(" --inline");
                args.Append(" --diag_suppress L6314W,L6329W,L6394W"); // Suppress some linker warnings we're not interested in
            }
            args.Append(" --datacompressor off");
            args.Append(" --keep=nnMain"); // Ensure this global symbol is not removed by linker, due to being undefined
            args.Append(" --scatter=\"" + CtrSdkRoot + "\\resources\\specfiles\\linker\\CTR.Process.MPCore.ldscript\"");
            args.Append(" --strict");
            args.Append(" --diag_style=ide");
            args.Append(" --merge");
            args.Append(" --cpu MPCore");
            args.Append(" --vfemode=force");
            args.Append(" --entry=__ctr_start");
            args.Append(" --unmangled");
            args.Append(" --startup=__ctr_start");
            args.Append(" --largeregions");
            args.Append(" --scanlib");
            args.Append(" --pad=0xFF");
            args.Append(" --remove");
            args.Append(" --exceptions");
            // The output name is relative; the linker runs with the staging area as its working
            // directory.
            args.Append(" -o " + axfFilename);
            // Create a list of Lib input params and library files to link against
            // It is important to add the assembly .c/.cpp library first, as clean hook is registered
            args.Append(" Native\\libAssembly.a");

            // The player archive matches the build type: player_dev.a for development, player.a
            // otherwise.
            args.Append(" \"" + LibsDir + (developmentBuild ? "\\player_dev.a\"" : "\\player.a\""));
            args.Append(" \"" + LibsDir + "\\il2cpp.a\"");
            args.Append(" \"" + LibsDir + "\\bdwgc.a\"");
            args.Append(" crt0.fast.o");

            // These names are unquoted library names, found through the --userlibpath folders
            // given earlier.
            AppendLibNames(args, alwaysLinkedLibNames);

            if (PlayerSettings.N3DS.enableCamera)
            {
                args.Append(" libnn_camera.fast.a");
            }
            else // dummy
            {
                // When the camera is disabled, a stub archive from the player libraries is linked
                // in its place, so the player still links.
                args.Append(" \"" + LibsDir + "\\camera_stubs.a\"");
            }

            // N3DS
            if (PlayerSettings.N3DS.enableNex)
            {
                // releaseDirName ends with a closing quote, which completes the quote opened here.
                args.Append(" --userlibpath=\"" + CtrNexRoot + PostProcessN3DS.releaseDirName);
                AppendLibNames(args, nexLibNames);
            }
            if (PlayerSettings.N3DS.enablePia)
            {
                args.Append(" --userlibpath=\"" + CtrPiaRoot + PostProcessN3DS.releaseDirName);
                AppendLibNames(args, piaLibNames);
            }
            if (PlayerSettings.N3DS.enableAmiibo)
            {
                AppendLibNames(args, amiiboLibNames);
            }
            if (PlayerSettings.N3DS.enableMiiverse)
            {
                AppendLibNames(args, miiverseLibNames);
            }
            if (PlayerSettings.N3DS.enableFaceTracking)
            {
                AppendLibNames(args, faceTrackingLibNames);
            }
            // Libraries for Mobiclip streaming.
            if (PlayerSettings.N3DS.mobiclipLibType == (int)PlayerSettings.N3DS.MobiclipLibType.None)
            {
                args.Append(" \"" + LibsDir + "\\MobiclipStubs.a\"");
            }
            else
            {
                // Fast picks the .fast.a variants and any other non-None type picks .small.a. For
                // example the demuxer becomes "\"<LibsDir>\libmw_mo_MoflexDemuxer.fast.a\"".
                string libExtension = PlayerSettings.N3DS.mobiclipLibType == (int)PlayerSettings.N3DS.MobiclipLibType.Fast ? ".fast.a\"" : ".small.a\"";
                foreach (string libName in mobiclipLibNames)
                {
                    args.Append(" \"" + LibsDir + "\\lib");
                    args.Append(libName);
                    args.Append(libExtension);
                }
            }
            // Audio
            {
                // Only the Slim setting picks libFMOD_Slim.a; any other value links libFMOD_Fat.a.
                bool wideFile = (PlayerSettings.N3DS.fmodLibrary == PlayerSettings.N3DS.FMODLibrary.Slim) ? false : true;
                args.Append(" \"" + LibsDir + "\\libFMOD");
                args.Append(wideFile ? "_Fat" : "_Slim");
                args.Append(".a\"");
            }


            if (developmentBuild)
            {
                // The debug-only SDK libraries are linked as lib<name>.fast.a in development
                // builds only.
                foreach (string libName in devLibNames)
                {
                    args.Append(" lib");
                    args.Append(libName);
                    args.Append(".fast.a");
                }
            }
            // Copy over all native plugins
            PluginFileList pluginFiles = new PluginFileList();
            List<string> pluginDependencyList = new List<string>();
            // Plugins are copied into the same Native folder the IL2CPP output uses, and then
            // linked by their copied paths.
            CopyNativePluginFiles(developmentBuild, pluginFiles, pluginDependencyList, Path.Combine(stagingArea, "Native"));
            // Add native libraries from referenced plugins first
            foreach (string dependency in pluginDependencyList)
            {
                args.Append(" \"" + dependency + "\"");
            }
            // Then native plugins
            foreach (var plugin in pluginFiles)
            {
                args.Append(" \"" + plugin.destinationPath + "\"");
            }

            // The whole argument line is written to the console as a warning on every build.
            UnityEngine.Debug.LogWarning(args.ToString());

            ProcessStartInfo psiLink = new ProcessStartInfo();
            // The path is quoted because the ARMCC folder may contain spaces.
            psiLink.FileName = '"' + ArmccRoot + Path.DirectorySeparatorChar + "armlink.exe" + '"';
            psiLink.Arguments = args.ToString();
            psiLink.WorkingDirectory = stagingArea;

            string resultLink = Run(psiLink, new Progress("N3DS build", "Linking final executable...", progress.Advance()).Show, "Unable to link .axf file");
            if (!string.IsNullOrEmpty(resultLink))
            {
                Debug.Log(resultLink);
            }

            string tempPath = Path.Combine(stagingArea, axfFilename);
            // Success is judged by the output file alone: a missing or empty Player.axf is a
            // failure, and the linker output is logged.
            if (!File.Exists(tempPath) || new FileInfo(tempPath).Length == 0)
            {
                UnityEngine.Debug.LogError(string.Format("Linking failed:\n{0} {1}", psiLink.FileName, psiLink.Arguments));
                UnityEngine.Debug.LogError(resultLink);
                throw new UnityEngine.UnityException("Linking failed");
            }
            return axfPath;
        }

        /// <summary>
        /// Appends each name as " lib&lt;name&gt;.fast.a". For example "nn_fs" becomes "
        /// libnn_fs.fast.a".
        /// </summary>
        private void AppendLibNames(StringBuilder args, string[] libNames)
        {
            foreach (string libName in libNames)
            {
                args.Append(" lib");
                args.Append(libName);
                args.Append(".fast.a");
            }
        }

        string iconDirNameRelative = "\\Data\\Icons\\";
        string iconLargeRawName = "IconLarge.tga";
        string iconSmallRawName = "IconSmall.tga";
        /// <summary>
        /// The NW4C-converted icon names that the banner spec lists. PrepareBannerDirectory skips
        /// files with these names.
        /// </summary>
        string iconLargeSafeName = "IconLargeNW4C.tga";
        string iconSmallSafeName = "IconSmallNW4C.tga";
        string bannerSpecFileName = "BannerSpec.bsf";
        /// <summary>
        /// Name of the icon that the banner tool produces and that is copied into Data\Icons.
        /// </summary>
        string iconFileName = "Icon.icn";

        // Populate a spec file we use to embed in Banner and Icon creator
        private string CreateBannerSpecFile(string stagingArea, string bnrPathName, string cbmdPathName)
        {
            StringBuilder sb = new StringBuilder(1024);

            // BigIconFile and LittleIconFile are relative to the 'Data/Icons' directory (where the banner is also installed)

            sb.Append("BigIconFile: ");
            sb.AppendLine(iconLargeSafeName);
            sb.Append("LittleIconFile: ");
            sb.AppendLine(iconSmallSafeName);

            // Add model if we have a model to add
            bool doBanner = cbmdPathName != null && bnrPathName != null;
            if (doBanner)
            {
                sb.Append("ModelFile: ");
                sb.AppendLine(cbmdPathName);

                // Replace SoundFile if we have an audio file from the project
                string audio = null;
                string audioPath = stagingArea + Path.DirectorySeparatorChar + "Banner" + Path.DirectorySeparatorChar + "Audio";
                // Exactly one .bcwav in Banner\Audio is used as it is. Otherwise exactly one .wav
                // is converted. No files, or several of either kind, leave out the SoundFile line.
                if (Directory.Exists(audioPath))
                {
                    var bcwavFiles = Directory.GetFiles(audioPath, "*.bcwav");
                    if (bcwavFiles.Length == 1)
                    {
                        audio = bcwavFiles[0];
                    }
                    else
                    {
                        var wavFiles = Directory.GetFiles(audioPath, "*.wav");
                        if (wavFiles.Length == 1)
                        {
                            audio = ConvertWavToBcwav(wavFiles[0]);
                        }
                    }
                }
                if (audio != null)
                {
                    sb.Append("SoundFile: ");
                    sb.AppendLine(audio);
                }
            }

            // This builds settings for a banner file
            int rnum = (int)PlayerSettings.N3DS.region & 0xFF;
            sb.Append("Region: ");
            sb.AppendLine(regionNames[rnum - 1]);
            sb.Append("AgreeEula: ");
            sb.AppendLine(PlayerSettings.N3DS.isEulaRequired ? "True" : "False");
            sb.Append("Ulcd: ");
            // Disabled is the only stereo view type that turns Ulcd off.
            sb.AppendLine((PlayerSettings.N3DS.stereoViewType != (int)PlayerSettings.N3DS.StereoViewType.Disabled) ? "True" : "False");
            sb.Append("AutoSave: ");
            sb.AppendLine(PlayerSettings.N3DS.enableAutoSave ? "True" : "False");
            sb.Append("AutoBoot: ");
            sb.AppendLine(PlayerSettings.N3DS.enableAutoBoot ? "True" : "False");
            if (PlayerSettings.N3DS.useSaveData)
            {
                sb.AppendLine("SaveData: True");
            }
            else
            {
                sb.AppendLine("SaveData: False");
            }
            sb.AppendLine("ThumbnailFrame: 0");

            // The low byte is read as bits: bit 0 and bit 2 are KTR and NTR, and bit 1 is SNAKE.
            var targetPlatform = (int)PlayerSettings.N3DS.targetPlatform & 0x000000FF;
            var KTR = (targetPlatform & 1) != 0;
            var NTR = (targetPlatform & 4) != 0;
            // SNAKEOnly is True only when bit 1 is set and bits 0 and 2 are clear. For example 2
            // gives True and 3 gives False.
            var SNAKE = ((targetPlatform & 2) != 0) && !(KTR || NTR);
            sb.Append("SNAKEOnly: ");
            sb.AppendLine(!SNAKE ? "False" : "True");

            // Backup is only enabled when save data is used and backup is allowed. The key is
            // negated, so it prints "False" in that case.
            bool useExternalBackup = PlayerSettings.N3DS.useSaveData && PlayerSettings.N3DS.enableSaveDataBackup;
            sb.Append("DisableSaveDataBackup: ");
            sb.AppendLine(useExternalBackup ? "False" : "True");

            // StreetPass (CecUniqueId)
            string streetPassId = PlayerSettings.N3DS.streetPassId; // 0xXXXXXXXXX
            // Only null leaves the line out; an empty id is still written.
            if (streetPassId != null)
            {
                sb.Append("CecUniqueId: ");
                sb.AppendLine(streetPassId);
            }

            // Languages

            // The number of languages actually declared in the Banner file can be variable, but declaring more than
            // are actually used can cause crashes.
            // We encourage developers to declare titles in all languages with a simple UI translation for now,
            // so we just assume the full language complement.
            for (int i = 0; i < (int)SettingsEditorExtension.Language.Max; i++)
            {
                // AppendLanguage writes nothing for a language whose first long-name line is
                // empty.
                AppendLanguage(sb, i);
            }

            sb.Append("RatingRequired: ");
            sb.AppendLine(PlayerSettings.N3DS.isRatingRequired ? "True" : "False");
            // Ratings
            if (PlayerSettings.N3DS.isRatingRequired)
            {
                // Rating categories come from the same region index used for the Region line.
                var regionData = SettingsEditorExtension.GetRegionData(rnum);
                foreach (var ratingType in regionData.ratingCategoriesInt)
                {
                    TryAppendRating(sb, ratingType);
                }
                foreach (var ratingType in regionData.ratingCategoriesString)
                {
                    TryAppendRating(sb, ratingType);
                }
            }

            // Save

            string specFilename = stagingArea + Path.DirectorySeparatorChar + bannerSpecFileName;
            System.IO.File.WriteAllText(specFilename, sb.ToString(), Encoding.Unicode);
            return specFilename;
        }

        /// <summary>
        /// A rating of 0 means none. A rating n writes BsfFileValues[n - 1], for example 3 writes
        /// the third entry. Values above the table length are skipped.
        /// </summary>
        void TryAppendRating(StringBuilder sb, PlayerSettings.N3DS.RatingCategoryInt ratingType)
        {
            int rating = PlayerSettings.N3DS.GetRatingInt((int)ratingType);
            if (rating != 0)
            {
                var def = SettingsEditorExtension.GetRatingDescription(ratingType);
                if (rating <= def.BsfFileValues.Length)
                {
                    // Format "ODEFESRBMature: Mature 17 Intense Violence, Sexual Themes, Partial Nudity, Use of Drugs"
                    var t = ratingType.ToString();
                    sb.Append(t);
                    sb.Append(": ");
                    sb.AppendLine(def.BsfFileValues[rating - 1]);
                }
            }
        }

        void TryAppendRating(StringBuilder sb, PlayerSettings.N3DS.RatingCategoryString ratingType)
        {
            // Free-text ratings are written only when the summary is not empty.
            string summary = PlayerSettings.N3DS.GetRatingString((int)ratingType);
            if (!string.IsNullOrEmpty(summary))
            {
                // Format "ESRBMature: Mild Blood, Strong Language, Suggestive Themes"
                var t = ratingType.ToString();
                sb.Append(t);
                sb.Append(": ");
                sb.AppendLine(summary);
            }
        }

        /// <summary>
        /// Writes one language block: a blank line, then keys prefixed with the language's short
        /// code, such as "&lt;code&gt;LongName:". A non-empty second long-name line follows on its
        /// own line with no key.
        /// </summary>
        void AppendLanguage(StringBuilder sb, int languageIndex)
        {
            string longNameLine1 = PlayerSettings.N3DS.GetLongNameLine1(languageIndex);
            string longNameLine2 = PlayerSettings.N3DS.GetLongNameLine2(languageIndex);
            string shortName = PlayerSettings.N3DS.GetShortName(languageIndex);
            string publisher = PlayerSettings.N3DS.GetPublisherName(languageIndex);

            if (longNameLine1.Length > 0)
            {
                sb.AppendLine("");
                var shortLanguageName = SettingsEditorExtension.languageNames[languageIndex].abbreviated;
                sb.Append(shortLanguageName);
                sb.Append("LongName:");
                sb.AppendLine(longNameLine1);
                if (longNameLine2.Length > 0)
                {
                    sb.AppendLine(longNameLine2);
                }
                sb.Append(shortLanguageName);
                sb.Append("ShortName:");
                sb.AppendLine(shortName);
                sb.Append(shortLanguageName);
                sb.Append("Publisher:");
                sb.AppendLine(publisher);
            }
        }

        /// <summary>
        /// Runs the banner tool only when there is a model or an icon to make. When both are null
        /// it does nothing, and the caller's default banner and icon are used.
        /// </summary>
        private void MakeBannerAndOrIcon(string stagingArea, string bnrPathName, string cbmdPathName, string iconPathName)
        {
            if (cbmdPathName != null || iconPathName != null)
            {
                // Build settings for either banner or icon
                CreateBannerSpecFile(stagingArea, bnrPathName, cbmdPathName);
                StringBuilder args = new StringBuilder();

                // For example, with no model but an icon the arguments are "-nobnr  BannerSpec.bsf
                // \"<icon path>\"".
                if (cbmdPathName == null)
                {
                    args.Append("-nobnr ");
                }
                if (iconPathName == null)
                {
                    args.Append(" -noicn");
                }
                args.Append(' ');
                args.Append(bannerSpecFileName);

                // To make an icon, leave out the .cbmd name
                if (bnrPathName != null && cbmdPathName != null)
                {
                    args.Append(" \"");
                    args.Append(bnrPathName);
                    args.Append('\"');
                }
                if (iconPathName != null)
                {
                    args.Append(" \"");
                    args.Append(iconPathName);
                    args.Append('\"');
                }
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = '"' + CtrSdkRoot + "\\tools\\CommandLineTools\\ctr_makebanner32.exe" + '"';
                psi.Arguments = args.ToString();
                psi.WorkingDirectory = stagingArea;
                string what;
                if (bnrPathName != null && iconPathName != null)
                    what = "banner and icon";
                else if (bnrPathName != null)
                    what = "banner";
                else
                    what = "icon";
                string result = Run(psi, new Progress("N3DS build", "Creating " + what + " ...", progress.Advance()).Show, "Unable to create " + what);
                // bnrPathName may be a user or default banner that was not built here. In that
                // case this only checks that the file exists and is not empty.
                if (bnrPathName != null)
                {
                    if (!File.Exists(bnrPathName) || new FileInfo(bnrPathName).Length == 0)
                    {
                        UnityEngine.Debug.LogError(string.Format("Couldn't create banner file:\n{0}", bnrPathName));
                        UnityEngine.Debug.LogError(result);
                        throw new UnityEngine.UnityException("Make Banner/Icon failed");
                    }
                }
                if (iconPathName != null)
                {
                    if (!File.Exists(iconPathName) || new FileInfo(iconPathName).Length == 0)
                    {
                        UnityEngine.Debug.LogError(string.Format("Couldn't create icon file:\n{0}", iconPathName));
                        UnityEngine.Debug.LogError(result);
                        throw new UnityEngine.UnityException("Make Banner/Icon failed");
                    }

                    // Copy over the final icon file into the staging area
                    File.Copy(iconPathName, stagingArea + iconDirNameRelative + iconFileName, true);
                }
            }
        }

        // Generate manual file (cfa)
        private string GenerateCfaFromBcma(string stagingArea)
        {
            // Check the Manual option
            if (PlayerSettings.N3DS.GetManualFile() == null)
                return string.Empty; // if return string.Empty, then, RSF doesn't reference "Manual.cfa".

            // Turns a relative staging path into an absolute one, because ctr_makerom32 is given
            // paths and runs with this folder as its working directory.
            string inputContentDirectory = Directory.GetCurrentDirectory(); // The path of where the input files are placed(content directory).
            stagingArea = inputContentDirectory + Path.DirectorySeparatorChar + stagingArea;
            string inputCfaDirName = "Manual";
            string outputCfaFileName = "Manual.cfa";
            // The manual is copied to Manual/Manual.bcma inside the staging area. That folder is
            // the ROM root passed in -DROMFS_ROOT.
            string CfaRomFilePath = (inputCfaDirName + "/Manual.bcma");
            string CfaOutputFilePath = (inputCfaDirName + '/' + outputCfaFileName);

            // Create Manual Directory
            Directory.CreateDirectory(stagingArea + '/' + inputCfaDirName);
            // Copy bcma file to the designated directory
            FileUtil.CopyFileOrDirectory(AssetDatabase.GetAssetPath(PlayerSettings.N3DS.GetManualFile()), stagingArea + '/' + CfaRomFilePath);

            StringBuilder args = new StringBuilder();
            args.Append(" -f data");

            args.Append(" -rsf \"");
            args.Append(CtrSdkRoot + "/resources/specfiles/Manual.rsf");
            args.Append("\"");

            args.Append(" -DROMFS_ROOT=\"");
            args.Append(inputCfaDirName); // Directory where bcma data is placed.
            args.Append("\"");

            args.Append(" -DMANUAL_DISCLOSURE=");
            // Disclosure is passed to the manual spec file as a true or false macro.
            args.Append(PlayerSettings.N3DS.GetIfDiscloseManual() ? "true" : "false");

            args.Append(" -o \"");
            args.Append(CfaOutputFilePath);
            args.Append("\"");

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = '"' + CtrSdkRoot + "\\tools\\CommandLineTools\\ctr_makerom32.exe" + '"';
            psi.Arguments = args.ToString();
            psi.WorkingDirectory = stagingArea;

            string outputCfaFilePath = stagingArea + Path.DirectorySeparatorChar + CfaOutputFilePath;
            string result = Run(psi, new Progress("N3DS build", "Creating Archived file (.cfa)...", progress.Advance()).Show, "Unable to create Archive .cfa");
            // Like the other tool steps, only the presence and size of Manual.cfa decide success.
            if (!File.Exists(outputCfaFilePath) || new FileInfo(outputCfaFilePath).Length == 0)
            {
                UnityEngine.Debug.LogError(string.Format("MakeRom failed:\n{0} {1}", psi.FileName, psi.Arguments));
                UnityEngine.Debug.LogError(result);
                throw new UnityEngine.UnityException("MakeCfa failed");
            }

            return outputCfaFilePath;
        }

        /// <summary>
        /// Builds the card image in order. It makes the staging path absolute, links, writes the
        /// RSF, picks the banner, converts icons, makes banner and icon, moves Data into RomFS,
        /// then runs ctr_makerom32.
        /// </summary>
        private void CreateCCI(bool developmentBuild, List<string> cfaList, string installPath, string stagingArea)
        {
            string inputContentDirectory = Directory.GetCurrentDirectory(); // The path of where the input files are placed(content directory).
            stagingArea = inputContentDirectory + Path.DirectorySeparatorChar + stagingArea;

            // Linking runs first because the card command needs the .axf path.
            string axf = CreateAXF(developmentBuild, stagingArea);
            string rsf = CreateRSF(developmentBuild, stagingArea);

            // arg for extra banner items
            string iFile = TryGetTargetIconFileName(stagingArea);

            string romFsRoot = Path.Combine(stagingArea, "RomFS");

            String cbmd = null;
            // Use the user banner if present
            String bnrFile = TryGetUserBNR();
            if (bnrFile == null)
            {
                cbmd = TryCreateCBMD(stagingArea);
                if (cbmd != null)
                {
                    bnrFile = stagingArea + Path.DirectorySeparatorChar + "Banner.bnr";
                }
                else
                {
                    bnrFile = CtrSdkRoot + "\\resources\\banner\\Default.bnr";
                }
            }

            // These conversions run before MakeBannerAndOrIcon because the spec file names the
            // converted NW4C icons. A raw TGA that is missing is skipped.
            ConvertTgaToNintendoTga(stagingArea, iconLargeRawName, iconLargeSafeName);
            ConvertTgaToNintendoTga(stagingArea, iconSmallRawName, iconSmallSafeName);

            MakeBannerAndOrIcon(stagingArea, bnrFile, cbmd, iFile);

            // When no icon was made, the SDK's default icon is used in the card.
            if (iFile == null)
            {
                iFile = CtrSdkRoot + "\\resources\\banner\\Default.icn";
            }

            // Finally make the CCI file
            Directory.CreateDirectory(romFsRoot);
            // RomFS\Data matches HostRoot: RomFS in the RSF and -DROMFS_ROOT="RomFS" below.
            FileUtil.MoveFileOrDirectory(stagingArea + "\\Data", romFsRoot + "\\Data");

            // Which build category? (Warn: User option should be guaranteed to be supported.)
            var targetPlatform = (int)PlayerSettings.N3DS.targetPlatform & 0x000000FF;
            var SNAKE = (targetPlatform & 2) != 0;
            // Rows follow the build category and the column follows bit 1 of the target platform.
            // For example category 0 with bit 1 set gives "ExtApplication.desc".
            string appType = descFileNames[(int)PlayerSettings.N3DS.buildCategory, SNAKE ? 1 : 0];

            string title = ("game");

            // Set arguments to call make card app using desc files and RSF script
            StringBuilder args = new StringBuilder();

            args.Append(" -f card \"");
            args.Append(axf);
            args.Append("\" ");

            args.Append("-desc \"" + CtrSdkRoot + "\\resources\\specfiles\\" + appType);
            args.Append("\" ");

            args.Append("-banner \"" + bnrFile);
            args.Append("\" ");

            args.Append("-icon \"");
            args.Append(iFile);
            args.Append('"');

            // Setup RomFs process "Content1" of content for additional Processes and manual data.
            if (cfaList.Count > 0)
            {
                // Content indexes start at 1. For example two CFA files give ":1" and ":2".
                for (int i = 0; i < cfaList.Count; i++)
                {
                    args.Append(" -content \"");
                    var CfaPath = cfaList[i];
                    args.AppendLine(CfaPath + "\":" + (i + 1).ToString());
                }
            }

            // RSF needed for final CCI creation
            args.Append(" -rsf \"");
            args.Append(rsf);
            args.Append("\" -DROMFS_ROOT=\"RomFS\"");
            args.Append(" -DTITLE=\"");
            args.Append(title);
            args.Append("\"");
            args.Append(" -o \"");
            args.Append(installPath);
            args.Append("\"");

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = '"' + CtrSdkRoot + "\\tools\\CommandLineTools\\ctr_makerom32.exe" + '"';
            psi.Arguments = args.ToString();
            psi.WorkingDirectory = stagingArea;

            string result = Run(psi, new Progress("N3DS build", "Creating ROM file (.cci)...", progress.Advance()).Show, "Unable to create ROM .cci");
            // The card image is written straight to installPath, so that is where its presence and
            // size are checked.
            if (!File.Exists(installPath) || new FileInfo(installPath).Length == 0)
            {
                UnityEngine.Debug.LogError(string.Format("MakeRom failed:\n{0} {1}", psi.FileName, psi.Arguments));
                UnityEngine.Debug.LogError(result);
                throw new UnityEngine.UnityException("MakeRom failed");
            }
        }

        /// <summary>
        /// Converts a TGA in directoryName to RGB565 with the -ap option, output in the same
        /// folder. Does nothing when the input is missing.
        /// </summary>
        public void ConvertTgaToNintendoTga(string directoryName, string inputFileName, string outputFileName)
        {
            if (System.IO.File.Exists(directoryName + Path.DirectorySeparatorChar + inputFileName))
            {
                StringBuilder args = new StringBuilder();
                args.Append(inputFileName);
                args.Append(" -f=RGB565 -ap -o=");
                args.Append(outputFileName);

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = '"' + nw4cTextureConverter + '"';
                psi.Arguments = args.ToString();
                psi.WorkingDirectory = directoryName;

                string result = Run(psi, new Progress("N3DS build", "Converting icons ...", progress.Advance()).Show, "Unable to convert Icon");
                if (!File.Exists(directoryName + Path.DirectorySeparatorChar + outputFileName) || new FileInfo(directoryName + Path.DirectorySeparatorChar + outputFileName).Length == 0)
                {
                    UnityEngine.Debug.LogError(string.Format("TextureConverter failed:\n{0} {1}", inputFileName, outputFileName));
                    UnityEngine.Debug.LogError(result);
                    throw new UnityEngine.UnityException("TextureConverter failed");
                }
            }
        }

        /// <summary>
        /// Packs a StreetPass TGA into the file named by outputFileName with ctr_TexturePackager32.
        /// Both names are relative to directoryName, which is the working directory.
        /// </summary>
        private void ConvertTgaToStreetPassIcon(string directoryName, string inputFileName, string outputFileName)
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = '"' + CtrSdkRoot + "\\tools\\CommandLineTools\\ctr_TexturePackager32.exe" + '"';
            psi.Arguments = "-l \"" + inputFileName + "\" " + "-o \"" + outputFileName + "\" -dsl";
            psi.WorkingDirectory = directoryName;

            string result = Run(psi, new Progress("N3DS build", "Converting icons ...", progress.Advance()).Show, "Unable to convert Icon");
            var outputFile = directoryName + '/' + outputFileName;
            if (!File.Exists(outputFile) || new FileInfo(outputFile).Length == 0)
            {
                UnityEngine.Debug.LogError(string.Format("TextureConverter failed:\n{0} {1}", inputFileName, outputFileName));
                UnityEngine.Debug.LogError(result);
                throw new UnityEngine.UnityException("TextureConverter failed");
            }
        }

        /// <summary>
        /// Set by PostProcess from the player package's Tools folder.
        /// </summary>
        private string nw4cTextureConverter = null;

        /// <summary>
        /// Converts a TGA to RGBA8. The converter chooses the output name itself, so the expected
        /// .ctex beside the input is checked afterwards. For example Banner\Top.tga gives
        /// Banner\Top.ctex.
        /// </summary>
        public void ConvertTgaToCtex(string tgaFileName)
        {
            string directoryName = Path.GetDirectoryName(tgaFileName);
            string ctexFileName = directoryName + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(tgaFileName) + ".ctex";

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = '"' + nw4cTextureConverter + '"';
            psi.Arguments = '"' + tgaFileName + "\" -f=RGBA8";
            psi.WorkingDirectory = directoryName;

            string result = Run(psi, new Progress("N3DS build", "Converting images ...", progress.Advance()).Show, "Unable to convert Banner Image");
            if (!File.Exists(ctexFileName) || new FileInfo(ctexFileName).Length == 0)
            {
                UnityEngine.Debug.LogError(string.Format("TextureConverter failed:\n{0} {1}", tgaFileName, ctexFileName));
                UnityEngine.Debug.LogError(result);
                throw new UnityEngine.UnityException("TextureConverter failed");
            }
        }

        /// <summary>
        /// Converts a banner WAV to a .bcwav with the same base name in the same folder, and
        /// returns that path for the SoundFile line.
        /// </summary>
        private string ConvertWavToBcwav(string wavFileName)
        {
            string directoryName = Path.GetDirectoryName(wavFileName);
            string bcwavFileName = directoryName + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(wavFileName) + ".bcwav";

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = '"' + CtrSdkRoot + "\\tools\\CommandLineTools\\ctr_WaveConverter32.exe" + '"';
            psi.Arguments = "-o \"" + bcwavFileName + "\" \"" + wavFileName + '"';
            psi.WorkingDirectory = directoryName;

            string result = Run(psi, new Progress("N3DS build", "Converting audio ...", progress.Advance()).Show, "Unable to convert Banner audio");
            if (!File.Exists(bcwavFileName) || new FileInfo(bcwavFileName).Length == 0)
            {
                UnityEngine.Debug.LogError(string.Format("WaveConverter failed:\n{0} {1}", wavFileName, bcwavFileName));
                UnityEngine.Debug.LogError(result);
                throw new UnityEngine.UnityException("WaveConverter failed");
            }

            return bcwavFileName;
        }

        /// <summary>
        /// Makes the CIA beside the CCI. For example Build\Game.cci gives Build\Game.cia.
        /// </summary>
        private void CreateCIA(string installPath)
        {
            // Create CIA file
            string ciaPath = Path.ChangeExtension(installPath, "cia");

            StringBuilder args = new StringBuilder();
            args.Append(" -cci \"");
            args.Append(installPath);
            args.Append("\" -o \"");
            args.Append(ciaPath);
            args.Append("\"");

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = '"' + CtrSdkRoot + "\\tools\\CommandLineTools\\ctr_makecia32.exe" + '"';
            psi.Arguments = args.ToString();
            psi.WorkingDirectory = Path.GetDirectoryName(installPath);

            string result = Run(psi, new Progress("N3DS build", "Creating downloadable image (.cia)...", progress.Advance()).Show, "Unable to create downloadable .cia image");
            if (!File.Exists(ciaPath) || new FileInfo(ciaPath).Length == 0)
            {
                UnityEngine.Debug.LogError(string.Format("MakeCia failed:\n{0} {1}", psi.FileName, psi.Arguments));
                UnityEngine.Debug.LogError(result);
                throw new UnityEngine.UnityException("MakeCia failed");
            }
        }

        /// <summary>
        /// Read from CTRSDK_ROOT once and cached. If the variable is unset the field stays null, so
        /// the variable is read again on the next call.
        /// </summary>
        public static string CtrSdkRoot
        {
            get
            {
                if (ctrSdkRoot == null)
                    ctrSdkRoot = Environment.GetEnvironmentVariable("CTRSDK_ROOT");
                return ctrSdkRoot;
            }
        }

        public static string CtrSdkRootParent
        {
            get
            {
                // The parent of the SDK root is the fallback base for the NEX and PIA folders.
                if (ctrSdkRootParent == null)
                    ctrSdkRootParent = Directory.GetParent(CtrSdkRoot).FullName;
                return ctrSdkRootParent;
            }
        }

        /// <summary>
        /// CTRNEX_ROOT wins when set and non-empty. Otherwise the folder is CTR_NEX beside the SDK
        /// root.
        /// </summary>
        public static string CtrNexRoot
        {
            get
            {
                if (ctrNexRoot == null)
                {
                    ctrNexRoot = Environment.GetEnvironmentVariable("CTRNEX_ROOT");
                    if (string.IsNullOrEmpty(ctrNexRoot))
                        ctrNexRoot = Path.Combine(CtrSdkRootParent, "CTR_NEX");
                }
                return ctrNexRoot;
            }
        }

        /// <summary>
        /// CTRPIA_ROOT wins when set and non-empty. Otherwise the folder is CTR_PIA beside the SDK
        /// root.
        /// </summary>
        public static string CtrPiaRoot
        {
            get
            {
                if (ctrPiaRoot == null)
                {
                    ctrPiaRoot = Environment.GetEnvironmentVariable("CTRPIA_ROOT");
                    if (string.IsNullOrEmpty(ctrPiaRoot))
                        ctrPiaRoot = Path.Combine(CtrSdkRootParent, "CTR_PIA");
                }
                return ctrPiaRoot;
            }
        }

        public static string IntelligentSystemsRoot
        {
            get
            {
                if (intelligentSystemsRoot == null)
                    intelligentSystemsRoot = Environment.GetEnvironmentVariable("IS_CTR_DIR");
                return intelligentSystemsRoot;
            }
        }

        public static string ArmccRoot
        {
            get
            {
                if (armccRoot == null)
                {
                    armccRoot = Environment.GetEnvironmentVariable("ARMCC5BIN");
                    // A 64-bit editor process uses the bin64 folder next to the one ARMCC5BIN
                    // names.
                    if (System.IntPtr.Size == 8) armccRoot = Path.Combine(armccRoot, "../bin64");
                }
                return armccRoot;
            }
        }

        public static string LibsDir
        {
            get
            {
                if (libsDir == null)
                {
                    // Resolves to the N3DS playback engine folder plus "\Libs", cached after the
                    // first call.
                    libsDir = BuildPipeline.GetPlaybackEngineDirectory(BuildTarget.N3DS, 0);
                    libsDir = libsDir + Path.DirectorySeparatorChar;
                    libsDir = libsDir + "Libs";
                }
                return libsDir;
            }
        }

        /// <summary>
        /// Caches for the static path properties, filled on first use and kept for the life of the
        /// editor domain.
        /// </summary>
        private static string ctrSdkRoot = null;
        private static string ctrSdkRootParent = null;
        private static string ctrNexRoot = null;
        private static string ctrPiaRoot = null;
        private static string intelligentSystemsRoot = null;
        private static string armccRoot = null;
        private static string libsDir = null;

        /// <summary>
        /// Each table is indexed by a player setting, as traced where it is used. regionNames is
        /// 1-based and the others are 0-based.
        /// </summary>
        private static readonly string[] regionNames = new string[]{ "Japan", "America", "Europe", "China", "Korea", "Taiwan", "All" };
        private static readonly string[] mediaSizeNames = new string[]{ "128MB", "256MB", "512MB", "1GB", "2GB" };
        private static readonly string[] saveDataSizeNames = new string[]{ "0KB", "128KB", "512KB", "1MB" };
        private static readonly string[] logoStyleNames = new string[]{ "Nintendo", "Distributed", "iQue", "Licensed" };
        private readonly string[] alwaysLinkedLibNames = new string[]{
            "gles2", "nn_ac", "nn_act", "nn_applet", "nn_boss", "nn_cec", "nn_cfg", "nn_crypto", "nn_cryptoRsa", "nn_cx", "nn_dbm", "nn_dev", "nn_dlp",
            "nn_dsp", "nn_err", "nn_erreula", "nn_fnd", "nn_font", "nn_friends", "nn_fs", "nn_fshio", "nn_gd", "nn_gr", "nn_gxlow", "nn_hid", "nn_hidlow", "nn_http",
            "nn_init", "nn_ir", "nn_jpegmp", "nn_math", "nn_mic", "nn_midi", "nn_ndm", "nn_news", "nn_ngc", "nn_nstd", "nn_nwm", "nn_os", "nn_phtsel", "nn_pl",
            "nn_ptm", "nn_rdt", "nn_snd", "nn_socket", "nn_srv", "nn_ssl", "nn_svc", "nn_svcDbg", "nn_swkbd", "nn_tpl",
            "nn_ubl", "nn_uds", "nn_ulcd", "nn_util", "nn_voicesel", "nn_webbrs", "nn_y2r", "rtport" };
        private readonly string[] devLibNames = new string[]{ "nn_dbg", "nn_hio" };
        private readonly string[] nexLibNames = new string[]{
            "DDLTypes", "JugemAuthenticationClient", "JugemDataStoreClient", "JugemErrorCodeConverter", "JugemIndependentServerClient",
            "JugemLoginClient", "JugemMatchmakeClient", "JugemMatchmakeRefereeClient", "JugemRanking2Client",
            "JugemRankingClient", "JugemServiceItemClient", "JugemSubscriberClient", "JugemUtilityClient", "MatchmakingClient",
            "MessagingClient", "NATTraversalClient", "NetZ", "NetZExt", "OnlineCore", "osdk_zlib", "ParseTree", "RendezVousClient", "RendezVousCommon",
            "VSocket" };
        private readonly string[] piaLibNames = new string[]{ "pia_chat", "pia_clone", "pia_common", "pia_inet", "pia_local", "pia_pead", "pia_reckoning", "pia_session", "pia_sync", "pia_transport", "pia_util" };
        private readonly string[] amiiboLibNames = new string[]{ "nn_nfp" };
        private readonly string[] miiverseLibNames = new string[]{ "nn_olv" };
        private readonly string[] faceTrackingLibNames = new string[]{ "nn_qtm" };
        private readonly string[] mobiclipLibNames = new string[]{ "mw_mo_DspAdpcmAudioDecoder", "mw_mo_FastAudioDecoder", "mw_mo_FilterDeblocker", "mw_mo_ImaadpcmAudioDecoder", "mw_mo_MobiclipVideoDecoder", "mw_mo_MoflexDemuxer" };
        /// <summary>
        /// Ends with a closing quote so that it finishes the quoted --userlibpath argument started
        /// by the caller.
        /// </summary>
        private static readonly string releaseDirName = "\\libraries\\CTR-TS.Process.MPCore\\release\"";
        /// <summary>
        /// Rows are build categories and columns are normal and SNAKE description files. The
        /// DlpChild row has no SNAKE entry.
        /// </summary>
        private static string[,] descFileNames = new string[,]{ { "Application.desc", "ExtApplication.desc" }, { "DlpChild.desc", null }, { "DemoVersion.desc", "ExtDemoVersion.desc" }, { "Patch.desc", "ExtPatch.desc" } };
        /// <summary>
        /// Indexed directly by the build category setting to fill the RSF Category field.
        /// </summary>
        private readonly string[] buildCategories = new string[] { "Application", "DlpChild", "Demo", "AddOnContents" };

        /// <summary>
        /// Both folders are relative, so they resolve against the editor's current directory.
        /// </summary>
        private static string bannerDirName = "Assets" + Path.DirectorySeparatorChar + "3dsBanner";
        private static string streetPassDirName = "Assets" + Path.DirectorySeparatorChar + "StreetPassIcons";

        public static string GetAssetsDir(string stagingArea)
        {
            // Backup 2 directories from staging area (which is the 'build' dir) to get to project dir, then descend into the Assets subdir
            var buildDir = Directory.GetParent(stagingArea).FullName;
            var projectDir = Directory.GetParent(buildDir).FullName;
            return projectDir + Path.DirectorySeparatorChar + "Assets";
        }

        public static string BannerDirName { get { return bannerDirName; } }
        public static string StreetPassDirName { get { return streetPassDirName; } }

        // Makes sure all the tga files in the banner asset folder are .ctex except for the .icn files
        private void PrepareBannerDirectory(string dir)
        {
            // Un-nest any directories in the banner directory so we process all files wherever they are. Any
            // icons in the banner folder will be taken from any subfolder
            var subDirs = Directory.GetDirectories(dir);
            foreach (var subDir in subDirs)
            {
                // Subfolders are processed first, depth-first, so TGAs at any depth get converted.
                PrepareBannerDirectory(subDir);
            }

            // Convert any .tga files in the banner folder to .ctex, except for preprocessed Nintendo icons e.g. IconLarge/Small from iQue sample
            var tgaFiles = Directory.GetFiles(dir);
            var alreadyPresent = new string[] { iconSmallSafeName, iconLargeSafeName };
            foreach (var file in tgaFiles)
            {
                // Only the lowercase ".tga" extension is matched, while the skip-name check below
                // ignores case.
                if (Path.GetExtension(file) == ".tga")
                {
                    // Files named like the converted NW4C icons, in any case, are left alone.
                    if (Array.Find(alreadyPresent, t => String.Compare(t, Path.GetFileName(file), true) == 0) == null)
                    {
                        ConvertTgaToCtex(file);
                    }
                }
            }
        }

        /// <summary>
        /// Converts each top-level TGA in the StreetPass asset folder to a .ctpk beside it, then
        /// moves that result into outputDirName under the original TGA file name.
        /// </summary>
        private void ProcessStreetPassIcons(string stagingArea, string outputDirName)
        {
            string dir = PostProcessN3DS.StreetPassDirName;
            if (Directory.Exists(dir))
            {
                foreach (var img in Directory.GetFiles(dir, "*.tga", System.IO.SearchOption.TopDirectoryOnly))
                {
                    var imgFileName = Path.GetFileName(img);

                    var directoryImgFile = Path.GetDirectoryName(img);
                    var outputImgFileName = Path.GetFileNameWithoutExtension(imgFileName) + ".ctpk";

                    ConvertTgaToStreetPassIcon(directoryImgFile, imgFileName, outputImgFileName);

                    // outputDirName ends with a backslash, so the name is appended directly. For
                    // example "Cec.tga" packed as Cec.ctpk is moved to "...\Data\Icons\Cec.tga".
                    string outputFile = outputDirName + imgFileName;
                    File.Move(directoryImgFile + '/' + outputImgFileName, outputFile);
                }
            }
        }

        /// <summary>
        /// Returns null when the staging area has no Banner folder. Otherwise it converts the TGAs,
        /// turns Banner\Model into Banner.cbmd and returns its path, or throws if that file is
        /// missing or empty.
        /// </summary>
        private string TryCreateCBMD(string stagingArea)
        {
            string dir = stagingArea + Path.DirectorySeparatorChar + "Banner";
            if (Directory.Exists(dir))
            {
                PrepareBannerDirectory(dir);

                var modelDir = dir + Path.DirectorySeparatorChar + "Model";
                var outputPath = stagingArea + Path.DirectorySeparatorChar + "Banner.cbmd";
                var args = '"' + modelDir + "\" \"" + outputPath + '\"';

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = '"' + CtrSdkRoot + "\\tools\\CommandLineTools\\ctr_BannerModelConverter32.exe" + '"';
                psi.Arguments = args;
                psi.WorkingDirectory = modelDir;
                string result = Run(psi, new Progress("N3DS build", "Creating banner model ...", progress.Advance()).Show, "Unable to create banner model");
                if (!File.Exists(outputPath) || new FileInfo(outputPath).Length == 0)
                {
                    UnityEngine.Debug.LogError(string.Format("ctr_BannerModelConverter32.exe failed:\n{0}", outputPath));
                    UnityEngine.Debug.LogError(result);
                    throw new UnityEngine.UnityException("BannerModelConverter failed");
                }

                return outputPath;
            }
            return null;
        }

        /// <summary>
        /// Returns the full path of the first .bnr file in the banner directory, or null if there is none
        /// </summary>
        public static string TryGetUserBNR()
        {
            // Only the top level of the banner asset folder is searched. The extension is compared
            // in lowercase, so ".BNR" also matches.
            string dir = BannerDirName;
            if (Directory.Exists(dir))
            {
                var files = Directory.GetFiles(dir);
                foreach (var f in files)
                {
                    if (Path.GetExtension(f).ToLower() == ".bnr")
                    {
                        return Path.GetFullPath(f);
                    }
                }
            }
            return null;
        }

        private string TryGetTargetIconFileName(string stagingArea)
        {
            const string rawIconLargeFileName = "IconLarge.tga";
            const string rawIconSmallFileName = "IconSmall.tga";
            string iconFileName = null;

            // Both raw TGAs must exist at the staging root; only then is the future Icon.icn path
            // returned.
            string dataDir = stagingArea + Path.DirectorySeparatorChar;
            if (File.Exists(dataDir + rawIconLargeFileName) && File.Exists(dataDir + rawIconSmallFileName))
                iconFileName = dataDir + this.iconFileName;
            else
                iconFileName = null;

            return iconFileName;
        }

        /// <summary>
        /// Writes Application.rsf as indented key-value text into the staging area and returns its
        /// path. Most values come from player settings.
        /// </summary>
        private string CreateRSF(bool developmentBuild, string stagingArea)
        {
            const string rsfFilename = "Application.rsf";
            string rsfPath = stagingArea + "\\" + rsfFilename;

            // Set all the RSF flags
            progress.Step("N3DS build", "Creating " + rsfFilename);
            StringBuilder rsf = new StringBuilder();

            rsf.AppendLine("BasicInfo:");
            rsf.Append("  Title: ");
            rsf.AppendLine(PlayerSettings.N3DS.title);
            string productCode = PlayerSettings.N3DS.productCode;
            // Only an empty product code leaves the line out; a null one still writes the key.
            if (productCode != string.Empty)
            {
                rsf.Append("  ProductCode: ");
                rsf.AppendLine(productCode);
            }
            // The low byte of each setting indexes its name table. For example media size 0 gives
            // "128MB".
            int mediaSize = (int)PlayerSettings.N3DS.mediaSize & 0xFF;
            int logoStyle = (int)PlayerSettings.N3DS.logoStyle & 0xFF;
            rsf.Append("  MediaSize: ");
            rsf.AppendLine(mediaSizeNames[mediaSize]);
            rsf.Append("  Logo: ");
            rsf.AppendLine(logoStyleNames[logoStyle]);

            rsf.AppendLine();
            rsf.AppendLine("TitleInfo:");
            rsf.Append("  Category: ");
            // Entries without a matching category index make this lookup throw.
            rsf.AppendLine(buildCategories[PlayerSettings.N3DS.buildCategory]);
            // Only demos write a DemoIndex.
            if (PlayerSettings.N3DS.buildCategory == (int)PlayerSettings.N3DS.BuildCategory.Demo)
            {
                rsf.AppendLine("  DemoIndex: " + PlayerSettings.N3DS.demoIndex);
            }
            rsf.Append("  UniqueId: ");
            rsf.AppendLine(PlayerSettings.N3DS.applicationId.ToLower());  // App ID must be lowercase.

            rsf.AppendLine();
            rsf.AppendLine("Rom:");
            rsf.AppendLine("  HostRoot: RomFS");
            if (PlayerSettings.N3DS.useSaveData)
            {
                // Bear in mind, if this is 0 the game can't install with User Settings flags
                rsf.Append("  SaveDataSize: ");
                int saveDataSize = (int)PlayerSettings.N3DS.saveDataSize & 0xFF;
                rsf.AppendLine(saveDataSizeNames[saveDataSize]);
            }

            rsf.AppendLine();
            rsf.AppendLine("AccessControlInfo:");
            if (PlayerSettings.N3DS.useExtSaveData)
            {
                // Access to user generated data
                rsf.AppendLine("  UseExtSaveData: True");
                // 2 zeroes in HEX
                rsf.Append("  ExtSaveDataNumber: ");
                rsf.AppendLine(PlayerSettings.N3DS.extSaveDataNumber);

                // Access to special directories (dev only)
                if (PlayerSettings.N3DS.allowDirectSDMC)
                {
                    rsf.AppendLine("  FileSystemAccess:");
                    rsf.AppendLine("   - DirectSdmc");
                    if (developmentBuild)
                    {
                        rsf.AppendLine("   - Debug");
                    }
                }
            }
            else
            {
                rsf.AppendLine("  UseExtSaveData: False");
            }

            rsf.AppendLine();
            rsf.AppendLine("SystemControlInfo:");
            rsf.Append("  StackSize: ");
            // The setting is in kilobytes. For example 256 gives 262144.
            int stackSize = PlayerSettings.N3DS.stackSizeK * 1024;
            rsf.AppendLine(stackSize.ToString());
            rsf.AppendLine();

            rsf.AppendLine("Option:");
            rsf.Append("  EnableCompress: ");
            rsf.AppendLine("False");

            // Save the file to the staging area
            string currentDirectory = System.IO.Directory.GetCurrentDirectory();
            // The working directory is switched so that the relative rsfFilename lands in the
            // staging area, then it is switched back.
            System.IO.Directory.SetCurrentDirectory(stagingArea);
            System.IO.File.WriteAllText(rsfFilename, rsf.ToString());
            System.IO.Directory.SetCurrentDirectory(currentDirectory);

            return rsfPath;
        }

        /// <summary>
        /// Used for Install-in-build-folder builds. It replaces Media\Data, Native and Plugins
        /// under the developer build\N3DS folder with this build's output.
        /// </summary>
        private void CopyDataToBuildsFolder(bool developmentBuild, string stagingArea)
        {
            // Move the assets to the staging area
            string developerFolder = Unsupported.GetBaseUnityDeveloperFolder();
            string buildFolder = Path.Combine(developerFolder, "build");
            string platformFolder = Path.Combine(buildFolder, "N3DS");
            progress.Step("N3DS build", "Move build assets to Builds folder");

            // Create RomFS\Data folder and move content there (including 3dsData.pack)
            string romFsRoot = Path.Combine(platformFolder, "Media");
            FileUtil.DeleteFileOrDirectory(romFsRoot);
            System.IO.Directory.CreateDirectory(romFsRoot);
            // Data moves into Media instead of RomFS, which plays the same role here as the ROM
            // root.
            FileUtil.MoveFileOrDirectory(stagingArea + "/Data", romFsRoot + "/Data");

            // Create Native Folder
            string outputNativeDir = Path.Combine(platformFolder, "Native");
            FileUtil.DeleteFileOrDirectory(outputNativeDir);
            FileUtil.MoveFileOrDirectory(stagingArea + "/Native", outputNativeDir);

            // Copy native plugins
            string pluginsDir = Path.Combine(platformFolder, "Plugins");
            PluginFileList pluginFiles = new PluginFileList();
            List<string> pluginDependencyList = new List<string>();

            FileUtil.DeleteFileOrDirectory(pluginsDir);
            // Plugins are copied for the current build type. The collected lists are not used for
            // linking here.
            CopyNativePluginFiles(developmentBuild, pluginFiles, pluginDependencyList, pluginsDir);
        }

        /// <summary>
        /// True only for square images 48 or 40 pixels wide.
        /// </summary>
        private bool IsStreetPassIconSize(System.Drawing.Bitmap bitmap)
        {
            int w = bitmap.Width;
            int h = bitmap.Height;
            return (w == h) && ((w == 48) || (w == 40));
        }
    }
}
