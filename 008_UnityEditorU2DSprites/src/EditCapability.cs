using System;

namespace UnityEditor.U2D.Sprites
{
    /// <summary>
    /// What a sprite data provider lets the sprite editor change; undo records it as a whole.
    /// </summary>
    [Serializable]
    internal struct EditCapability
    {
    }
}
