using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.XR.Interaction.Toolkit;

namespace Scenes
{
	// Builds the objects each scene holds and sets their fields, as the engine's scene loading would.
	public static class Scenes
	{
		public static T Add<T>(string name, out GameObject go) where T : Component, new()
		{
			go = new GameObject(name);
			return go.AddComponent<T>();
		}

		public static T Add<T>(string name) where T : Component, new() => Add<T>(name, out _);

		// Sets a private [SerializeField] field, as the scene's serializer does.
		public static void Serialize(object target, string field, object value)
		{
			target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);
		}

		public static RouletteController Roulette() => Add<RouletteController>("Roulette");

		public static player_script Player()
		{
			Add<Transform>("statiiv");
			var player = Add<Rigidbody>("Player", out var go);
			return go.AddComponent<player_script>();
		}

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

		public static VRButton Button(out Collider hand)
		{
			var button = Add<VRButton>("Button");
			button.buttonEvent = new UnityEvent();
			hand = Add<Collider>("Hand", out var go);
			go.tag = "Hands";
			return button;
		}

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
	}
}
