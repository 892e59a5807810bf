/*
 * Defines where span ID state that must outlast reloads is read and written.
 */
namespace UnityEditor.TestTools.TestRunner.UnityTestProtocol
{
    internal interface ISpanIdStateStore
    {
        SpanIdReloadState Load();
        void Save(SpanIdReloadState state);
    }
}
