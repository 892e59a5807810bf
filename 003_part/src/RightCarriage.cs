using UnityEngine;

// Prevent carriage spinning by resetting rotation every frame
public class RightCarriage : MonoBehaviour {

	public Quaternion initRot;

	void Start(){
		initRot = transform.rotation;
	}

	/// <summary>
	/// Uses world rotation, so any parent spin is undone every frame.
	/// </summary>
	void Update () {
		// Set own rotation to remain the same as initial
		transform.rotation = initRot;
	}

}
