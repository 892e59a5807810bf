/*
 * Serializable structs that pair a span key with either an iteration count or a span ID and
 * iteration.
 */
using System;

namespace UnityEditor.TestTools.TestRunner.UnityTestProtocol
{
    [Serializable]
    internal struct IterationEntry
    {
        public string spanKey;
        public int count;
    }

    [Serializable]
    internal struct SpanIdEntry
    {
        public string spanKey;
        public string spanId;
        public int iteration;
    }
}
