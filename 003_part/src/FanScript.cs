/*
 * Pushes 2D bodies inside the trigger with a steady force whose horizontal direction follows the
 * parent fan's facing, and logs contacts.
 */
using UnityEngine;

public class FanScript : MonoBehaviour {

	public Transform ParentFan;
	public float FanPower = 25f;

	// Use this for initialization
	void Start () {
		// Runs once: a parent x scale of 1 turns 25 into -25, while a flipped parent (-1) gives
		// +25.
		FanPower *= -ParentFan.localScale.x;
	}
	
	#region Complex, Trigger Events

	private void OnTriggerEnter2D(Collider2D other) {
		Debug.Log( other.name + " entered fan trigger area" );
	}

	private void OnTriggerStay2D(Collider2D other) {
		// Applied on every physics step while overlapping; the upward 25 ignores FanPower.
		other.rigidbody2D.AddForce(new Vector2(FanPower, 25f));
	}

	private void OnTriggerExit2D(Collider2D other) {
		Debug.Log( other.name + " exited fan trigger area" );
	}

	#endregion

	#region Simple, Collision Events

	/// <summary>
	/// Collision callbacks only log.
	/// </summary>
	private void OnCollisionEnter2D(Collision2D other) {
		Debug.Log( other.transform.name + " collided" );
	}

	private void OnCollisionStay2D( Collision2D other ) {
		Debug.Log( other.transform.name + " still touching" );
	}

	private void OnCollisionExit2D( Collision2D other ) {
		Debug.Log( other.transform.name + " stopped touching" );
	}

	#endregion
}
