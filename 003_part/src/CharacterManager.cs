/*
 * Adds characters to the scene by cloning m_archerObject.
 */
using UnityEngine;

public partial class CharacterManager : MonoBehaviour
{
    void Start()
    {
        
    }

    public void SpawnCharacter(int characterType)
    {
        // The clone keeps the original's position and rotation.
        Instantiate(m_archerObject);
    }
}
