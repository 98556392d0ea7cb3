// Stand-in for the Godot engine: the math types and helpers that the game's scripts call.
using System;

namespace Godot
{
	public struct Vector2
	{
		public float X, Y;

		public Vector2(float x, float y) { X = x; Y = y; }
	}

	public struct Vector3 : IEquatable<Vector3>
	{
		public float X, Y, Z;

		public static readonly Vector3 Zero = new(0, 0, 0);
		public static readonly Vector3 Up = new(0, 1, 0);
		public static readonly Vector3 Forward = new(0, 0, -1);

		public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

		public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
		public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
		public static Vector3 operator -(Vector3 v) => new(-v.X, -v.Y, -v.Z);
		public static Vector3 operator *(Vector3 v, float f) => new(v.X * f, v.Y * f, v.Z * f);
		public static bool operator ==(Vector3 a, Vector3 b) => a.Equals(b);
		public static bool operator !=(Vector3 a, Vector3 b) => !a.Equals(b);

		public bool Equals(Vector3 other) => X == other.X && Y == other.Y && Z == other.Z;
		public override bool Equals(object obj) => obj is Vector3 other && Equals(other);
		public override int GetHashCode() => HashCode.Combine(X, Y, Z);
		public override string ToString() => $"({X:0.###}, {Y:0.###}, {Z:0.###})";

		public float Dot(Vector3 b) => X * b.X + Y * b.Y + Z * b.Z;
		public Vector3 Cross(Vector3 b) => new(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
		public float Length() => MathF.Sqrt(Dot(this));
		public float DistanceTo(Vector3 to) => (to - this).Length();
		public Vector3 Normalized() => Length() == 0 ? this : this * (1 / Length());
		public Vector3 Lerp(Vector3 to, float weight) => this + (to - this) * weight;

		// Rodrigues' rotation about a unit axis, right-handed as in Godot.
		public Vector3 Rotated(Vector3 axis, float angle)
		{
			// Unlike Godot, which throws for an axis that is not normalized, this stub accepts any
			// axis, and one that is not unit length skews the result.
			float cos = MathF.Cos(angle);
			return this * cos + axis.Cross(this) * MathF.Sin(angle) + axis * (axis.Dot(this) * (1 - cos));
		}

		public float SignedAngleTo(Vector3 to, Vector3 axis)
		{
			Vector3 cross = Cross(to);
			float angle = MathF.Atan2(cross.Length(), Dot(to));
			return cross.Dot(axis) < 0 ? -angle : angle;
		}
	}

	/// <summary>A 3x3 matrix held as its three columns.</summary>
	public struct Basis
	{
		public Vector3 X, Y, Z;

		public static readonly Basis Identity = new(new(1, 0, 0), new(0, 1, 0), new(0, 0, 1));

		public Basis(Vector3 x, Vector3 y, Vector3 z) { X = x; Y = y; Z = z; }

		public static Vector3 operator *(Basis b, Vector3 v) => b.X * v.X + b.Y * v.Y + b.Z * v.Z;
		public static Basis operator *(Basis a, Basis b) => new(a * b.X, a * b.Y, a * b.Z);

		public Vector3 Scale => new(X.Length(), Y.Length(), Z.Length());

		public Basis Scaled(Vector3 scale) => new(X * scale.X, Y * scale.Y, Z * scale.Z);

		// Euler angles in Godot's YXZ order: the basis is Ry * Rx * Rz.
		public static Basis FromEuler(Vector3 euler)
		{
			(float sx, float cx) = MathF.SinCos(euler.X);
			(float sy, float cy) = MathF.SinCos(euler.Y);
			(float sz, float cz) = MathF.SinCos(euler.Z);
			return new Basis(new(cy, 0, -sy), new(0, 1, 0), new(sy, 0, cy))
				* new Basis(new(1, 0, 0), new(0, cx, sx), new(0, -sx, cx))
				* new Basis(new(cz, sz, 0), new(-sz, cz, 0), new(0, 0, 1));
		}

		public Vector3 GetEuler() => new(
			MathF.Asin(Math.Clamp(-Z.Normalized().Y, -1, 1)),
			MathF.Atan2(Z.X, Z.Z),
			MathF.Atan2(X.Normalized().Y, Y.Normalized().Y));

		// The columns of a rotated and scaled basis stand at right angles, so its inverse is its
		// transpose with each column divided by its length squared.
		public Basis Inverse()
		{
			// Godot inverts any non-singular basis, but here a sheared basis gives a wrong result
			// and a zero-length column gives infinities.
			Vector3 a = X * (1 / X.Dot(X)), b = Y * (1 / Y.Dot(Y)), c = Z * (1 / Z.Dot(Z));
			return new(new(a.X, b.X, c.X), new(a.Y, b.Y, c.Y), new(a.Z, b.Z, c.Z));
		}
	}

	public struct Transform3D
	{
		public Basis Basis;
		public Vector3 Origin;

		public Transform3D(Basis basis, Vector3 origin) { Basis = basis; Origin = origin; }

		public static Transform3D operator *(Transform3D a, Transform3D b) => new(a.Basis * b.Basis, a * b.Origin);
		public static Vector3 operator *(Transform3D t, Vector3 v) => t.Basis * v + t.Origin;

		public Transform3D Inverse()
		{
			// Godot's Inverse transposes and so assumes an orthonormal basis, while this one also
			// undoes scale, as Godot's AffineInverse does.
			Basis inverse = Basis.Inverse();
			return new(inverse, inverse * -Origin);
		}
	}

	public static class Mathf
	{
		public const float Pi = MathF.PI;

		public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
		/// <summary>
		/// Math.Clamp throws when min exceeds max, which Godot's Mathf.Clamp does not.
		/// </summary>
		public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
		public static float Min(float a, float b) => MathF.Min(a, b);
		public static float Acos(float s) => MathF.Acos(s);
		public static float DegToRad(float deg) => deg * (Pi / 180);
		public static float MoveToward(float from, float to, float delta) =>
			MathF.Abs(to - from) <= delta ? to : from + MathF.Sign(to - from) * delta;

		// Turns by at most delta the short way round, and never past the target angle.
		public static float RotateToward(float from, float to, float delta)
		{
			float difference = MathF.IEEERemainder(to - from, MathF.Tau);
			return from + MathF.Min(delta, MathF.Abs(difference)) * MathF.Sign(difference);
		}
	}

	public static class Geometry2D
	{
		// Twice the signed area (shoelace); with Y up, a clockwise polygon's is negative.
		public static bool IsPolygonClockwise(Vector2[] polygon)
		{
			float area = 0;
			for (int i = 0; i < polygon.Length; i++)
			{
				Vector2 a = polygon[i], b = polygon[(i + 1) % polygon.Length];
				area += a.X * b.Y - b.X * a.Y;
			}
			return area < 0;
		}
	}
}
