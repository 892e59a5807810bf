// Stand-in for the game engine's UI, XR input and first-person controller packages (a host that is not rebuilt): they keep the state the scripts set.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.UI
{
	public class Text : Behaviour
	{
		public string text;
		public Color color = Color.white;
	}

	public class Image : Behaviour
	{
		public Color color = Color.white;
		public Sprite sprite;
	}

	public class Button : Behaviour
	{
		public UnityEvent onClick { get; private set; } = new UnityEvent();

		internal override Component CloneFor(GameObject owner)
		{
			var copy = (Button)base.CloneFor(owner);
			copy.onClick = new UnityEvent();
			return copy;
		}
	}

	public class HorizontalLayoutGroup : Behaviour
	{
		public bool childForceExpandHeight = true;
	}
}

namespace UnityEngine.XR
{
	public struct InputFeatureUsage<T>
	{
		public string name;
	}

	public static class CommonUsages
	{
		public static readonly InputFeatureUsage<Vector2> primary2DAxis = new InputFeatureUsage<Vector2> { name = "Primary2DAxis" };
		public static readonly InputFeatureUsage<float> trigger = new InputFeatureUsage<float> { name = "Trigger" };
		public static readonly InputFeatureUsage<float> grip = new InputFeatureUsage<float> { name = "Grip" };
	}

	// A device whose feature values the caller sets; a feature never set is one the device lacks.
	public class InputDevice
	{
		readonly Dictionary<string, object> values = new Dictionary<string, object>();

		public void SetFeatureValue<T>(InputFeatureUsage<T> usage, T value) => values[usage.name] = value;

		public bool TryGetFeatureValue(InputFeatureUsage<Vector2> usage, out Vector2 value) => TryGet(usage.name, out value);

		public bool TryGetFeatureValue(InputFeatureUsage<float> usage, out float value) => TryGet(usage.name, out value);

		bool TryGet<T>(string name, out T value)
		{
			var found = values.TryGetValue(name, out var boxed);
			value = found ? (T)boxed : default;
			return found;
		}
	}
}

namespace UnityEngine.XR.Interaction.Toolkit
{
	public class XRController : MonoBehaviour
	{
		public InputDevice inputDevice { get; } = new InputDevice();
	}
}

namespace UnityStandardAssets.Characters.FirstPerson
{
	public class FirstPersonController : UnityEngine.MonoBehaviour
	{
		public float m_WalkSpeed = 5;
	}
}
