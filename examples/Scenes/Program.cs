/*
 * Runs one scene named by the first command-line argument: Main builds its objects with a builder
 * from Scenes, starts the loop with EngineLoop.Play, then steps it with simulated input, frame
 * runs and SendMessage calls sent in place of contacts and pointer events. It prints the state
 * reached after each step. Frames, Click, Shown and FirstChoice wrap those steps for the cases.
 * The exit code is 1 for an unknown or missing name and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.XR;
using static Scenes.Scenes;

namespace Scenes
{
	// Plays one scene of the game scripts with the engine stand-in: Scenes <scene>.
	class Program
	{
		/// <summary>
		/// Zero or a negative count runs no frame.
		/// </summary>
		static void Frames(int count)
		{
			for (var i = 0; i < count; i++)
				EngineLoop.Frame();
		}

		// The lines and choice buttons the story canvases show.
		static string Shown()
		{
			// A canvas that is not found is skipped by the null test in the loop condition. Each
			// direct child gives one entry: the texts of the Text components at or under it,
			// joined by spaces, so a choice button's Text and Speaker labels share an entry.
			// Entries are joined by " | ", so children reading Hi and Bye give "Hi | Bye".
			var shown = new List<string>();
			foreach (var canvas in new[] { GameObject.Find("CanvasChar"), GameObject.Find("CanvasNoChar") })
				for (var i = 0; canvas != null && i < canvas.transform.childCount; i++)
					shown.Add(string.Join(" ", canvas.transform.GetChild(i).GetComponentsInChildren<Text>().Select(t => t.text)));
			return string.Join(" | ", shown);
		}

		/// <summary>
		/// Clicks, then runs frames (one by default) before the caller reads state; the park case
		/// passes 20.
		/// </summary>
		static void Click(int frames = 1)
		{
			Input.Click();
			Frames(frames);
		}

		/// <summary>
		/// Prefers a copy of the Choice prefab, which Scenes.Story gives a Speaker label, over one
		/// of PlainChoice; (Clone) is the suffix Unity gives instantiated copies.
		/// </summary>
		static Button FirstChoice() => GameObject.Find("Choice(Clone)")?.GetComponent<Button>() ?? GameObject.Find("PlainChoice(Clone)").GetComponent<Button>();

		static int Main(string[] args)
		{
			// A missing argument becomes the empty string, which matches no case and so reaches
			// the usage message.
			var scene = args.Length > 0 ? args[0] : "";
			// Seeded before any builder runs, so UnityEngine.Random draws start from the same
			// state on each run.
			UnityEngine.Random.InitState(1);
			switch (scene)
			{
				case "roulette":
					var roulette = Roulette();
					EngineLoop.Play();
					Input.Click();
					for (var i = 0; i < 3; i++)
					{
						EngineLoop.Frame();
						Console.WriteLine("wheel at " + roulette.transform.eulerAngles.z + " degrees");
					}
					break;
				case "player":
					var player = Player();
					var body = player.GetComponent<Rigidbody>();
					EngineLoop.Play();
					Input.PressKey(KeyCode.W);
					Frames(1);
					Console.WriteLine("walking: velocity " + body.velocity);
					Input.PressKey(KeyCode.LeftShift);
					Frames(1);
					Console.WriteLine("running: velocity " + body.velocity);
					Input.ReleaseKey(KeyCode.W);
					Input.ReleaseKey(KeyCode.LeftShift);
					Input.PressKey(KeyCode.Space);
					Frames(20);
					Console.WriteLine("squashed: scale " + player.transform.localScale);
					Input.ReleaseKey(KeyCode.Space);
					Frames(5);
					Console.WriteLine("launched: velocity " + body.velocity + ", scale " + player.transform.localScale);
					// The landing arrives as an OnCollisionEnter message with a new Collision, not
					// through a contact between bodies.
					player.gameObject.SendMessage("OnCollisionEnter", new Collision());
					Input.mousePosition = new Vector3(300, 0, 0);
					Frames(1);
					Console.WriteLine("landed, stand turned to " + GameObject.Find("statiiv").transform.eulerAngles.y + " degrees");
					break;
				case "fan":
					var fan = Fan(1, out var box);
					EngineLoop.Play();
					Frames(1);
					// One enter message and ten stay messages carrying the box's collider play the
					// part of ten steps with the box inside the trigger.
					fan.gameObject.SendMessage("OnTriggerEnter2D", box.GetComponent<Collider2D>());
					for (var i = 0; i < 10; i++)
						fan.gameObject.SendMessage("OnTriggerStay2D", box.GetComponent<Collider2D>());
					Console.WriteLine("fan power " + fan.FanPower + ", box velocity " + box.velocity);
					break;
				case "wheel":
					var wheel = Wheel(out var carriage, out var rightCarriage);
					EngineLoop.Play();
					wheel.gameObject.SendMessage("OnControllerColliderHit", new ControllerColliderHit { gameObject = wheel.gameObject });
					for (var i = 0; i < 3; i++)
					{
						// The wheel's spin turns the right carriage, as its parent would.
						rightCarriage.transform.rotation = wheel.transform.rotation * rightCarriage.transform.rotation;
						// Printed before the frame and again after it, so each pass shows what
						// that frame changed; since the wheel's rotation is multiplied in again on
						// each pass, the carriage's turns add up.
						Console.Write("right carriage turned to y " + rightCarriage.transform.eulerAngles.y + "; ");
						EngineLoop.Frame();
						Console.WriteLine("wheel y " + wheel.transform.eulerAngles.y + ", carriage z " + carriage.transform.localEulerAngles.z + ", right carriage y " + rightCarriage.transform.eulerAngles.y);
					}
					break;
				case "movement":
					var movement = Rig(out var root);
					EngineLoop.Play();
					movement.controller.inputDevice.SetFeatureValue(CommonUsages.primary2DAxis, new Vector2(0, 1));
					movement.controller.inputDevice.SetFeatureValue(CommonUsages.trigger, 0.5f);
					Frames(60);
					Console.WriteLine("rig at " + root.position);
					break;
				case "button":
					var button = Button(out var hand);
					button.buttonEvent.AddListener(() => Console.WriteLine("button event"));
					EngineLoop.Play();
					Frames(1);
					button.gameObject.SendMessage("OnTriggerEnter", hand);
					Console.WriteLine("pressed: scale " + button.transform.localScale);
					button.gameObject.SendMessage("OnTriggerExit", hand);
					Console.WriteLine("released: scale " + button.transform.localScale);
					break;
				case "nbody":
					var setter = NBody(out var nbody, out var computeTest);
					EngineLoop.Play();
					Frames(1);
					// Reads NBodyVR's bodies field by reflection after the first frame.
					var first = Field<NBodyVR.Body[]>(nbody, "bodies")[0];
					Console.WriteLine("placed " + GameObject.Find("Body(Clone)") + " at " + first.position + ", velocity " + first.velocity + ", panel shown " + setter.ui.activeSelf);
					setter.SetParameter("gravityConstant+");
					setter.SetParameter("deltaT-");
					setter.transform.eulerAngles = new Vector3(0, 0, 180);
					Frames(1);
					Console.WriteLine("gravity " + setter.gravityText.text + ", deltaT " + setter.deltaTText.text + ", panel shown " + setter.ui.activeSelf + ", " + setter.fpsText.text);
					break;
				case "loader":
					var loader = Loader(out var allow, out var transition, out var animator);
					EngineLoop.Play();
					loader.LoadScene();
					Console.WriteLine("loaded " + SceneManager.GetActiveScene().name);
					// Returning to Menu first lets the asynchronous load start from another active
					// scene, so the prints show when it takes over.
					SceneManager.LoadScene("Menu");
					loader.LoadSceneAsyncSingle();
					Frames(3);
					Console.WriteLine("waiting, active scene " + SceneManager.GetActiveScene().name);
					allow.PublishAllowSceneActivationEvent();
					Frames(2);
					Console.WriteLine("activated, active scene " + SceneManager.GetActiveScene().name);
					transition.TriggerExitAnimation();
					Console.WriteLine("animator triggers: " + string.Join(", ", animator.triggers));
					break;
				case "characters":
					var characters = Characters();
					EngineLoop.Play();
					characters.SpawnCharacter(0);
					Console.WriteLine("spawned " + GameObject.Find("Archer(Clone)"));
					break;
				case "story":
					var ink = Story(out var manager, out var music);
					EngineLoop.Play();
					Console.WriteLine("shown: " + Shown());
					for (var i = 0; i < 7; i++)
					{
						Click();
						Console.WriteLine("shown: " + Shown());
					}
					// The choice is made by invoking onClick directly; lastChoiceId is then read
					// from the variables of the Ink Story kept in the InkHandler's field named
					// story.
					FirstChoice().onClick.Invoke();
					Console.WriteLine("chose: " + Shown() + "; lastChoiceId " + Field<Ink.Runtime.Story>(ink, "story").variablesState["lastChoiceId"]);
					Click();
					Click(60);
					Console.WriteLine("shown: " + Shown() + "; music " + music.GetComponent<AudioSource>().clip.name);
					// Scenes.Story builds the cryo view inactive, so the print after this click
					// shows whether something has switched it on.
					Click();
					Console.WriteLine("cryo open: " + manager.cryoScene.activeSelf);
					manager.cryoPods[0].gameObject.SendMessage("OnMouseOver");
					Console.WriteLine("hover: " + manager.cryoText.text);
					manager.cryoPods[0].gameObject.SendMessage("OnMouseDown");
					Console.WriteLine("pod 0: " + manager.cryoPods[0].sprite.name + ", " + manager.cryoPods[0].GetComponent<CryoButton>().podText.text.Replace("\n", " "));
					manager.CryoEnd();
					Console.WriteLine("after cryo: " + Shown() + "; frozen " + GameManager.frozenCharacters.Count + ", active " + GameManager.activeCharacters.Count + "; background " + GameObject.Find("Background").GetComponent<Image>().color);
					Frames(60);
					Console.WriteLine("music playing " + music.GetComponent<AudioSource>().isPlaying);
					Input.PressKey(KeyCode.Space);
					Frames(1);
					Click();
					Console.WriteLine("report: " + Shown());
					break;
				case "park":
					var display = Park(out var walker, out var markers, out var fader);
					Application.quitting += () => Console.WriteLine("quit");
					EngineLoop.Play();
					Frames(1);
					for (var i = 0; i < 3; i++)
					{
						Console.WriteLine(display.gText.text + " (walk speed " + walker.m_WalkSpeed + ")");
						Click(20);
					}
					Console.WriteLine("walk speed " + walker.m_WalkSpeed + ", fade alpha " + fader.image.color.a);
					// Each of the first three markers is entered with the player's collider. After
					// a frame its text is printed and clicked through at 20 frames a click, and
					// the inner loop ends only once the display text is empty.
					foreach (var marker in markers.Take(3))
					{
						marker.gameObject.SendMessage("OnTriggerEnter", walker.GetComponent<Collider>());
						Frames(1);
						while (display.gText.text != "")
						{
							Console.WriteLine(display.gText.text);
							Click(20);
						}
					}
					Frames(10);
					Console.WriteLine("markers shown " + markers.Count(m => m != null && m.gameObject.activeSelf) + ", central " + display.centralTriggerDay1.activeSelf + ": " + display.gText.text);
					while (display.gText.text != "")
						Click(20);
					// The player is moved to (50, 0, 50) before entering the day 1 central
					// trigger, which Scenes.Park builds inactive with dialogue id 8.
					walker.transform.position = new Vector3(50, 0, 50);
					display.centralTriggerDay1.SendMessage("OnTriggerEnter", walker.GetComponent<Collider>());
					Frames(1);
					while (display.gText.text != "")
						Click(20);
					Frames(240);
					Console.WriteLine("day 2: player back at " + walker.transform.position + ", markers shown " + markers.Count(m => m != null && m.gameObject.activeSelf) + ": " + display.gText.text);
					// 10 is the dialogue id Scenes.Park gives the day 2 central trigger, passed
					// here without entering that trigger.
					display.DisplayText(10);
					Frames(1);
					Click(200);
					break;
				default:
					Console.WriteLine("Usage: Scenes roulette|player|fan|wheel|movement|button|nbody|loader|characters|story|park");
					return 1;
			}
			return 0;
		}
	}
}
