/*
 * Plays story music by clip name on one AudioSource. Every play or stop request cancels the
 * running fade and starts a new FadeOutAndPlay coroutine, which fades out whatever is playing,
 * waits fadePause, and then starts the new clip or nothing. The static methods reach the scene
 * object through instance, which Start sets.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(AudioSource))]
public class MusicManager : MonoBehaviour {

    public static MusicManager instance;

    public AudioClip[] allMusics;

    AudioSource source;

    public float fadeDuration;
    public float fadePause;
    public AnimationCurve fadeCurve;

    /// <summary>
    /// Keyed by clip name, which is also the tag value; of duplicate names the last clip is kept,
    /// and unknown names make the play calls throw.
    /// </summary>
    static Dictionary<string, AudioClip> finder = new Dictionary<string, AudioClip>();

    /// <summary>
    /// Holds the running fade so the next request can stop it; only one fade runs at a time.
    /// </summary>
    public static Coroutine fadeCoroutine=null;
	// Use this for initialization
	void Start () {
        instance = this;
        source = GetComponent<AudioSource>();

        foreach (var musicClip in allMusics)
        {
            finder[musicClip.name] = musicClip;
        }

	}

    public static void PlayOnce(string filename)
    {
        Debug.Log(filename);

        // Compares the clip currently assigned, even a stopped one, so asking for it again does
        // not restart it.
        if(instance.source.clip!=null)
        if (instance.source.clip.name==filename)
        {
            //wanted music is already playing
            return;
        }

        if(fadeCoroutine!=null)
        {
            instance.StopCoroutine(fadeCoroutine);
        }

        fadeCoroutine = instance.StartCoroutine(instance.FadeOutAndPlay (finder[filename],false,instance.fadeDuration));
    }

    public static void PlayLoop(string filename)
    {

        if (instance.source.clip != null)
            if (instance.source.clip.name == filename)
            {
                //wanted music is already playing
                return;
            }

        if (fadeCoroutine != null)
        {
            instance.StopCoroutine(fadeCoroutine);
        }

        fadeCoroutine = instance.StartCoroutine(instance.FadeOutAndPlay (finder[filename],true,instance.fadeDuration));
    }

    public static void StopMusic(float duration)
    {
        if (fadeCoroutine != null)
        {
            instance.StopCoroutine(fadeCoroutine);
        }
        // A null clip fades out over the given duration and then plays nothing.
        fadeCoroutine = instance.StartCoroutine(instance.FadeOutAndPlay(null, true, duration));
    }

    public IEnumerator FadeOutAndPlay(AudioClip a, bool loop,float duration,float volume=1f)
    {
        if (source.isPlaying)
        {
            float timeAtStart = Time.time;
            float t = 0f;
            float volAtStart = source.volume;
            while (t<1f)
            {
                // t goes from 0 to 1 over duration seconds, and fadeCurve maps it to the fade
                // amount. With duration 2, after 1 second t is 0.5. The loop ends on the first
                // frame where t reaches 1.
                t = (Time.time - timeAtStart) / duration;

                source.volume = Mathf.Lerp(volAtStart, 0f, fadeCurve.Evaluate (t));
                yield return null;
            }
            yield return new WaitForSeconds(fadePause);
        }

        source.clip = a;
        // Volume goes back to full for the new clip, because the fade left it lowered.
        source.volume = volume;
        source.loop = loop;
        source.Play();
    }
}
