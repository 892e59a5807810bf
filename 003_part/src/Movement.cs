/*
 * Flies a rig root each frame from one XR controller, moving relative to where the camera faces.
 * The thumbstick pushes along the camera's forward and right axes, the trigger lifts along its up
 * axis and the grip lowers along it.
 */
using UnityEngine;
using UnityEngine.XR;

public class Movement : MonoBehaviour
{
    public Camera cam;
    public Transform root;
    public UnityEngine.XR.Interaction.Toolkit.XRController controller;
    public float speed = 100;
    
    private void Update()
    {

        // horizontal movement
        Vector2 _direction;
        
        if( controller.inputDevice.TryGetFeatureValue(CommonUsages.primary2DAxis, out _direction) )
        {
            // Each axis is scaled by Time.deltaTime, so speed is in units per second: full stick
            // forward at speed 100 moves the root 100 units each second.
            root.position += _direction.y * cam.transform.forward * Time.deltaTime * speed;
            root.position += _direction.x * cam.transform.right * Time.deltaTime * speed;
        }

        // rising
        float _rising;
        
        if( controller.inputDevice.TryGetFeatureValue(CommonUsages.trigger, out _rising) )
        {
            root.position += _rising * cam.transform.up * Time.deltaTime * speed;
        }
        
        // sinking
        float _sinking;
        
        if( controller.inputDevice.TryGetFeatureValue(CommonUsages.grip, out _sinking) )
        {
            root.position -= _sinking * cam.transform.up * Time.deltaTime * speed;
        }
    }
}
