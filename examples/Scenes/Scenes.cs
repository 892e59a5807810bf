/*
 * Builds the objects of each scene in code. A builder makes named GameObjects through Add, then
 * sets component fields directly or, for private ones, through Serialize. It returns the component
 * Program drives and hands back the others Program reads through out parameters. Program and the
 * builders meet on names such as statiiv, CanvasChar, Choice, PlainChoice, Body and Archer, whose
 * objects or copies Program finds with GameObject.Find. Story also reads cryo.ink from an Assets
 * folder beside the program.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityStandardAssets.Characters.FirstPerson;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.XR.Interaction.Toolkit;

namespace Scenes
{
	// Builds the objects each scene holds and sets their fields, as the engine's scene loading would.
	public static class Scenes
	{
		/// <summary>
		/// go receives the new object, so callers can attach further components to it; T needs a
		/// public parameterless constructor.
		/// </summary>
		public static T Add<T>(string name, out GameObject go) where T : Component, new()
		{
			go = new GameObject(name);
			return go.AddComponent<T>();
		}

		public static T Add<T>(string name) where T : Component, new() => Add<T>(name, out _);

		// Sets a private [SerializeField] field, as the scene's serializer does.
		public static void Serialize(object target, string field, object value)
		{
			// GetField finds instance fields of the runtime type and inherited public ones, but
			// not private fields of a base class. An unknown name makes it return null, and
			// SetValue then throws. value must be assignable to the field's type.
			target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);
		}

		// Reads a private field, as the engine's inspector does.
		public static T Field<T>(object target, string field)
		{
			return (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
		}

		public static RouletteController Roulette() => Add<RouletteController>("Roulette");

		public static player_script Player()
		{
			// The stand named statiiv is made apart from the player, and Program later finds it by
			// name.
			Add<Transform>("statiiv");
			Add<Rigidbody>("Player", out var go);
			return go.AddComponent<player_script>();
		}

		/// <summary>
		/// parentScaleX sets the x scale of a separate Fan object, which is handed to the trigger
		/// as ParentFan. The box gets a Collider2D, which Program sends in the trigger messages.
		/// </summary>
		public static FanScript Fan(float parentScaleX, out Rigidbody2D body)
		{
			var parent = new GameObject("Fan");
			parent.transform.localScale = new Vector3(parentScaleX, 1, 1);
			var fan = Add<FanScript>("FanTrigger");
			fan.ParentFan = parent.transform;
			body = Add<Rigidbody2D>("Box", out var box);
			box.AddComponent<Collider2D>();
			return fan;
		}

		/// <summary>
		/// The wheel targets its own object and turns about up with rotateAmount 600, and the
		/// carriage's parent field names the wheel object. The right carriage has no parent; it
		/// starts 30 degrees about up and Program turns it.
		/// </summary>
		public static RotateWheel Wheel(out MatchRot carriage, out RightCarriage rightCarriage)
		{
			var wheel = Add<RotateWheel>("Wheel_088", out var go);
			wheel.target = go;
			wheel.axis = Vector3.up;
			wheel.rotateAmount = 600;
			carriage = Add<MatchRot>("Carriage");
			carriage.parent = go;
			rightCarriage = Add<RightCarriage>("RightCarriage");
			rightCarriage.transform.rotation = Quaternion.AngleAxis(30, Vector3.up);
			return wheel;
		}

		public static Movement Rig(out Transform root)
		{
			var movement = Add<Movement>("XR Rig", out var go);
			movement.root = root = go.transform;
			movement.cam = Add<Camera>("Main Camera", out var cam);
			cam.tag = "MainCamera";
			movement.controller = Add<XRController>("RightHand Controller");
			movement.speed = 2;
			return movement;
		}

		/// <summary>
		/// buttonEvent is made here so Program can add a listener before Play; the hand is a
		/// collider on its own object tagged Hands.
		/// </summary>
		public static VRButton Button(out Collider hand)
		{
			var button = Add<VRButton>("Button");
			button.buttonEvent = new UnityEvent();
			hand = Add<Collider>("Hand", out var go);
			go.tag = "Hands";
			return button;
		}

		/// <summary>
		/// NBodyVR gets 200 particles and ComputeTest 200 points, each with its own ComputeShader.
		/// bodyPrefab is named Body, and Program prints the four Text objects and the Panel after
		/// SetParameter.
		/// </summary>
		public static UIVariableSetter NBody(out NBodyVR nbody, out ComputeTest computeTest)
		{
			nbody = Add<NBodyVR>("NBody");
			nbody.cs = new ComputeShader();
			nbody.bodyPrefab = new GameObject("Body");
			nbody.simulationSettings = new NBodyVR.SimulationSettings { initialParameters = new NBodyVR.SimulationSettings.InitialParameters { numberOfParticles = 200 } };
			nbody.renderingSettings = new NBodyVR.RenderingSettings();
			computeTest = Add<ComputeTest>("ComputeTest");
			computeTest.cs = new ComputeShader();
			computeTest.go = new GameObject("Point");
			computeTest.numPoints = 200;
			var setter = Add<UIVariableSetter>("Wrist");
			setter.gravityText = Add<Text>("Gravity");
			setter.deltaTText = Add<Text>("DeltaT");
			setter.scaleText = Add<Text>("Scale");
			setter.fpsText = Add<Text>("FPS");
			setter.ui = new GameObject("Panel");
			return setter;
		}

		/// <summary>
		/// _sceneName receives the int 1, so SetValue accepts it only if the field can hold an int.
		/// The loader, AllowSceneActivationEvent, SceneTransition and Animator share one object,
		/// and the transition's private _animator is that Animator.
		/// </summary>
		public static SceneLoader Loader(out AllowSceneActivationEvent allow, out SceneTransition transition, out Animator animator)
		{
			var loader = Add<SceneLoader>("Loader", out var go);
			Serialize(loader, "_sceneName", 1);
			allow = go.AddComponent<AllowSceneActivationEvent>();
			transition = go.AddComponent<SceneTransition>();
			Serialize(transition, "_animator", animator = go.AddComponent<Animator>());
			return loader;
		}

		public static CharacterManager Characters()
		{
			var manager = Add<CharacterManager>("CharacterManager");
			manager.m_archerObject = new GameObject("Archer");
			return manager;
		}
	
		/// <summary>
		/// color takes the second skill over 6 as red, with green 0 and blue 1. Ada's 1 gives red
		/// 1/6 ≈ 0.17 and Dee's 4 gives ≈ 0.67. A skills array with fewer than two entries throws.
		/// </summary>
		static Character Crew(string name, int age, bool traitor, params int[] skills)
		{
			return new Character { name = name, age = age, pronoun = "they", possessive = "their", traitor = traitor, skills = skills, color = new Color(skills[1] / 6f, 0, 1), cryoImg = new Sprite { name = name }, portraitImg = new Sprite { name = name } };
		}

		static Text TextObject(string name, Transform parent = null)
		{
			var text = Add<Text>(name);
			text.transform.SetParent(parent, false);
			return text;
		}

		// The cryo ship: crew of four (skill levels Lazy, Science, Leader, Talk, Combat, Survive, Watch), pods, canvases and music.
		public static InkHandler Story(out GameManager manager, out MusicManager music)
		{
			manager = Add<GameManager>("GameManager");
			manager.characters = new List<Character>
			{
				Crew("Ada", 30, false, 6, 1, 3, 2, 5, 4, 6),
				Crew("Ben", 65, true, 1, 2, 1, 3, 2, 5, 4),
				Crew("Cy", 40, false, 2, 3, 2, 1, 1, 2, 3),
				Crew("Dee", 50, false, 3, 4, 4, 4, 3, 1, 1)
			};
			manager.npcs = new List<Character> { Crew("Doctor", 60, false, 1, 1, 1, 1, 1, 1, 1) };
			manager.allCharacters = new List<Character>();
			manager.storyScene = new GameObject("Story");
			manager.cryoScene = new GameObject("Cryo");
			manager.openPod = new Sprite { name = "open" };
			manager.closedPod = new Sprite { name = "closed" };
			manager.offPod = new Sprite { name = "off" };
			manager.cryoText = TextObject("CryoText", manager.cryoScene.transform);
			manager.cryoPods = new SpriteRenderer[4];
			manager.cryoChars = new SpriteRenderer[4];
			for (var i = 0; i < 4; i++)
			{
				// Pod i sits under cryoScene with a CryoButton of id i and its own pod and hover
				// texts; CryoChar i stays at the root with a Collider2D.
				manager.cryoPods[i] = Add<SpriteRenderer>("Pod" + i, out var pod);
				pod.transform.SetParent(manager.cryoScene.transform, false);
				var button = pod.AddComponent<CryoButton>();
				button.id = i;
				button.podText = Add<TextMesh>("PodText" + i);
				button.hoverText = Add<TextMesh>("HoverText" + i);
				manager.cryoChars[i] = Add<SpriteRenderer>("CryoChar" + i, out var person);
				person.AddComponent<Collider2D>();
			}
			// Deactivated after its children are attached, so the cryo view starts hidden.
			manager.cryoScene.SetActive(false);

			music = Add<MusicManager>("Music");
			music.allMusics = new[] { new AudioClip { name = "theme" }, new AudioClip { name = "alarm" } };
			music.fadeDuration = 0.5f;
			music.fadePause = 0.1f;
			music.fadeCurve = AnimationCurve.Linear(0, 0, 1, 1);

			var ink = Add<InkHandler>("InkHandler");
			// Assets is looked for beside the program's files (AppContext.BaseDirectory), not in
			// the working directory. A missing cryo.ink makes File.ReadAllText throw while the
			// scene is built.
			var assets = Path.Combine(AppContext.BaseDirectory, "Assets");
			Resources.root = Path.Combine(assets, "Resources");
			Serialize(ink, "inkJSONAsset", new TextAsset(File.ReadAllText(Path.Combine(assets, "cryo.ink"))));
			Serialize(ink, "canvasChar", new GameObject("CanvasChar"));
			Serialize(ink, "canvasNoChar", new GameObject("CanvasNoChar"));
			Serialize(ink, "portrait", Add<Image>("Portrait"));
			Serialize(ink, "background", Add<Image>("Background"));
			Serialize(ink, "textPrefab", TextObject("Line"));
			Serialize(ink, "textPrefabNoChar", TextObject("NarratorLine"));
			// Choice has Text and Speaker labels and PlainChoice only Text, each with a
			// HorizontalLayoutGroup; Program finds their copies as Choice(Clone) and
			// PlainChoice(Clone).
			var choice = Add<Button>("Choice", out var choiceObject);
			choiceObject.AddComponent<HorizontalLayoutGroup>();
			TextObject("Text", choiceObject.transform);
			TextObject("Speaker", choiceObject.transform);
			Serialize(ink, "buttonPrefab", choice);
			var plainChoice = Add<Button>("PlainChoice", out var plainObject);
			plainObject.AddComponent<HorizontalLayoutGroup>();
			TextObject("Text", plainObject.transform);
			Serialize(ink, "buttonPrefabNoChar", plainChoice);
			ink.debugPath = "report";
			return ink;
		}

		// The park: the player, the camera, six tale markers, two central triggers, the fader and the text display.
		public static TextDisplay Park(out FirstPersonController player, out GameTrigger[] markers, out SceneFadeInOut fader)
		{
			player = Add<FirstPersonController>("FPSController", out var playerObject);
			playerObject.AddComponent<Collider>();
			playerObject.transform.position = new Vector3(1, 2, 3);
			Add<Camera>("Main Camera", out var cam);
			cam.tag = "MainCamera";
			var water = Add<WaterTrigger>("Water");
			water.player = playerObject;
			fader = Add<SceneFadeInOut>("Fader");
			fader.image = Add<Image>("Black");
			var display = Add<TextDisplay>("TextDisplay");
			display.gText = Add<Text>("Text");
			display.waterTrigger = water;
			display.fps = player;
			display.fader = fader;
			markers = new GameTrigger[6];
			display.triggers = new GameObject[6];
			for (var i = 0; i < 6; i++)
			{
				// The out argument stores each marker's object in display.triggers[i], and
				// triggerId is its index, 0 to 5.
				markers[i] = Add<GameTrigger>("Marker" + i, out display.triggers[i]);
				markers[i].triggerId = i;
				markers[i].td = display;
			}
			// The central triggers take dialogue ids 8 and 10, and through Central both start
			// inactive.
			display.centralTriggerDay1 = Central("CentralDay1", 8, display);
			display.centralTriggerDay2 = Central("CentralDay2", 10, display);
			return display;
		}

		static GameObject Central(string name, int dialogue, TextDisplay display)
		{
			var trigger = Add<GameTrigger>(name, out var go);
			trigger.triggerId = dialogue;
			trigger.td = display;
			go.SetActive(false);
			return go;
		}
	}
}
