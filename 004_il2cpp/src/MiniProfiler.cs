/*
 * Times nested sections of a run. When the outermost section ends, it writes every recorded
 * section to the configured file as a JSON array and resets itself. Sections are recorded only
 * when Enable or ConfigureOutput was called before they end.
 */
using NiceIO;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Unity.MiniProfiling
{
    public static class MiniProfiler
    {
        internal static readonly List<KeyValuePair<string, long>> Sections = new List<KeyValuePair<string, long>>();
        static bool enabled;
        static NPath output;
        static int depth;

        public static void Enable()
        {
            enabled = true;
        }

        public static void ConfigureOutput(NPath path)
        {
            output = path;
        }

        // Times the section; when the outermost one ends, the configured output gets every section as JSON.
        public static IDisposable Section(string name)
        {
            depth++;
            return new Timer(name);
        }

        class Timer : IDisposable
        {
            readonly string name;
            readonly Stopwatch stopwatch = Stopwatch.StartNew();

            public Timer(string name)
            {
                this.name = name;
            }

            public void Dispose()
            {
                if (enabled || output != null)
                    Sections.Add(new KeyValuePair<string, long>(name, stopwatch.ElapsedMilliseconds));
                // Inner sections end first, so they are listed before the sections that enclose
                // them, e.g. [{"name":"inner","ms":3},{"name":"outer","ms":9}].
                if (--depth > 0)
                    return;
                if (output != null)
                    File.WriteAllText(output, "[" + string.Join(",", Sections.Select(s => string.Format("{{\"name\":\"{0}\",\"ms\":{1}}}", s.Key, s.Value))) + "]");
                // Everything is reset after the outermost section, so the next run must call
                // Enable or ConfigureOutput again.
                output = null;
                enabled = false;
                Sections.Clear();
            }
        }
    }
}
