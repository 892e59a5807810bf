/*
 * Acts as a pressable button. When a collider tagged Hands enters its trigger, it widens and
 * flattens the object and fires its event. On exit it restores the scale captured in Start.
 */
using UnityEngine;
using UnityEngine.Events;

public class VRButton : MonoBehaviour
{
    private Vector3 defaultScale = Vector3.one;
    public UnityEvent buttonEvent;

    private void Start() {
        defaultScale = transform.localScale;
    }

    private void OnTriggerEnter(Collider col) {
        if (col.tag == "Hands") {
            transform.localScale = new Vector3(defaultScale.x * 1.2f, defaultScale.y * 1.2f, defaultScale.z * 0.8f);
            buttonEvent.Invoke();
        }
    }
    private void OnTriggerExit(Collider col) {
        if (col.tag == "Hands") {
            transform.localScale = defaultScale;
        }
    }
}
