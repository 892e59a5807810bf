/*
 * Keeps span ID state in an editor ScriptableSingleton, whose serialized fields survive script
 * reloads. Load returns the held object itself, so the next Load sees edits made to it even
 * without a Save.
 */
namespace UnityEditor.TestTools.TestRunner.UnityTestProtocol
{
    internal class ScriptableSingletonSpanIdStore : ISpanIdStateStore
    {
        public SpanIdReloadState Load() => ScriptableSingleton<SpanIdStateHolder>.instance.State;
        public void Save(SpanIdReloadState state) => ScriptableSingleton<SpanIdStateHolder>.instance.State = state;
    }

    internal class SpanIdStateHolder : ScriptableSingleton<SpanIdStateHolder>
    {
        [UnityEngine.SerializeField]
        private SpanIdReloadState _state = new SpanIdReloadState();

        public SpanIdReloadState State
        {
            get => _state;
            set => _state = value;
        }
    }
}
