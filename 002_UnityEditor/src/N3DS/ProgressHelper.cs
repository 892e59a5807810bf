using System;

namespace UnityEditor.N3DS
{
    /// <summary>
    /// Feeds the build's progress bar: Reset sets the expected number of steps, and each Step or
    /// Advance moves the bar on by one of them.
    /// </summary>
    internal class ProgressHelper
    {
        float m_Total = 1.0f;
        float m_Done = 0.0f;

        public void Reset(float total)
        {
            m_Total = total;
            m_Done = 0.0f;
        }

        public float Advance()
        {
            m_Done += 1.0f;
            return m_Done / m_Total;
        }

        public void Step(string title, string info)
        {
            if (EditorUtility.DisplayCancelableProgressBar(title, info, Advance()))
                throw new ProcessAbortedException(title);
        }
    }

    internal class ProcessAbortedException : Exception
    {
        public ProcessAbortedException(string title) : base(title + " was cancelled")
        {
        }
    }
}
