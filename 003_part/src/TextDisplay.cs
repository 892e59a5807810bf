/*
 * Shows story lines one click at a time and drives the day flow. Start sets the walk speed and
 * opens with set 6, and each DisplayText call cancels the running DoText coroutine and starts a
 * new one, which freezes walking while lines show. After a story set, the GameTrigger count opens
 * the day's central trigger and announcement. Set 8 moves to day two with a fade and a player
 * reset, and set 10 fades out and quits.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityStandardAssets.Characters.FirstPerson;

// Responsible for displaying diegetic text
public class TextDisplay : MonoBehaviour {

	public Text gText;
	private float walkSpeed;
	public WaterTrigger waterTrigger;
	public FirstPersonController fps;
	/// <summary>
	/// 0 on the first day and 1 after set 8; it picks the trigger count and central trigger DoText
	/// uses.
	/// </summary>
	private int day = 0;
	public SceneFadeInOut fader;
	public GameObject[] triggers;
	public GameObject centralTriggerDay1;
	public GameObject centralTriggerDay2;

	// Texts to present
	public string[][] texts = new string[][]{
		new string[]{"A king, wishing to survey his kindom more completely, built a giant ferris wheel.","As he ascended, he saw more of his kindom, but it became ever smaller.","And he also saw more of the sky, which grew ever greater.","By the time it returned him back down, he had forgotten he'd ever been king."},
		new string[]{"Three children, out in the woods all day, asked an old woman for food.","The woman turned them away.","They came back two further times, and both times she turned them away.","Later on, the old woman regretted her decision, and went to find them.","She found the children ascending up into the sky.","She begged them to come down, that she would feed them, but they did not listen."},
		new string[]{"There was a whale who was in love with the sea.","The whale asked the sea to marry, but the sea rejected it.","Spurned, the whale took refuge on land and dried out."},
		new string[]{"A man married the sun, but did not trust her.","He constructed a large sundial so that he might always know where she was.","Every night she promised she would return in the morning, but he never believed her."},
		new string[]{"A man would pick roses every day for his wife.","He realized that he loved not his wife, but the roses.","He built this temple, and sacrificed his wife to the god of roses."},
		new string[]{"A woman was in flight from the sun.","She hid in a dark cave.","So intense was the sun's gaze that it burned through the rock, revealing her.","The woman apologised to herself for denying herself the sun's radiance."},
		new string[]{"<color=yellow>Ah, we made it.</color>","<color=yellow>We'll have a great time!</color>", "<color=cyan>That's not saying much - I always have a great time when I'm with you.</color>"},
		new string[]{"<color=red>ANNOUNCEMENT</color>","<color=red>THE PARK IS CLOSED FOR THE DAY</color>","<color=yellow>Ah, I guess we have to go.</color>"},
		new string[]{"<color=yellow>I thought that was rad, I hope you enjoyed it!</color>","<color=cyan>I had fun, but the best part was just hanging with you.</color>","<color=yellow>Are you actually capable of appreciating anything?</color>","<color=yellow>Anyway, I'll check the rest of it out next week and let you know how it is.</color>"},
		new string[]{"<color=yellow>Back! time to check out the rest - </color>","<color=yellow>Been waiting for this all week!</color>"},
		new string[]{"<color=yellow>Hmm, I didn't enjoy that so much without my friend.</color>"},
		new string[]{"<color=red>ANNOUNCEMENT</color>","<color=red>THE PARK IS CLOSED FOR THE DAY</color>"}
	};

	/// <summary>
	/// Walk speed is restored before the new routine starts, so a DoText cut off mid-set never
	/// leaves the player frozen.
	/// </summary>
	public void DisplayText(int i){
		// Stop any routine in progress
		StopAllCoroutines();
		// Make sure player can move
		fps.m_WalkSpeed = walkSpeed;
		// Start the text routine
		StartCoroutine( "DoText", i);
	}

	public IEnumerator DoText(int i){
		// Replace with appropriate text
		fps.m_WalkSpeed = 0;
		string[] text = texts[i];
		foreach (string s in text){
			gText.text=s;
			// The same line stays up until a left click, then a 0.2 s pause comes before the next
			// line.
			while (true){
				gText.text=s;
				// Next string when they click
				if (Input.GetMouseButtonDown(0)){
					yield return new WaitForSeconds(0.2f);
					break;

				}else{
					yield return 0;
				}

			}
		}

		// Play central interaction if all first triggers were reached
		if ( ((day==0 && GameTrigger.triggered==3) || (day==1 && GameTrigger.triggered==4) ) && i<=5){
			// Kill first trigger set triggers, since the central trigger will replace them
			foreach(GameObject marker in triggers){
				// Markers destroyed by GameTrigger compare equal to null and are skipped; the rest
				// are hidden.
				if (marker==null){
					continue;
				}

				marker.SetActive(false);
			}

			// Central interaction differs based on day
			if (day==0){
				// Reached only after a story set (index 5 or lower) with three triggers counted on
				// day 0, or four on day 1.
				centralTriggerDay1.SetActive(true);
				gText.text="";
				yield return new WaitForSeconds(0.05f);
				// Restarting text stops this routine at its next yield, so it ends here and leaves
				// the text and the frozen player to the new one.
				DisplayText(7);
			}else{
				centralTriggerDay2.SetActive(true);
				gText.text="";
				yield return new WaitForSeconds(0.05f);
				DisplayText(11);
			}
			yield break;
		}

		// Clear out text
		gText.text="";

		// Fader for day changes
		if (i==8){
			// FixedUpdate checks the fader flags in order, so setting all three gives a fade to
			// black, a black hold, then a fade back in.
			day+=1;
			fader.sceneStarting=true;
			fader.sceneEnding=true;
			fader.scenePaused=true;
			yield return new WaitForSeconds(1.8f);
			// Passing null moves the player back to the start pose while the screen is dark.
			waterTrigger.OnTriggerEnter(null);
			foreach(GameObject marker in triggers){
				if (marker==null){
					continue;
				}

				// Only markers not yet destroyed come back.
				marker.SetActive(true);
			}
			yield return new WaitForSeconds(1.8f);
			DisplayText(9);
			yield break;
		}

		// Quit
		if (i==10){
			// Fade to black, hold, then quit; sceneStarting is cleared so no fade-in follows.
			fader.sceneEnding=true;
			fader.scenePaused=true;
			fader.doQuit=true;
			fader.sceneStarting=false;
		}

		// Allow movement and end routine
		fps.m_WalkSpeed = walkSpeed;
		yield break;
	}

	public void Start() {
		// DisplayText copies this into the controller, so it is set before the opening set starts.
		walkSpeed = 14;
		DisplayText(6);
	}
	
}
