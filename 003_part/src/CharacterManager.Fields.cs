using UnityEngine;

public partial class CharacterManager : MonoBehaviour
{
    // The archer prefab that SpawnCharacter instantiates.
    public GameObject m_archerObject;
}
