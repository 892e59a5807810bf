/*
 * Broadcasts a parameterless static event to all current subscribers when
 * PublishAllowSceneActivationEvent is called.
 */
using UnityEngine;

public class AllowSceneActivationEvent : MonoBehaviour
{
    public delegate void AllowSceneActivationAction();
    public static event AllowSceneActivationAction OnSceneActivationAllowed;

    public void PublishAllowSceneActivationEvent()
    {
        OnSceneActivationAllowed?.Invoke();
    }
}
