// Stand-in for the game engine's runtime services (a host that is not rebuilt): the frame loop that sends the messages, time, input, logging, resources, scenes and attributes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	// The engine's part: sends Awake/OnEnable, then each frame Start, FixedUpdate, Update, coroutines and LateUpdate.
	public static class EngineLoop
	{
		internal static bool playing;

		// Ends play: destroys every object and, like the engine's domain reload, resets the scripts' static fields.
		public static void Reset()
		{
			foreach (var go in GameObject.all.ToList())
				go.DestroyTree();
			var scripts = AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetReferencedAssemblies().Any(n => n.Name == "UnityEngine"))
				.SelectMany(a => a.GetTypes()).Where(t => t.IsSubclassOf(typeof(MonoBehaviour)) && !t.ContainsGenericParameters);
			foreach (var type in scripts)
			{
				foreach (var field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(f => !f.IsLiteral && !f.IsInitOnly))
					field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
				if (type.TypeInitializer != null)
					unsafe { ((delegate*<void>)type.TypeInitializer.MethodHandle.GetFunctionPointer())(); }
			}
			playing = false;
			Time.time = 0;
			Input.Reset();
			SceneManagement.SceneManager.active = "";
		}

		public static void Play()
		{
			playing = true;
			foreach (var go in GameObject.all.ToList())
				Awaken(go);
		}

		internal static void Awaken(GameObject go)
		{
			if (!go.activeInHierarchy)
				return;
			foreach (var behaviour in go.GetComponentsInChildren<MonoBehaviour>().Where(b => !b.awoken && b.gameObject.activeInHierarchy))
			{
				behaviour.awoken = true;
				behaviour.Call("Awake");
				if (behaviour.enabled)
					behaviour.Call("OnEnable");
			}
		}

		static List<MonoBehaviour> Running()
		{
			return GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).Where(b => b.enabled && b.awoken).ToList();
		}

		public static void Frame(float deltaTime = 1 / 60f)
		{
			foreach (var behaviour in Running().Where(b => !b.started))
			{
				behaviour.started = true;
				behaviour.Call("Start");
			}
			Time.deltaTime = Time.fixedDeltaTime;
			// This stub runs FixedUpdate exactly once per Frame, whatever deltaTime is, unlike
			// Unity, which runs it zero or more times depending on how much time has built up.
			foreach (var behaviour in Running())
				behaviour.Call("FixedUpdate");
			Time.deltaTime = deltaTime;
			foreach (var behaviour in Running())
				behaviour.Call("Update");
			foreach (var behaviour in Running())
				behaviour.StepCoroutines();
			foreach (var behaviour in Running())
				behaviour.Call("LateUpdate");
			Time.time += deltaTime;
			Input.EndFrame();
		}
	}

	public static class Time
	{
		public static float time { get; internal set; }
		public static float deltaTime { get; internal set; } = 1 / 60f;
		public static float fixedDeltaTime { get; set; } = 0.02f;
	}

	public enum KeyCode
	{
		None,
		Space,
		UpArrow,
		DownArrow,
		RightArrow,
		LeftArrow,
		A,
		D,
		S,
		W,
		LeftShift
	}

	// Input state that the caller sets; what went down is cleared at the end of each frame.
	public static class Input
	{
		static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
		static readonly HashSet<int> mouseDown = new HashSet<int>();
		public static Vector3 mousePosition;

		public static bool GetKey(KeyCode key) => held.Contains(key);
		public static bool GetKeyDown(KeyCode key) => down.Contains(key);
		public static bool GetMouseButtonDown(int button) => mouseDown.Contains(button);

		public static void PressKey(KeyCode key)
		{
			if (held.Add(key))
				down.Add(key);
		}

		public static void ReleaseKey(KeyCode key)
		{
			held.Remove(key);
		}

		public static void Click(int button = 0)
		{
			mouseDown.Add(button);
		}

		internal static void EndFrame()
		{
			down.Clear();
			mouseDown.Clear();
		}

		internal static void Reset()
		{
			held.Clear();
			EndFrame();
			mousePosition = Vector3.zero;
		}
	}

	public static class Debug
	{
		/// <summary>
		/// This stub writes to standard output, unlike Unity, which sends messages to its Console
		/// window and log file.
		/// </summary>
		public static void Log(object message) => Console.WriteLine(message);
		public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
		public static void LogError(object message) => Console.WriteLine("Error: " + message);
	}

	public class UnityException : Exception
	{
		public UnityException(string message) : base(message)
		{
		}
	}

	public class ScriptableObject : Object
	{
	}

	public static class Application
	{
		public static event Action quitting;

		// The project's Assets folder; the editor keeps the current directory at the project root.
		public static string dataPath => Path.Combine(Directory.GetCurrentDirectory(), "Assets");

		public static void Quit()
		{
			// This stub only raises quitting and keeps running, unlike a Unity player, which then
			// shuts down.
			quitting?.Invoke();
		}
	}

	public class Sprite : Object
	{
	}

	public class AudioClip : Object
	{
	}

	public class RenderTexture : Object
	{
	}

	public class TextAsset : Object
	{
		public TextAsset(string text)
		{
			this.text = text;
		}

		public string text { get; }
	}

	// Loads assets from the Resources folder that `root` names: a sprite is NAME.png there.
	public static class Resources
	{
		public static string root = "Resources";

		public static T Load<T>(string path) where T : Object, new()
		{
			// This stub finds only NAME.png under root and returns a new empty object carrying
			// just the name, unlike Unity, which loads the asset's data from any Resources folder.
			return File.Exists(Path.Combine(root, path + ".png")) ? new T { name = Path.GetFileName(path) } : null;
		}

		/// <summary>
		/// The body is empty, unlike Unity, which frees the asset's memory.
		/// </summary>
		public static void UnloadAsset(Object asset)
		{
		}
	}

	public class AnimationCurve
	{
		readonly float startTime, startValue, endTime, endValue;

		AnimationCurve(float startTime, float startValue, float endTime, float endValue)
		{
			this.startTime = startTime;
			this.startValue = startValue;
			this.endTime = endTime;
			this.endValue = endValue;
		}

		public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
		{
			return new AnimationCurve(timeStart, valueStart, timeEnd, valueEnd);
		}

		public float Evaluate(float time)
		{
			return Mathf.Lerp(startValue, endValue, (time - startTime) / (endTime - startTime));
		}
	}

	public class AsyncOperation
	{
		readonly string scene;
		/// <summary>
		/// Defaults to false here, unlike Unity, where it starts true and the scene activates on
		/// its own.
		/// </summary>
		public bool allowSceneActivation;

		internal AsyncOperation(string scene)
		{
			this.scene = scene;
		}

		// Loading is instant; the scene becomes active, and the operation done, once activation is allowed.
		public bool isDone
		{
			get
			{
				if (allowSceneActivation)
					SceneManagement.SceneManager.active = scene;
				return allowSceneActivation;
			}
		}
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class SerializeField : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class HideInInspector : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class HeaderAttribute : Attribute
	{
		public HeaderAttribute(string header)
		{
		}
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class TooltipAttribute : Attribute
	{
		public TooltipAttribute(string tooltip)
		{
		}
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class SpaceAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class RequireComponent : Attribute
	{
		internal readonly Type type;

		public RequireComponent(Type type)
		{
			this.type = type;
		}
	}
}

namespace UnityEngine.SceneManagement
{
	public enum LoadSceneMode
	{
		Single,
		Additive
	}

	public struct Scene
	{
		public string name;
	}

	public static class SceneManager
	{
		internal static string active = "";

		public static Scene GetActiveScene() => new Scene { name = active };

		public static void LoadScene(string sceneName)
		{
			// This stub only records the name and destroys no objects, unlike Unity, which in
			// single mode unloads the current scene's objects.
			active = sceneName;
		}

		public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
		{
			// This stub ignores mode, unlike Unity, where Additive loading keeps the current scene
			// loaded and leaves the active scene unchanged.
			return new AsyncOperation(sceneName);
		}
	}
}

namespace UnityEngine.Events
{
	public delegate void UnityAction();

	public class UnityEvent
	{
		readonly List<UnityAction> listeners = new List<UnityAction>();

		public void AddListener(UnityAction action) => listeners.Add(action);

		public void Invoke()
		{
			foreach (var listener in listeners.ToList())
				listener();
		}
	}
}
