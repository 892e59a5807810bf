// Stand-in for the game engine's object model (a host that is not rebuilt): objects, game objects, components, transforms, behaviours and their coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		string objectName;
		internal bool destroyed;

		public virtual string name { get { return objectName; } set { objectName = value; } }

		public static T Instantiate<T>(T original) where T : Object
		{
			var go = original as GameObject ?? (original as Component)?.gameObject;
			// An object that is neither a game object nor a component comes back as the same
			// instance, not as a copy as in Unity.
			if (go == null)
				return original;
			var copy = go.CloneTree(null);
			copy.name = go.name + "(Clone)";
			if (EngineLoop.playing)
				EngineLoop.Awaken(copy);
			return original is GameObject ? copy as T : copy.components[go.components.IndexOf(original as Component)] as T;
		}

		public static void Destroy(Object obj)
		{
			// Destruction happens at once here, not at the end of the frame as in Unity, so the
			// object reads as null right after this call.
			if (obj is Component component && !(obj is Transform))
				component.gameObject.components.Remove(component);
			else if ((obj as GameObject ?? (obj as Transform)?.gameObject) is GameObject go)
				go.DestroyTree();
			if (obj != null)
				obj.destroyed = true;
		}

		public static Object FindObjectOfType(Type type)
		{
			// Components of inactive game objects are included too, while Unity's FindObjectOfType
			// skips inactive objects.
			return GameObject.all.SelectMany(g => g.components).FirstOrDefault(type.IsInstanceOfType);
		}

		// A destroyed object compares equal to null, as in the engine.
		public static bool operator ==(Object a, Object b)
		{
			bool aNull = (object)a == null || a.destroyed, bNull = (object)b == null || b.destroyed;
			return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b)
		{
			return !(a == b);
		}

		public override bool Equals(object other)
		{
			return other is Object o ? this == o : other == null && destroyed;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		public override string ToString()
		{
			return name + " (" + GetType().Name + ")";
		}
	}

	public class GameObject : Object
	{
		internal static readonly List<GameObject> all = new List<GameObject>();
		internal readonly List<Component> components = new List<Component>();
		bool active = true;

		public string tag = "Untagged";

		public GameObject(string name = "GameObject")
		{
			this.name = name;
			components.Add(new Transform { gameObject = this });
			all.Add(this);
		}

		public Transform transform => (Transform)components[0];
		public bool activeSelf => active;
		public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

		public void SetActive(bool value)
		{
			if (active == value)
				return;
			active = value;
			// OnEnable and OnDisable go to every behaviour under this object, whatever its enabled
			// flag or its own game object's active state, while Unity skips those.
			if (EngineLoop.playing)
				foreach (var behaviour in GetComponentsInChildren<MonoBehaviour>())
				{
					if (value)
						EngineLoop.Awaken(behaviour.gameObject);
					behaviour.Call(value ? "OnEnable" : "OnDisable");
				}
		}

		public T AddComponent<T>() where T : Component, new()
		{
			foreach (RequireComponent required in typeof(T).GetCustomAttributes(typeof(RequireComponent), true))
				if (!components.Any(required.type.IsInstanceOfType))
					Add((Component)Activator.CreateInstance(required.type));
			return (T)Add(new T());
		}

		Component Add(Component component)
		{
			component.gameObject = this;
			components.Add(component);
			return component;
		}

		public T GetComponent<T>()
		{
			return components.OfType<T>().FirstOrDefault();
		}

		public T[] GetComponentsInChildren<T>()
		{
			return components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToArray();
		}

		public static GameObject Find(string name)
		{
			return all.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
		}

		// Calls the method of that name on every behaviour of the object, with the value when the method takes one.
		public void SendMessage(string methodName, object value = null)
		{
			// A name that no behaviour declares is silently ignored, while Unity's SendMessage
			// reports an error by default.
			foreach (var behaviour in components.OfType<MonoBehaviour>().ToList())
				behaviour.Call(methodName, value);
		}

		internal GameObject CloneTree(Transform parent)
		{
			var copy = new GameObject(name) { tag = tag, active = active };
			copy.transform.CopyFrom(transform);
			foreach (var component in components.Skip(1))
				copy.Add(component.CloneFor(copy));
			copy.transform.SetParent(parent, false);
			foreach (var child in transform.children.ToList())
				child.gameObject.CloneTree(copy.transform);
			return copy;
		}

		internal void DestroyTree()
		{
			foreach (var child in transform.children.ToList())
				child.gameObject.DestroyTree();
			transform.SetParent(null, false);
			all.Remove(this);
			destroyed = true;
			foreach (var component in components)
				component.destroyed = true;
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;
		public string tag => gameObject.tag;
		public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
		public Rigidbody2D rigidbody2D => GetComponent<Rigidbody2D>();

		public T GetComponent<T>()
		{
			return gameObject.GetComponent<T>();
		}

		public T[] GetComponentsInChildren<T>()
		{
			return gameObject.GetComponentsInChildren<T>();
		}

		internal virtual Component CloneFor(GameObject owner)
		{
			var copy = (Component)MemberwiseClone();
			copy.gameObject = owner;
			return copy;
		}
	}

	public class Behaviour : Component
	{
		public bool enabled = true;
	}

	public class MonoBehaviour : Behaviour
	{
		internal bool awoken, started;
		List<Coroutine> coroutines = new List<Coroutine>();

		internal override Component CloneFor(GameObject owner)
		{
			var copy = (MonoBehaviour)base.CloneFor(owner);
			copy.awoken = copy.started = false;
			copy.coroutines = new List<Coroutine>();
			return copy;
		}

		internal void Call(string methodName, object value = null)
		{
			for (var type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
			{
				var method = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).FirstOrDefault(m => m.Name == methodName);
				if (method != null)
				{
					var result = method.Invoke(this, method.GetParameters().Length == 0 ? null : new[] { value });
					if (result is IEnumerator routine)
						StartCoroutine(routine);
					return;
				}
			}
		}

		// The routine runs to its first yield at once; the loop resumes it each frame after Update.
		public Coroutine StartCoroutine(IEnumerator routine)
		{
			var coroutine = new Coroutine(routine);
			coroutines.Add(coroutine);
			coroutine.Step();
			return coroutine;
		}

		// Starts a coroutine method of this behaviour, public or not, by its name.
		public Coroutine StartCoroutine(string methodName, object value = null)
		{
			var method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			return StartCoroutine((IEnumerator)method.Invoke(this, method.GetParameters().Length == 0 ? null : new[] { value }));
		}

		public void StopCoroutine(Coroutine coroutine)
		{
			if (coroutine != null)
				coroutine.stopped = true;
		}

		public void StopAllCoroutines()
		{
			foreach (var coroutine in coroutines)
				coroutine.stopped = true;
		}

		internal void StepCoroutines()
		{
			foreach (var coroutine in coroutines.ToList())
				if (coroutine.Ready)
					coroutine.Step();
			coroutines.RemoveAll(c => c.stopped);
		}
	}

	public class Coroutine
	{
		readonly IEnumerator routine;
		internal bool stopped;
		float resumeTime;

		internal Coroutine(IEnumerator routine)
		{
			this.routine = routine;
		}

		internal bool Ready => !stopped && Time.time >= resumeTime;

		internal void Step()
		{
			// Only WaitForSeconds delays the routine. Any other yielded value, a nested routine or
			// coroutine included, lets it resume on the next step, while Unity waits for a nested
			// one to finish.
			if (!routine.MoveNext())
				stopped = true;
			else if (routine.Current is WaitForSeconds wait)
				resumeTime = Time.time + wait.seconds;
		}
	}

	public class WaitForSeconds
	{
		internal readonly float seconds;

		public WaitForSeconds(float seconds)
		{
			this.seconds = seconds;
		}
	}

	public enum Space
	{
		World,
		Self
	}

	public class Transform : Component
	{
		internal readonly List<Transform> children = new List<Transform>();
		public Transform parent { get; private set; }
		public Vector3 position;
		public Quaternion rotation = Quaternion.identity;
		public Vector3 localScale = Vector3.one;

		// The stand-in keeps no parent space: local and world values are the same.
		public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value.x, value.y, value.z); } }
		public Vector3 localEulerAngles { get { return eulerAngles; } set { eulerAngles = value; } }
		public Vector3 forward => rotation * Vector3.forward;
		public Vector3 right => rotation * Vector3.right;
		public Vector3 up => rotation * Vector3.up;
		public int childCount => children.Count;

		public Transform GetChild(int index)
		{
			return children[index];
		}

		public void SetParent(Transform newParent, bool worldPositionStays)
		{
			// worldPositionStays is ignored, since no local space is kept.
			parent?.children.Remove(this);
			parent = newParent;
			newParent?.children.Add(this);
		}

		public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
		{
			var turn = Quaternion.Euler(eulers.x, eulers.y, eulers.z);
			rotation = relativeTo == Space.Self ? rotation * turn : turn * rotation;
		}

		internal void CopyFrom(Transform other)
		{
			position = other.position;
			rotation = other.rotation;
			localScale = other.localScale;
		}
	}
}
