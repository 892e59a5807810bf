using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.XR;
using static Scenes.Scenes;

namespace Scenes
{
	// Plays one scene of the game scripts with the engine stand-in: Scenes <scene>.
	class Program
	{
		static void Frames(int count)
		{
			for (var i = 0; i < count; i++)
				EngineLoop.Frame();
		}

		static int Main(string[] args)
		{
			var scene = args.Length > 0 ? args[0] : "";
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
					player.gameObject.SendMessage("OnCollisionEnter", new Collision());
					Input.mousePosition = new Vector3(300, 0, 0);
					Frames(1);
					Console.WriteLine("landed, stand turned to " + GameObject.Find("statiiv").transform.eulerAngles.y + " degrees");
					break;
				case "fan":
					var fan = Fan(1, out var box);
					EngineLoop.Play();
					Frames(1);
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
					Console.WriteLine("placed " + GameObject.Find("Body(Clone)") + ", panel shown " + setter.ui.activeSelf);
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
				default:
					Console.WriteLine("Usage: Scenes roulette|player|fan|wheel|movement|button|nbody|loader|characters");
					return 1;
			}
			return 0;
		}
	}
}
