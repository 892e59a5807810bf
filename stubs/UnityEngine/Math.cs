// Stand-in for the game engine's math types (a host that is not rebuilt): vectors, quaternions, colours, Mathf and Random.
using System;
using System.Globalization;

namespace UnityEngine
{
	public struct Vector2
	{
		public float x, y;

		public Vector2(float x, float y)
		{
			this.x = x;
			this.y = y;
		}

		public static Vector2 operator *(Vector2 v, float f) => new Vector2(v.x * f, v.y * f);
		public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
		public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
		public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
	}

	public struct Vector3
	{
		public float x, y, z;

		public Vector3(float x, float y, float z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public static Vector3 zero => new Vector3(0, 0, 0);
		public static Vector3 one => new Vector3(1, 1, 1);
		public static Vector3 up => new Vector3(0, 1, 0);
		public static Vector3 forward => new Vector3(0, 0, 1);
		public static Vector3 right => new Vector3(1, 0, 0);
		public static Vector3 left => new Vector3(-1, 0, 0);
		public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);

		public static Vector3 Normalize(Vector3 v)
		{
			var length = v.magnitude;
			return length > 1e-5f ? v * (1 / length) : zero;
		}

		public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
		public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
		public static Vector3 operator -(Vector3 v) => new Vector3(-v.x, -v.y, -v.z);
		public static Vector3 operator *(Vector3 v, float f) => new Vector3(v.x * f, v.y * f, v.z * f);
		public static Vector3 operator *(float f, Vector3 v) => v * f;
		public static bool operator ==(Vector3 a, Vector3 b) => (a - b).magnitude < 1e-5f;
		public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
		public override bool Equals(object other) => other is Vector3 v && this == v;
		public override int GetHashCode() => (x, y, z).GetHashCode();
		public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
	}

	public struct Quaternion
	{
		public float x, y, z, w;

		public Quaternion(float x, float y, float z, float w)
		{
			this.x = x;
			this.y = y;
			this.z = z;
			this.w = w;
		}

		public static Quaternion identity => new Quaternion(0, 0, 0, 1);

		public static Quaternion AngleAxis(float angle, Vector3 axis)
		{
			var n = Vector3.Normalize(axis);
			var half = angle * Mathf.Deg2Rad / 2;
			var s = (float)Math.Sin(half);
			return new Quaternion(n.x * s, n.y * s, n.z * s, (float)Math.Cos(half));
		}

		// Rotates about z, then x, then y, as the engine does.
		public static Quaternion Euler(float x, float y, float z)
		{
			return AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
		}

		public Vector3 eulerAngles
		{
			get
			{
				var sinX = Mathf.Clamp(2 * (w * x - y * z), -1f, 1f);
				var ex = (float)Math.Asin(sinX);
				float ey, ez;
				if (Math.Abs(sinX) < 0.9999f)
				{
					ey = (float)Math.Atan2(2 * (w * y + x * z), 1 - 2 * (x * x + y * y));
					ez = (float)Math.Atan2(2 * (w * z + x * y), 1 - 2 * (x * x + z * z));
				}
				else
				{
					ey = (float)Math.Atan2(-2 * (x * z - w * y), 1 - 2 * (y * y + z * z));
					ez = 0;
				}
				return new Vector3(Mathf.Repeat(ex * Mathf.Rad2Deg, 360), Mathf.Repeat(ey * Mathf.Rad2Deg, 360), Mathf.Repeat(ez * Mathf.Rad2Deg, 360));
			}
		}

		public static Quaternion operator *(Quaternion a, Quaternion b)
		{
			return new Quaternion(
				a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
				a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
				a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
				a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
		}

		public static Vector3 operator *(Quaternion q, Vector3 v)
		{
			var p = q * new Quaternion(v.x, v.y, v.z, 0) * new Quaternion(-q.x, -q.y, -q.z, q.w);
			return new Vector3(p.x, p.y, p.z);
		}

	}

	public struct Color
	{
		public float r, g, b, a;

		public Color(float r, float g, float b, float a = 1)
		{
			this.r = r;
			this.g = g;
			this.b = b;
			this.a = a;
		}

		public static Color white => new Color(1, 1, 1);
		public static Color black => new Color(0, 0, 0);
		public static Color grey => new Color(0.5f, 0.5f, 0.5f);
		public static Color clear => new Color(0, 0, 0, 0);
		/// <summary>
		/// Each channel is compared exactly, while Unity's Color equality is approximate, like its
		/// vector equality.
		/// </summary>
		public static bool operator ==(Color p, Color q) => p.r == q.r && p.g == q.g && p.b == q.b && p.a == q.a;
		public static bool operator !=(Color p, Color q) => !(p == q);
		public override bool Equals(object other) => other is Color c && this == c;
		public override int GetHashCode() => (r, g, b, a).GetHashCode();
		public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
	}

	public static class Mathf
	{
		public const float PI = (float)Math.PI;
		public const float Deg2Rad = PI / 180;
		public const float Rad2Deg = 180 / PI;

		public static float Sin(float f) => (float)Math.Sin(f);
		public static float Round(float f) => (float)Math.Round(f, MidpointRounding.ToEven);
		public static float Clamp01(float value) => Clamp(value, 0f, 1f);
		public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
		public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
		public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
		public static float Repeat(float t, float length) => Clamp(t - (float)Math.Floor(t / length) * length, 0f, length);

		// Gradient noise on the integer lattice, about 0 to 1, 0.5 at lattice points.
		public static float PerlinNoise(float x, float y)
		{
			// The lattice hash and gradients here are not the engine's, so the same coordinates
			// give other values than Unity's PerlinNoise.
			int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
			float fx = x - x0, fy = y - y0;
			float u = Fade(fx), v = Fade(fy);
			var bottom = Lerp(Gradient(x0, y0, fx, fy), Gradient(x0 + 1, y0, fx - 1, fy), u);
			var top = Lerp(Gradient(x0, y0 + 1, fx, fy - 1), Gradient(x0 + 1, y0 + 1, fx - 1, fy - 1), u);
			return Clamp01(0.5f + 0.5f * Lerp(bottom, top, v) * 1.41421f);
		}

		static float Fade(float t) => t * t * t * (t * (t * 6 - 15) + 10);

		static float Gradient(int ix, int iy, float dx, float dy)
		{
			var hash = (uint)(ix * 374761393 + iy * 668265263);
			hash = (hash ^ (hash >> 13)) * 1274126177;
			var angle = (hash ^ (hash >> 16)) / (float)uint.MaxValue * 2 * PI;
			return dx * (float)Math.Cos(angle) + dy * (float)Math.Sin(angle);
		}
	}

	public static class Random
	{
		/// <summary>
		/// This uses System.Random, so a seed given to InitState yields another sequence than
		/// Unity's generator. Also, value never reaches 1, while Unity's range includes 1.
		/// </summary>
		static System.Random random = new System.Random();

		public static void InitState(int seed)
		{
			random = new System.Random(seed);
		}

		public static float value => (float)random.NextDouble();

		public static Vector3 insideUnitSphere
		{
			get
			{
				Vector3 v;
				do
					v = new Vector3(value * 2 - 1, value * 2 - 1, value * 2 - 1);
				while (v.magnitude > 1);
				return v;
			}
		}
	}
}
