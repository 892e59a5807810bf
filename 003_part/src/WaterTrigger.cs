using UnityEngine;
using UnityStandardAssets.Characters.FirstPerson;

// Represents the beach, which is the central trigger
public class WaterTrigger : MonoBehaviour {

	public GameObject player;

	private Vector3 initpos;
	private Vector3 initrot;
	private Vector3 camrot;

	void Start() {
		// Sometimes you get stucj at the central interaction, so reset that

		initpos = player.transform.position;
		initrot = player.transform.eulerAngles;
		camrot = Camera.main.transform.eulerAngles;
	}

	/// <summary>
	/// Any collider, or none, resets the player; no check on what entered.
	/// </summary>
	public void OnTriggerEnter(Collider other) {
		Debug.Log("TOUCHWATER");
		player.transform.position = initpos;
		player.transform.eulerAngles = initrot;
		Camera.main.transform.eulerAngles = camrot;
	}
}
