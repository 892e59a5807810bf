/*
 * A hit on the object named Wheel_088 sets amount to 1; FixedUpdate eases it toward zero while
 * LateUpdate turns the target.
 */
using UnityEngine;

// Spin wheel when collided with to start animation
public class RotateWheel : MonoBehaviour
{
	public GameObject target;
	public Vector3 axis = Vector3.forward;
	public float pushPower = 1.0f;
	private float amount = 0;
	public float decaySpeed = 0.1f;
	public float rotateAmount = 1f;

	void OnControllerColliderHit(ControllerColliderHit hit) {
		if (hit.gameObject.name != "Wheel_088"){
			return;
		}

		Debug.Log("hit " + hit.gameObject.name);

		amount = 1;
		
	}

	void FixedUpdate() {
		// Decay spin
		amount = Mathf.Lerp(amount, 0, decaySpeed * Time.fixedDeltaTime);
	}

	void LateUpdate () {
        // Turns by deltaTime × amount × rotateAmount degrees; multiplying on the left applies the
        // turn about the world axis.
        target.transform.rotation = Quaternion.AngleAxis(1f * Time.deltaTime * amount * rotateAmount, axis) * target.transform.rotation;
    }


    void Start()
    {
        Debug.Log("Start");
    }
}
