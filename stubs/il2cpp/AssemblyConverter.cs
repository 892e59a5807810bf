// Stand-in for the IL-to-C++ converter, which would outgrow all its callers: one .cpp per assembly, one empty C++ function a method.
using Mono.Cecil;
using NiceIO;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Unity.IL2CPP
{
    public static class AssemblyConverter
    {
        // Writes each assembly (and those in the directories) as C++ into outputDir, recording which file holds each method.
        public static IEnumerable<NPath> ConvertAssemblies(NPath[] directories, NPath[] assemblies, NPath outputDir, NPath dataFolder, NPath symbolsFolder,
            NPath executableAssembliesFolderOnDevice, NPath monoLibFolderOnDevice, NPath monoEtcFolderOnDevice, NPath[] searchDirs, string entryAssemblyName, NPath[] extraTypesFiles)
        {
            outputDir.EnsureDirectoryExists();
            var written = new List<NPath>();
            var codes = new List<StringBuilder>();
            var hasMain = false;
            foreach (var path in assemblies.Concat(directories.SelectMany(d => d.Files("*.dll"))))
            {
                using (var assembly = AssemblyDefinition.ReadAssembly(path))
                {
                    var file = outputDir.Combine(assembly.Name.Name + ".cpp");
                    var code = new StringBuilder("// Generated from " + assembly.Name.FullName + "\nextern \"C\" {\n");
                    foreach (var method in assembly.Modules.SelectMany(m => m.GetTypes()).SelectMany(t => t.Methods))
                    {
                        code.AppendFormat("// {0}\nvoid {1}() {{}}\n", method.FullName, FunctionNameFor(assembly, method));
                        MethodToSourceFileMap.Instance.Add(method.FullName, file);
                    }
                    code.Append("}\n");
                    var entryPoint = assembly.EntryPoint;
                    if (entryPoint != null && !hasMain && (entryAssemblyName == null || entryAssemblyName == assembly.Name.Name))
                    {
                        code.AppendFormat("int main() {{ {0}(); return 0; }}\n", FunctionNameFor(assembly, entryPoint));
                        hasMain = true;
                    }
                    written.Add(file);
                    codes.Add(code);
                }
            }
            // The program links without an entry point too: its main then only returns.
            if (!hasMain && codes.Count > 0)
                codes[0].Append("int main() { return 0; }\n");
            for (var i = 0; i < written.Count; i++)
                written[i].WriteAllText(codes[i].ToString());
            return written;
        }

        // The metadata token tells apart methods whose full names differ only by their generic parameters.
        static string FunctionNameFor(AssemblyDefinition assembly, MethodDefinition method)
        {
            return SourceCodeSearcher.FunctionNameFor(assembly.Name.Name + "::" + method.FullName) + "_" + method.MetadataToken.RID;
        }
    }
}
