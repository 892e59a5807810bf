using UnityEngine;

// Make an object copy the spin of another
public class MatchRot : MonoBehaviour {

	public GameObject parent;

	/// <summary>
	/// Runs after other updates, so it reads the parent's rotation for this frame.
	/// </summary>
	void LateUpdate () {
		// Get rotation of parent
		Vector3 elParent = parent.transform.localEulerAngles;
		// Keeps own x and y; only z is overwritten.
		Vector3 elMio = transform.localEulerAngles;

		// Set own z spin to the reverse of parent's y spin
		elMio.z = -elParent.y;
		
		// Set transform to fixed rotation
		transform.localEulerAngles = elMio;
	}

}
