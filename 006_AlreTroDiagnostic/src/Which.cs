using System;
using NiceIO;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Shell;

namespace AlreTro.Diagnostic
{
    static class Which
    {
        public static NPath Run(string name)
        {
            // Uses "where" on Windows and "which" elsewhere to find the executable on the search
            // path.
            var result = Shell.Execute(new ExecuteArgs { Executable = PlatformUtils.IsWindows() ? "where" : "which", Arguments = name });
            // A failing exit code or empty output means nothing was found, and the caller gets
            // null.
            if (result.ExitCode != 0 || string.IsNullOrWhiteSpace(result.StdOut))
            {
                return null;
            }
            // The tool prints one match a line ("where" prints every match), so the first line is
            // the one the search path runs.
            return result.StdOut.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)[0].Trim().ToNPath();
        }
    }
}
