// Stand-in for the game engine's components (a host that is not rebuilt): physics, rendering, audio and the GPU are not simulated, only their state is kept.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public class Collider : Component
	{
		public bool enabled = true;
	}

	public class Collider2D : Behaviour
	{
	}

	public class Rigidbody : Component
	{
		public bool useGravity = true;
		public Vector3 velocity;
	}

	public class Rigidbody2D : Component
	{
		public Vector2 velocity;

		// A force over one fixed step, for a body of mass 1.
		public void AddForce(Vector2 force)
		{
			velocity = velocity + force * Time.fixedDeltaTime;
		}
	}

	public class Collision
	{
		public GameObject gameObject;
		public Transform transform => gameObject.transform;
	}

	public class Collision2D : Collision
	{
	}

	public class ControllerColliderHit
	{
		public GameObject gameObject;
	}

	public class SpriteRenderer : Component
	{
		public Sprite sprite;
		public bool enabled = true;
	}

	public class TextMesh : Component
	{
		public string text;
	}

	public class Camera : Behaviour
	{
		public static Camera main => GameObject.all.Where(g => g.tag == "MainCamera").Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c != null);
	}

	public class Animator : Behaviour
	{
		public readonly List<string> triggers = new List<string>();

		public void SetTrigger(string name) => triggers.Add(name);
	}

	public class AudioSource : Behaviour
	{
		public AudioClip clip;
		public float volume = 1;
		public bool loop;
		public bool isPlaying { get; private set; }

		public void Play() => isPlaying = clip != null;
	}

	public class ComputeBuffer : IDisposable
	{
		Array data;

		public ComputeBuffer(int count, int stride)
		{
		}

		public void SetData(Array values) => data = (Array)values.Clone();

		public void GetData(Array values) => Array.Copy(data, values, values.Length);

		public void Dispose() => data = null;
	}

	// Kernels do not run here: Dispatch is a plain stand-in that keeps the buffers as they are.
	public class ComputeShader : Object
	{
		public readonly Dictionary<string, float> floats = new Dictionary<string, float>();

		public void SetBuffer(int kernel, string name, ComputeBuffer buffer)
		{
		}

		public void SetFloat(string name, float value) => floats[name] = value;

		public void Dispatch(int kernel, int groupsX, int groupsY, int groupsZ)
		{
		}
	}
}
