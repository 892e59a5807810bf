/*
 * Fires the exit trigger on an assigned Animator to start a transition animation.
 */
using UnityEngine;

public class SceneTransition : MonoBehaviour
{
    [SerializeField] Animator _animator;

    public void TriggerExitAnimation()
    {
        _animator.SetTrigger("TriggerExitAnimation");
    }
}
