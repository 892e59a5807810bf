using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

// Used to induce slow fading in and out of scenes
public class SceneFadeInOut : MonoBehaviour {
	
	public Image image;		// The black image that covers it
	public float fadeSpeed = 0.4f;	// How quickly the pic fades
	public bool sceneStarting = true;
	public bool sceneEnding = false;
	public bool scenePaused = false;
	/// <summary>
	/// Counts down once only; a second pause after it expires shows no black hold.
	/// </summary>
	private float pausedTimer = 0.5f;
	public bool doQuit = false;

	void Awake() {
		image.color=Color.black;
	}

	void FixedUpdate() {
		if (sceneEnding){
			// Ending takes priority, then the black hold, then the fade in, so setting all three
			// flags runs them in that order.
			EndScene();
		}else if(scenePaused){
			// Render it black for a bit
			pausedTimer -= Time.deltaTime;
			image.color=Color.black;

			// Then quit
			if (pausedTimer<0){
				scenePaused = false;

				if (doQuit){
					Application.Quit();
				}
			}

		}else if (sceneStarting){
			StartScene();
		}
	}

	void FadeToClear() {
		Color rgba = image.color;
		rgba.a = Mathf.Clamp01(rgba.a - fadeSpeed * Time.deltaTime);
		image.color = rgba;
	}

	void FadeToBlack() {
		Color rgba = image.color;
		rgba.a = Mathf.Clamp01(rgba.a + fadeSpeed * Time.deltaTime);
		image.color = rgba;
	}

	void StartScene() {
		// Fade the screen to clear
		FadeToClear();

		// If the screen is almost clear, stop drawing tex
		if (image.color.a <= 0.05f) {
			// Snaps to fully clear so no faint tint stays once the image is disabled.
			image.color = Color.clear;
			image.enabled=false;
			sceneStarting = false;
		}

	}

	public void EndScene() {
		// Make quad active
		image.enabled=true;

		// Fade the screen to black
		FadeToBlack();

		// Stops at 0.95 alpha, leaving the image nearly black until StartScene fades it.
		if (image.color.a >= 0.95f) {
			sceneEnding = false;
		}

	}

}
