using UnityEngine;

public class FanScript : MonoBehaviour {
	//The sideways power applied to the object (fanPower, 25) while it is inside the trigger
	public float fanPower = 25;

	// Use this for initialization
	void Start () {
		// Negated scale: default 25 with scale x of 1 gives -25, pushing opposite the facing;
		// scale x of 0 gives no sideways push.
		fanPower = fanPower * -this.gameObject.transform.localScale.x;
	}
	
	// Update is called once per frame
	void Update () {}
	
	void OnTriggerStay2D(Collider2D other) {	
		// Applied every physics step while the object stays inside, so the push keeps adding up
		// over time.
		other.rigidbody2D.AddForce(new Vector2(fanPower, 25));
	}
}
