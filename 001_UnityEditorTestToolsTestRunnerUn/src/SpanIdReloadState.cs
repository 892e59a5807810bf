/*
 * Groups the in-flight span with per-key iteration counters so they serialize together.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEditor.TestTools.TestRunner.UnityTestProtocol
{
    [Serializable]
    internal class SpanIdReloadState
    {
        public SpanIdEntry inFlightSpan;
        /// <summary>
        /// The elements are structs, so changing a counter means reassigning its list slot.
        /// </summary>
        public List<IterationEntry> iterationCounters = new List<IterationEntry>();
    }
}
