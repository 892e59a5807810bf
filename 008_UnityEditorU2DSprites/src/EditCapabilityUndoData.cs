/*
 * Holds two EditCapability values, data and originalData, in one serializable struct.
 */
using System;
using UnityEngine;

namespace UnityEditor.U2D.Sprites
{
    [Serializable]
    internal struct EditCapabilityUndoData
    {
        public EditCapability data;
        public EditCapability originalData;
    }
}
