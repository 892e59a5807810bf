using UnityEngine;

// Handles walk-through triggers
public class GameTrigger : MonoBehaviour {

	public int triggerId;
	public TextDisplay td;

	// Keeps count of number of triggers touched (used to start central interaction)
	public static int triggered = 0;

	// Resets to zero at game start
	void Start() {
		triggered = 0;
	}

	void OnTriggerEnter(Collider other){

		// Check that they won't be triggered by random crap
		if ( other==null || (other.name.Contains("FPS")) ){
			// precondition
		}else{
			return;
		}

		// Counts only triggers the player actually enters; each trigger counts once because it
		// destroys itself below.
		triggered += 1;
		td.DisplayText(triggerId);
		
		// One-use-only triggers
		Destroy(gameObject);
	}
}
