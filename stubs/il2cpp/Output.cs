// Stand-in for the statistics writer, the profiler snapshot and the console channels of il2cpp: they write what they are given.
using NiceIO;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.IL2CPP.Statistics;
using Unity.MiniProfiling;

namespace Unity.IL2CPP.Common
{
    public class ConsoleOutput
    {
        public static readonly ConsoleOutput Info = new ConsoleOutput();

        public TextWriter Stdout => System.Console.Out;
    }
}

namespace Unity.MiniProfiling
{
    public class ProfilerSnapshot
    {
        public readonly List<KeyValuePair<string, long>> Sections;

        ProfilerSnapshot(List<KeyValuePair<string, long>> sections)
        {
            Sections = sections;
        }

        public static ProfilerSnapshot Capture()
        {
            return new ProfilerSnapshot(MiniProfiler.Sections.ToList());
        }
    }
}

namespace Unity.IL2CPP.Statistics
{
    public static class StatisticsGenerator
    {
        public static NPath DetermineAndSetupOutputDirectory()
        {
            return StatisticsOptions.StatsOutputDir.MakeAbsolute().EnsureDirectoryExists();
        }

        // Writes statistics.txt: the arguments, the counters, the profiled sections and the converted files.
        public static void Generate(NPath outputDirectory, NPath generatedCppDir, StatsService stats, ProfilerSnapshot snapshot, string[] args, IEnumerable<NPath> convertedFiles)
        {
            var writer = new StringWriter();
            writer.WriteLine("Arguments: " + string.Join(" ", args));
            writer.WriteLine("Generated C++: " + generatedCppDir);
            stats.WriteStats(writer);
            foreach (var section in snapshot.Sections)
                writer.WriteLine("Section {0}: {1} ms", section.Key, section.Value);
            foreach (var file in convertedFiles ?? new NPath[0])
                writer.WriteLine("Converted: " + file);
            outputDirectory.Combine("statistics.txt").WriteAllText(writer.ToString());
        }
    }
}
