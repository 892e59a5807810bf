/*
 * Loads the scene named by the chosen enum value, either directly or asynchronously, and holds
 * async activation until a flag is set. While enabled, the static activation event sets that flag;
 * the coroutine copies it onto the load operation every frame.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public class SceneLoader : MonoBehaviour
{
    /// <summary>
    /// Names reach the scene manager through ToString, so each must match a scene name.
    /// </summary>
    enum SceneName
    {
        Scene1,
        Scene2,
        Scene3
    }

    [SerializeField] private SceneName _sceneName;
    [SerializeField] private bool _sceneIsAllowedToActivate = false;

    public void OnEnable()
    {
        AllowSceneActivationEvent.OnSceneActivationAllowed += AllowSceneActivation;
    }

    public void OnDisable()
    {
        AllowSceneActivationEvent.OnSceneActivationAllowed -= AllowSceneActivation;
    }

    public void AllowSceneActivation()
    {
        _sceneIsAllowedToActivate = true;
    }

    public void LoadScene()
    {
        SceneManager.LoadScene(_sceneName.ToString());
    }

    public void LoadSceneAsyncSingle()
    {
        StartCoroutine("LoadSceneAsync", LoadSceneMode.Single);
    }

    public void LoadSceneAsyncAdditive()
    {
        StartCoroutine("LoadSceneAsync", LoadSceneMode.Additive );
    }

    private IEnumerator LoadSceneAsync(LoadSceneMode loadSceneMode)
    {
        AsyncOperation sceneLoad = SceneManager.LoadSceneAsync(_sceneName.ToString(), loadSceneMode);

        sceneLoad.allowSceneActivation = _sceneIsAllowedToActivate;

        // Unity keeps isDone false while activation is disallowed, so this waits for both the flag
        // and the finished load.
        while (!sceneLoad.isDone || !_sceneIsAllowedToActivate)
        {
            sceneLoad.allowSceneActivation = _sceneIsAllowedToActivate;
            yield return null;
        }
    }
}
