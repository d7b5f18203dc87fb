// Stand-in for the Godot engine's C# API: math types with real arithmetic.
namespace Godot;

public static class Mathf {
	public const float Pi = MathF.PI;
	public const float Tau = MathF.PI * 2f;
	public const float Inf = float.PositiveInfinity;
	public const float Epsilon = 1e-06f;

	public static float Abs(float s) => MathF.Abs(s);
	public static int Abs(int s) => Math.Abs(s);
	public static double Abs(double s) => Math.Abs(s);
	/// <summary>
	/// MathF.Sign throws ArithmeticException for NaN, so this stub throws on NaN input. Godot's
	/// Mathf.Sign(float) only compares the value with zero, returns an int and does not throw.
	/// </summary>
	public static float Sign(float s) => MathF.Sign(s);
	public static int Sign(int s) => Math.Sign(s);
	public static float Sqrt(float s) => MathF.Sqrt(s);
	public static float Pow(float x, float y) => MathF.Pow(x, y);
	public static float Exp(float s) => MathF.Exp(s);
	public static float Log(float s) => MathF.Log(s);
	public static float Sin(float s) => MathF.Sin(s);
	public static float Cos(float s) => MathF.Cos(s);
	public static float Tan(float s) => MathF.Tan(s);
	public static float Asin(float s) => MathF.Asin(s);
	public static float Acos(float s) => MathF.Acos(s);
	public static float Atan(float s) => MathF.Atan(s);
	public static float Atan2(float y, float x) => MathF.Atan2(y, x);
	public static double Sin(double s) => Math.Sin(s);
	public static double Cos(double s) => Math.Cos(s);
	public static float Floor(float s) => MathF.Floor(s);
	public static double Floor(double s) => Math.Floor(s);
	public static float Ceil(float s) => MathF.Ceiling(s);
	public static double Ceil(double s) => Math.Ceiling(s);
	public static float Round(float s) => MathF.Round(s, MidpointRounding.AwayFromZero);
	public static double Round(double s) => Math.Round(s, MidpointRounding.AwayFromZero);
	public static int FloorToInt(float s) => (int)MathF.Floor(s);
	public static int FloorToInt(double s) => (int)Math.Floor(s);
	public static int CeilToInt(float s) => (int)MathF.Ceiling(s);
	public static int CeilToInt(double s) => (int)Math.Ceiling(s);
	public static int RoundToInt(float s) => (int)MathF.Round(s, MidpointRounding.AwayFromZero);
	public static int RoundToInt(double s) => (int)Math.Round(s, MidpointRounding.AwayFromZero);
	public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
	public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
	public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
	public static float Max(float a, float b) => a > b ? a : b;
	public static double Max(double a, double b) => a > b ? a : b;
	public static int Max(int a, int b) => a > b ? a : b;
	public static float Min(float a, float b) => a < b ? a : b;
	public static double Min(double a, double b) => a < b ? a : b;
	public static int Min(int a, int b) => a < b ? a : b;
	public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
	public static double Lerp(double from, double to, double weight) => from + (to - from) * weight;
	public static float InverseLerp(float from, float to, float weight) => (weight - from) / (to - from);
	public static float Remap(float value, float inFrom, float inTo, float outFrom, float outTo) =>
		Lerp(outFrom, outTo, InverseLerp(inFrom, inTo, value));
	public static float LerpAngle(float from, float to, float weight) {
		float difference = (to - from) % Tau;
		float distance = (2f * difference) % Tau - difference;
		return from + distance * weight;
	}
	public static float MoveToward(float from, float to, float delta) =>
		MathF.Abs(to - from) <= delta ? to : from + MathF.Sign(to - from) * delta;
	public static double MoveToward(double from, double to, double delta) =>
		Math.Abs(to - from) <= delta ? to : from + Math.Sign(to - from) * delta;
	public static float PosMod(float a, float b) { float c = a % b; return (c < 0 && b > 0) || (c > 0 && b < 0) ? c + b : c; }
	public static int PosMod(int a, int b) { int c = a % b; return (c < 0 && b > 0) || (c > 0 && b < 0) ? c + b : c; }
	public static float Wrap(float value, float min, float max) { float range = max - min; return range == 0 ? min : min + PosMod(value - min, range); }
	public static int Wrap(int value, int min, int max) { int range = max - min; return range == 0 ? min : min + PosMod(value - min, range); }
	public static float DegToRad(float deg) => deg * (Pi / 180f);
	public static double DegToRad(double deg) => deg * (Math.PI / 180.0);
	public static float RadToDeg(float rad) => rad * (180f / Pi);
	public static double RadToDeg(double rad) => rad * (180.0 / Math.PI);
	public static float LinearToDb(float linear) => MathF.Log(linear) * 8.6858896380650365530225783783321f;
	public static double LinearToDb(double linear) => Math.Log(linear) * 8.6858896380650365530225783783321;
	public static float DbToLinear(float db) => MathF.Exp(db * 0.11512925464970228420089957273422f);
	public static double DbToLinear(double db) => Math.Exp(db * 0.11512925464970228420089957273422);
	public static bool IsEqualApprox(float a, float b) => a == b || MathF.Abs(a - b) < MathF.Max(Epsilon * MathF.Abs(a), Epsilon);
	public static bool IsZeroApprox(float s) => MathF.Abs(s) < Epsilon;
	public static bool IsNaN(float s) => float.IsNaN(s);
	public static bool IsFinite(float s) => float.IsFinite(s);
	public static float SmoothStep(float from, float to, float weight) {
		float s = Clamp((weight - from) / (to - from), 0f, 1f);
		return s * s * (3f - 2f * s);
	}
}

public struct Vector2 : IEquatable<Vector2> {
	public float X;
	public float Y;

	public Vector2(float x, float y) { X = x; Y = y; }

	public static Vector2 Zero => new(0, 0);
	public static Vector2 One => new(1, 1);
	public static Vector2 Up => new(0, -1);
	public static Vector2 Down => new(0, 1);
	public static Vector2 Left => new(-1, 0);
	public static Vector2 Right => new(1, 0);

	public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
	public readonly float LengthSquared() => X * X + Y * Y;
	public readonly Vector2 Normalized() { float l = Length(); return l == 0 ? this : new(X / l, Y / l); }
	public readonly float Dot(Vector2 with) => X * with.X + Y * with.Y;
	public readonly float DistanceTo(Vector2 to) => (to - this).Length();
	public readonly float DistanceSquaredTo(Vector2 to) => (to - this).LengthSquared();
	public readonly float Angle() => MathF.Atan2(Y, X);
	public readonly Vector2 Lerp(Vector2 to, float weight) => new(X + (to.X - X) * weight, Y + (to.Y - Y) * weight);
	public readonly Vector2 MoveToward(Vector2 to, float delta) {
		var v = to - this; float len = v.Length();
		return len <= delta || len < Mathf.Epsilon ? to : this + v / len * delta;
	}
	public readonly Vector2 LimitLength(float length = 1f) { float l = Length(); return l > 0 && length < l ? this / l * length : this; }
	public readonly Vector2 Rotated(float angle) { float c = MathF.Cos(angle), s = MathF.Sin(angle); return new(X * c - Y * s, X * s + Y * c); }
	public readonly Vector2 Abs() => new(MathF.Abs(X), MathF.Abs(Y));
	public readonly Vector2 Round() => new(MathF.Round(X), MathF.Round(Y));
	public readonly Vector2 Floor() => new(MathF.Floor(X), MathF.Floor(Y));
	public readonly Vector2 Clamp(Vector2 min, Vector2 max) => new(Mathf.Clamp(X, min.X, max.X), Mathf.Clamp(Y, min.Y, max.Y));
	public readonly bool IsEqualApprox(Vector2 other) => Mathf.IsEqualApprox(X, other.X) && Mathf.IsEqualApprox(Y, other.Y);
	public readonly bool IsZeroApprox() => Mathf.IsZeroApprox(X) && Mathf.IsZeroApprox(Y);

	public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
	public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
	public static Vector2 operator -(Vector2 v) => new(-v.X, -v.Y);
	public static Vector2 operator *(Vector2 v, float s) => new(v.X * s, v.Y * s);
	public static Vector2 operator *(float s, Vector2 v) => new(v.X * s, v.Y * s);
	public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.X * b.X, a.Y * b.Y);
	public static Vector2 operator /(Vector2 v, float s) => new(v.X / s, v.Y / s);
	public static Vector2 operator /(Vector2 a, Vector2 b) => new(a.X / b.X, a.Y / b.Y);
	public static bool operator ==(Vector2 a, Vector2 b) => a.X == b.X && a.Y == b.Y;
	public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
	public readonly bool Equals(Vector2 other) => this == other;
	public override readonly bool Equals(object? obj) => obj is Vector2 v && this == v;
	public override readonly int GetHashCode() => HashCode.Combine(X, Y);
	public override readonly string ToString() => $"({X}, {Y})";
}

public struct Vector2I : IEquatable<Vector2I> {
	public int X;
	public int Y;

	public Vector2I(int x, int y) { X = x; Y = y; }

	public static Vector2I Zero => new(0, 0);
	public static Vector2I One => new(1, 1);

	public static Vector2I operator +(Vector2I a, Vector2I b) => new(a.X + b.X, a.Y + b.Y);
	public static Vector2I operator -(Vector2I a, Vector2I b) => new(a.X - b.X, a.Y - b.Y);
	public static Vector2I operator *(Vector2I v, int s) => new(v.X * s, v.Y * s);
	public static Vector2I operator /(Vector2I v, int s) => new(v.X / s, v.Y / s);
	public static bool operator ==(Vector2I a, Vector2I b) => a.X == b.X && a.Y == b.Y;
	public static bool operator !=(Vector2I a, Vector2I b) => !(a == b);
	public static implicit operator Vector2(Vector2I v) => new(v.X, v.Y);
	public static explicit operator Vector2I(Vector2 v) => new((int)v.X, (int)v.Y);
	public readonly bool Equals(Vector2I other) => this == other;
	public override readonly bool Equals(object? obj) => obj is Vector2I v && this == v;
	public override readonly int GetHashCode() => HashCode.Combine(X, Y);
	public override readonly string ToString() => $"({X}, {Y})";
}

public struct Vector3 : IEquatable<Vector3> {
	public float X;
	public float Y;
	public float Z;

	public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

	public static Vector3 Zero => new(0, 0, 0);
	public static Vector3 One => new(1, 1, 1);
	public static Vector3 Up => new(0, 1, 0);
	public static Vector3 Down => new(0, -1, 0);
	public static Vector3 Left => new(-1, 0, 0);
	public static Vector3 Right => new(1, 0, 0);
	public static Vector3 Forward => new(0, 0, -1);
	public static Vector3 Back => new(0, 0, 1);

	public float this[int index] {
		readonly get => index switch { 0 => X, 1 => Y, 2 => Z, _ => throw new ArgumentOutOfRangeException(nameof(index)) };
		set { switch (index) { case 0: X = value; break; case 1: Y = value; break; case 2: Z = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
	}

	public readonly float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z);
	public readonly float LengthSquared() => X * X + Y * Y + Z * Z;
	public readonly Vector3 Normalized() { float l = Length(); return l == 0 ? this : new(X / l, Y / l, Z / l); }
	public readonly bool IsNormalized() => MathF.Abs(LengthSquared() - 1f) < Mathf.Epsilon;
	public readonly float Dot(Vector3 b) => X * b.X + Y * b.Y + Z * b.Z;
	public readonly Vector3 Cross(Vector3 b) => new(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
	public readonly float DistanceTo(Vector3 to) => (to - this).Length();
	public readonly float DistanceSquaredTo(Vector3 to) => (to - this).LengthSquared();
	public readonly Vector3 DirectionTo(Vector3 to) => (to - this).Normalized();
	public readonly Vector3 Lerp(Vector3 to, float weight) => new(X + (to.X - X) * weight, Y + (to.Y - Y) * weight, Z + (to.Z - Z) * weight);
	public readonly Vector3 MoveToward(Vector3 to, float delta) {
		var v = to - this; float len = v.Length();
		return len <= delta || len < Mathf.Epsilon ? to : this + v / len * delta;
	}
	public readonly Vector3 LimitLength(float length = 1f) { float l = Length(); return l > 0 && length < l ? this / l * length : this; }
	public readonly float AngleTo(Vector3 to) => MathF.Atan2(Cross(to).Length(), Dot(to));
	public readonly Vector3 Abs() => new(MathF.Abs(X), MathF.Abs(Y), MathF.Abs(Z));
	public readonly Vector3 Round() => new(MathF.Round(X), MathF.Round(Y), MathF.Round(Z));
	public readonly Vector3 Slide(Vector3 n) => this - n * Dot(n);
	public readonly Vector3 Bounce(Vector3 n) => -Reflect(n);
	public readonly Vector3 Reflect(Vector3 n) => 2f * n * Dot(n) - this;
	public readonly Vector3 Project(Vector3 onNormal) => onNormal * (Dot(onNormal) / onNormal.LengthSquared());
	/// <summary>
	/// Any non-zero axis works here because the Basis constructor normalizes it first. In debug
	/// builds, Godot's Vector3.Rotated throws ArgumentException when the axis is not normalized.
	/// </summary>
	public readonly Vector3 Rotated(Vector3 axis, float angle) => new Basis(axis, angle) * this;
	public readonly Vector3 Clamp(Vector3 min, Vector3 max) => new(Mathf.Clamp(X, min.X, max.X), Mathf.Clamp(Y, min.Y, max.Y), Mathf.Clamp(Z, min.Z, max.Z));
	public readonly bool IsEqualApprox(Vector3 o) => Mathf.IsEqualApprox(X, o.X) && Mathf.IsEqualApprox(Y, o.Y) && Mathf.IsEqualApprox(Z, o.Z);
	public readonly bool IsZeroApprox() => Mathf.IsZeroApprox(X) && Mathf.IsZeroApprox(Y) && Mathf.IsZeroApprox(Z);
	public readonly bool IsFinite() => float.IsFinite(X) && float.IsFinite(Y) && float.IsFinite(Z);

	public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
	public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
	public static Vector3 operator -(Vector3 v) => new(-v.X, -v.Y, -v.Z);
	public static Vector3 operator *(Vector3 v, float s) => new(v.X * s, v.Y * s, v.Z * s);
	public static Vector3 operator *(float s, Vector3 v) => new(v.X * s, v.Y * s, v.Z * s);
	public static Vector3 operator *(Vector3 a, Vector3 b) => new(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
	public static Vector3 operator /(Vector3 v, float s) => new(v.X / s, v.Y / s, v.Z / s);
	public static Vector3 operator /(Vector3 a, Vector3 b) => new(a.X / b.X, a.Y / b.Y, a.Z / b.Z);
	public static bool operator ==(Vector3 a, Vector3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
	public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
	public readonly bool Equals(Vector3 other) => this == other;
	public override readonly bool Equals(object? obj) => obj is Vector3 v && this == v;
	public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
	public override readonly string ToString() => $"({X}, {Y}, {Z})";
}

public struct Vector3I : IEquatable<Vector3I> {
	public int X, Y, Z;
	public Vector3I(int x, int y, int z) { X = x; Y = y; Z = z; }
	public static bool operator ==(Vector3I a, Vector3I b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
	public static bool operator !=(Vector3I a, Vector3I b) => !(a == b);
	public readonly bool Equals(Vector3I other) => this == other;
	public override readonly bool Equals(object? obj) => obj is Vector3I v && this == v;
	public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
}

public struct Vector4 {
	public float X, Y, Z, W;
	public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
}

/// <summary>A 3x3 matrix given by its columns X, Y, Z (the local axes).</summary>
public struct Basis : IEquatable<Basis> {
	public Vector3 X;
	public Vector3 Y;
	public Vector3 Z;

	public Basis(Vector3 column0, Vector3 column1, Vector3 column2) { X = column0; Y = column1; Z = column2; }

	/// <summary>A rotation of angle radians about the axis.</summary>
	public Basis(Vector3 axis, float angle) {
		axis = axis.Normalized();
		float c = MathF.Cos(angle), s = MathF.Sin(angle), t = 1 - c;
		float x = axis.X, y = axis.Y, z = axis.Z;
		X = new Vector3(t * x * x + c, t * x * y + s * z, t * x * z - s * y);
		Y = new Vector3(t * x * y - s * z, t * y * y + c, t * y * z + s * x);
		Z = new Vector3(t * x * z + s * y, t * y * z - s * x, t * z * z + c);
	}

	public Basis(Quaternion q) {
		float x = q.X, y = q.Y, z = q.Z, w = q.W;
		X = new Vector3(1 - 2 * (y * y + z * z), 2 * (x * y + z * w), 2 * (x * z - y * w));
		Y = new Vector3(2 * (x * y - z * w), 1 - 2 * (x * x + z * z), 2 * (y * z + x * w));
		Z = new Vector3(2 * (x * z + y * w), 2 * (y * z - x * w), 1 - 2 * (x * x + y * y));
	}

	public static Basis Identity => new(new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1));

	/// <summary>
	/// Column lengths are never negative here. Godot's Basis.Scale multiplies them by the sign of
	/// the determinant, so there a mirrored basis reports a negative scale and here it does not.
	/// </summary>
	public Vector3 Scale => new(X.Length(), Y.Length(), Z.Length());

	/// <summary>Euler angles (YXZ order, as Godot's default) of this rotation.</summary>
	public readonly Vector3 GetEuler() {
		var m = Orthonormalized();
		// Row-major elements: m[r][c] = column c component r.
		float m12 = m.Z.Y;
		float ex = MathF.Asin(-Mathf.Clamp(m12, -1f, 1f));
		float ey, ez;
		if (MathF.Abs(m12) < 0.9999999f) {
			ey = MathF.Atan2(m.Z.X, m.Z.Z);
			ez = MathF.Atan2(m.X.Y, m.Y.Y);
		} else {
			ey = MathF.Atan2(-m.X.Z, m.X.X);
			ez = 0;
		}
		return new Vector3(ex, ey, ez);
	}

	public static Basis FromEuler(Vector3 euler) =>
		new Basis(Vector3.Up, euler.Y) * new Basis(Vector3.Right, euler.X) * new Basis(Vector3.Back, euler.Z);

	public static Basis FromScale(Vector3 scale) => new(new Vector3(scale.X, 0, 0), new Vector3(0, scale.Y, 0), new Vector3(0, 0, scale.Z));

	public readonly Quaternion GetRotationQuaternion() => new(Orthonormalized());

	public readonly Basis Orthonormalized() {
		var x = X.Normalized();
		var y = (Y - x * x.Dot(Y)).Normalized();
		var z = (Z - x * x.Dot(Z) - y * y.Dot(Z)).Normalized();
		return new Basis(x, y, z);
	}

	public readonly Basis Transposed() => new(new Vector3(X.X, Y.X, Z.X), new Vector3(X.Y, Y.Y, Z.Y), new Vector3(X.Z, Y.Z, Z.Z));

	public readonly float Determinant() => X.Dot(Y.Cross(Z));

	/// <summary>
	/// A zero determinant, as for a flattened basis, divides by zero and gives infinite or NaN
	/// entries here. Godot's Basis.Inverse throws InvalidOperationException instead.
	/// </summary>
	public readonly Basis Inverse() {
		float det = Determinant();
		var r0 = Y.Cross(Z) / det;
		var r1 = Z.Cross(X) / det;
		var r2 = X.Cross(Y) / det;
		return new Basis(r0, r1, r2).Transposed();
	}

	public readonly Basis Rotated(Vector3 axis, float angle) => new Basis(axis, angle) * this;
	public readonly Basis Scaled(Vector3 scale) => FromScale(scale) * this;
	public readonly Basis Slerp(Basis to, float weight) => new(GetRotationQuaternion().Slerp(to.GetRotationQuaternion(), weight));

	public static Basis LookingAt(Vector3 target, Vector3? up = null, bool useModelFront = false) {
		var z = -target.Normalized();
		if (useModelFront) z = -z;
		var x = (up ?? Vector3.Up).Cross(z).Normalized();
		var y = z.Cross(x);
		return new Basis(x, y, z);
	}

	public static Vector3 operator *(Basis b, Vector3 v) => b.X * v.X + b.Y * v.Y + b.Z * v.Z;
	public static Basis operator *(Basis a, Basis b) => new(a * b.X, a * b.Y, a * b.Z);
	public static bool operator ==(Basis a, Basis b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
	public static bool operator !=(Basis a, Basis b) => !(a == b);
	public readonly bool Equals(Basis other) => this == other;
	public override readonly bool Equals(object? obj) => obj is Basis b && this == b;
	public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
}

public struct Quaternion : IEquatable<Quaternion> {
	public float X, Y, Z, W;

	public Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }

	/// <summary>
	/// The axis is normalized here, so any non-zero length is accepted. In debug builds, Godot's
	/// Quaternion(axis, angle) throws ArgumentException for an axis that is not normalized.
	/// </summary>
	public Quaternion(Vector3 axis, float angle) {
		axis = axis.Normalized();
		float s = MathF.Sin(angle / 2);
		X = axis.X * s; Y = axis.Y * s; Z = axis.Z * s; W = MathF.Cos(angle / 2);
	}

	public Quaternion(Basis b) {
		float trace = b.X.X + b.Y.Y + b.Z.Z;
		if (trace > 0) {
			float s = MathF.Sqrt(trace + 1) * 2;
			W = 0.25f * s; X = (b.Y.Z - b.Z.Y) / s; Y = (b.Z.X - b.X.Z) / s; Z = (b.X.Y - b.Y.X) / s;
		} else if (b.X.X > b.Y.Y && b.X.X > b.Z.Z) {
			float s = MathF.Sqrt(1 + b.X.X - b.Y.Y - b.Z.Z) * 2;
			W = (b.Y.Z - b.Z.Y) / s; X = 0.25f * s; Y = (b.Y.X + b.X.Y) / s; Z = (b.Z.X + b.X.Z) / s;
		} else if (b.Y.Y > b.Z.Z) {
			float s = MathF.Sqrt(1 + b.Y.Y - b.X.X - b.Z.Z) * 2;
			W = (b.Z.X - b.X.Z) / s; X = (b.Y.X + b.X.Y) / s; Y = 0.25f * s; Z = (b.Z.Y + b.Y.Z) / s;
		} else {
			float s = MathF.Sqrt(1 + b.Z.Z - b.X.X - b.Y.Y) * 2;
			W = (b.X.Y - b.Y.X) / s; X = (b.Z.X + b.X.Z) / s; Y = (b.Z.Y + b.Y.Z) / s; Z = 0.25f * s;
		}
	}

	public static Quaternion Identity => new(0, 0, 0, 1);

	public readonly float Dot(Quaternion b) => X * b.X + Y * b.Y + Z * b.Z + W * b.W;
	/// <summary>
	/// A zero-length quaternion gives Identity here. Godot divides by the length, so the same input
	/// gives NaN components there.
	/// </summary>
	public readonly Quaternion Normalized() { float l = MathF.Sqrt(Dot(this)); return l == 0 ? Identity : new(X / l, Y / l, Z / l, W / l); }
	public readonly Quaternion Inverse() => new(-X, -Y, -Z, W);
	public readonly Vector3 GetEuler() => new Basis(this).GetEuler();
	public static Quaternion FromEuler(Vector3 euler) => new(Basis.FromEuler(euler));

	public readonly Quaternion Slerp(Quaternion to, float weight) {
		float cos = Dot(to);
		if (cos < 0) { to = new(-to.X, -to.Y, -to.Z, -to.W); cos = -cos; }
		if (cos > 0.9995f) {
			return new Quaternion(X + (to.X - X) * weight, Y + (to.Y - Y) * weight, Z + (to.Z - Z) * weight, W + (to.W - W) * weight).Normalized();
		}
		float angle = MathF.Acos(cos), sin = MathF.Sin(angle);
		float a = MathF.Sin((1 - weight) * angle) / sin, b = MathF.Sin(weight * angle) / sin;
		return new Quaternion(X * a + to.X * b, Y * a + to.Y * b, Z * a + to.Z * b, W * a + to.W * b);
	}

	public static Quaternion operator *(Quaternion a, Quaternion b) => new(
		a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
		a.W * b.Y + a.Y * b.W + a.Z * b.X - a.X * b.Z,
		a.W * b.Z + a.Z * b.W + a.X * b.Y - a.Y * b.X,
		a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
	public static Vector3 operator *(Quaternion q, Vector3 v) => new Basis(q) * v;
	public static bool operator ==(Quaternion a, Quaternion b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W;
	public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
	public readonly bool Equals(Quaternion other) => this == other;
	public override readonly bool Equals(object? obj) => obj is Quaternion q && this == q;
	public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z, W);
}

public struct Transform3D : IEquatable<Transform3D> {
	public Basis Basis;
	public Vector3 Origin;

	public Transform3D(Basis basis, Vector3 origin) { Basis = basis; Origin = origin; }

	public static Transform3D Identity => new(Basis.Identity, Vector3.Zero);

	public readonly Transform3D AffineInverse() { var inv = Basis.Inverse(); return new(inv, inv * -Origin); }
	public readonly Transform3D Inverse() { var inv = Basis.Transposed(); return new(inv, inv * -Origin); }
	public readonly Transform3D Orthonormalized() => new(Basis.Orthonormalized(), Origin);
	public readonly Transform3D Translated(Vector3 offset) => new(Basis, Origin + offset);
	public readonly Transform3D TranslatedLocal(Vector3 offset) => new(Basis, Origin + Basis * offset);
	public readonly Transform3D Rotated(Vector3 axis, float angle) { var r = new Basis(axis, angle); return new(r * Basis, r * Origin); }
	public readonly Transform3D RotatedLocal(Vector3 axis, float angle) => new(Basis * new Basis(axis, angle), Origin);
	public readonly Transform3D Scaled(Vector3 scale) { var s = Basis.FromScale(scale); return new(s * Basis, s * Origin); }
	public readonly Transform3D LookingAt(Vector3 target, Vector3? up = null, bool useModelFront = false) =>
		new(Basis.LookingAt(target - Origin, up, useModelFront), Origin);
	/// <summary>
	/// Basis.Slerp rebuilds the basis from a quaternion, so its columns come out unit length and
	/// any scale in either transform is lost. Godot's InterpolateWith interpolates scale separately
	/// and keeps it. Example: halfway between two identical bases scaled by 2 gives a unit basis
	/// here but the scaled basis in Godot.
	/// </summary>
	public readonly Transform3D InterpolateWith(Transform3D to, float weight) =>
		new(Basis.Slerp(to.Basis, weight), Origin.Lerp(to.Origin, weight));

	public static Transform3D operator *(Transform3D a, Transform3D b) => new(a.Basis * b.Basis, a * b.Origin);
	public static Vector3 operator *(Transform3D t, Vector3 v) => t.Basis * v + t.Origin;
	/// <summary>
	/// This applies the full affine inverse, so scale and skew are undone too. Godot multiplies the
	/// vector minus the origin by the transposed basis, which agrees with this only when the basis
	/// is orthonormal.
	/// </summary>
	public static Vector3 operator *(Vector3 v, Transform3D t) => t.AffineInverse() * v;
	public static bool operator ==(Transform3D a, Transform3D b) => a.Basis == b.Basis && a.Origin == b.Origin;
	public static bool operator !=(Transform3D a, Transform3D b) => !(a == b);
	public readonly bool Equals(Transform3D other) => this == other;
	public override readonly bool Equals(object? obj) => obj is Transform3D t && this == t;
	public override readonly int GetHashCode() => HashCode.Combine(Basis, Origin);
}

public struct Transform2D {
	public Vector2 X, Y, Origin;
	public Transform2D(float rotation, Vector2 origin) {
		X = new Vector2(MathF.Cos(rotation), MathF.Sin(rotation));
		Y = new Vector2(-MathF.Sin(rotation), MathF.Cos(rotation));
		Origin = origin;
	}
	public static Transform2D Identity => new(0, Vector2.Zero);
}

public struct Color : IEquatable<Color> {
	public float R, G, B, A;

	public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
	public Color(Color c, float a = 1f) { R = c.R; G = c.G; B = c.B; A = a; }
	/// <summary>
	/// Only hex codes are parsed here, and any other text throws. Godot's Color(string) also
	/// accepts named colors such as "red".
	/// </summary>
	public Color(string code) => this = FromHtml(code);
	public Color(string code, float alpha) { this = FromHtml(code); A = alpha; }
	public Color(uint rgba) { R = (rgba >> 24) / 255f; G = ((rgba >> 16) & 0xFF) / 255f; B = ((rgba >> 8) & 0xFF) / 255f; A = (rgba & 0xFF) / 255f; }

	/// <summary>
	/// R8 is a float here and is rounded with MathF.Round's default midpoint mode. In Godot, R8 is
	/// an int, and it has G8, B8 and A8 companions that this stub does not define.
	/// </summary>
	public float R8 { readonly get => MathF.Round(R * 255f); set => R = value / 255f; }
	public float Luminance => 0.2126f * R + 0.7152f * G + 0.0722f * B;

	public readonly Color Lerp(Color to, float weight) =>
		new(R + (to.R - R) * weight, G + (to.G - G) * weight, B + (to.B - B) * weight, A + (to.A - A) * weight);
	public readonly Color Lightened(float amount) => new(R + (1 - R) * amount, G + (1 - G) * amount, B + (1 - B) * amount, A);
	public readonly Color Darkened(float amount) => new(R * (1 - amount), G * (1 - amount), B * (1 - amount), A);
	public readonly Color Inverted() => new(1 - R, 1 - G, 1 - B, A);
	public readonly bool IsEqualApprox(Color o) => Mathf.IsEqualApprox(R, o.R) && Mathf.IsEqualApprox(G, o.G) && Mathf.IsEqualApprox(B, o.B) && Mathf.IsEqualApprox(A, o.A);

	public readonly string ToHtml(bool withAlpha = true) {
		static string H(float v) => ((int)MathF.Round(Mathf.Clamp(v, 0, 1) * 255)).ToString("x2");
		return H(R) + H(G) + H(B) + (withAlpha ? H(A) : string.Empty);
	}

	public static Color FromHtml(string html) {
		string s = html.TrimStart('#');
		float HexPair(int i) => Convert.ToInt32(s.Substring(i, 2), 16) / 255f;
		float HexDigitDoubled(int i) => Convert.ToInt32(new string(s[i], 2), 16) / 255f;
		return s.Length switch {
			3 => new(HexDigitDoubled(0), HexDigitDoubled(1), HexDigitDoubled(2)),
			4 => new(HexDigitDoubled(0), HexDigitDoubled(1), HexDigitDoubled(2), HexDigitDoubled(3)),
			6 => new(HexPair(0), HexPair(2), HexPair(4)),
			8 => new(HexPair(0), HexPair(2), HexPair(4), HexPair(6)),
			_ => throw new ArgumentException($"Invalid color code: {html}"),
		};
	}

	public static bool HtmlIsValid(string color) {
		string s = color.TrimStart('#');
		return s.Length is 3 or 4 or 6 or 8 && s.All(Uri.IsHexDigit);
	}

	public static Color FromHsv(float h, float s, float v, float alpha = 1f) {
		h = Mathf.PosMod(h, 1f) * 6f;
		int i = (int)MathF.Floor(h);
		float f = h - i, p = v * (1 - s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
		return i switch {
			0 => new(v, t, p, alpha), 1 => new(q, v, p, alpha), 2 => new(p, v, t, alpha),
			3 => new(p, q, v, alpha), 4 => new(t, p, v, alpha), _ => new(v, p, q, alpha),
		};
	}

	public static Color Color8(byte r8, byte g8, byte b8, byte a8 = 255) => new(r8 / 255f, g8 / 255f, b8 / 255f, a8 / 255f);

	public static Color operator *(Color c, float s) => new(c.R * s, c.G * s, c.B * s, c.A * s);
	public static Color operator *(Color a, Color b) => new(a.R * b.R, a.G * b.G, a.B * b.B, a.A * b.A);
	public static Color operator +(Color a, Color b) => new(a.R + b.R, a.G + b.G, a.B + b.B, a.A + b.A);
	public static Color operator -(Color a, Color b) => new(a.R - b.R, a.G - b.G, a.B - b.B, a.A - b.A);
	public static bool operator ==(Color a, Color b) => a.R == b.R && a.G == b.G && a.B == b.B && a.A == b.A;
	public static bool operator !=(Color a, Color b) => !(a == b);
	public readonly bool Equals(Color other) => this == other;
	public override readonly bool Equals(object? obj) => obj is Color c && this == c;
	public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
	public override readonly string ToString() => $"({R}, {G}, {B}, {A})";
}

public static class Colors {
	public static Color Black => new(0, 0, 0);
	public static Color White => new(1, 1, 1);
	public static Color Transparent => new(1, 1, 1, 0);
	public static Color Red => new(1, 0, 0);
	public static Color Green => new(0, 1, 0);
	public static Color Blue => new(0, 0, 1);
	public static Color Yellow => new(1, 1, 0);
	public static Color Orange => new(1, 0.647059f, 0);
	public static Color Gray => new(0.745098f, 0.745098f, 0.745098f);
	public static Color DimGray => new(0.411765f, 0.411765f, 0.411765f);
	public static Color Cyan => new(0, 1, 1);
	public static Color Magenta => new(1, 0, 1);
}

public struct Rect2 : IEquatable<Rect2> {
	public Vector2 Position;
	public Vector2 Size;

	public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
	public Rect2(float x, float y, float width, float height) { Position = new(x, y); Size = new(width, height); }

	public Vector2 End { readonly get => Position + Size; set => Size = value - Position; }
	public readonly Vector2 GetCenter() => Position + Size / 2f;
	public readonly float GetArea() => Size.X * Size.Y;
	public readonly bool HasPoint(Vector2 p) => p.X >= Position.X && p.Y >= Position.Y && p.X < Position.X + Size.X && p.Y < Position.Y + Size.Y;
	public readonly bool Intersects(Rect2 b) => Position.X < b.End.X && End.X > b.Position.X && Position.Y < b.End.Y && End.Y > b.Position.Y;
	public readonly Rect2 Grow(float by) => new(Position - new Vector2(by, by), Size + new Vector2(by * 2, by * 2));
	public readonly bool Encloses(Rect2 b) => b.Position.X >= Position.X && b.Position.Y >= Position.Y && b.End.X <= End.X && b.End.Y <= End.Y;

	public static bool operator ==(Rect2 a, Rect2 b) => a.Position == b.Position && a.Size == b.Size;
	public static bool operator !=(Rect2 a, Rect2 b) => !(a == b);
	public readonly bool Equals(Rect2 other) => this == other;
	public override readonly bool Equals(object? obj) => obj is Rect2 r && this == r;
	public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
}

public struct Rect2I : IEquatable<Rect2I> {
	public Vector2I Position;
	public Vector2I Size;

	public Rect2I(Vector2I position, Vector2I size) { Position = position; Size = size; }
	public Rect2I(int x, int y, int width, int height) { Position = new(x, y); Size = new(width, height); }

	public Vector2I End { readonly get => Position + Size; set => Size = value - Position; }
	public static bool operator ==(Rect2I a, Rect2I b) => a.Position == b.Position && a.Size == b.Size;
	public static bool operator !=(Rect2I a, Rect2I b) => !(a == b);
	public readonly bool Equals(Rect2I other) => this == other;
	public override readonly bool Equals(object? obj) => obj is Rect2I r && this == r;
	public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
}

public struct Aabb : IEquatable<Aabb> {
	public Vector3 Position;
	public Vector3 Size;

	public Aabb(Vector3 position, Vector3 size) { Position = position; Size = size; }

	public Vector3 End { readonly get => Position + Size; set => Size = value - Position; }
	public readonly Vector3 GetCenter() => Position + Size / 2f;
	public readonly bool HasPoint(Vector3 p) =>
		p.X >= Position.X && p.Y >= Position.Y && p.Z >= Position.Z && p.X <= End.X && p.Y <= End.Y && p.Z <= End.Z;
	public readonly Aabb Grow(float by) => new(Position - Vector3.One * by, Size + Vector3.One * by * 2);
	public readonly bool Intersects(Aabb b) =>
		Position.X < b.End.X && End.X > b.Position.X && Position.Y < b.End.Y && End.Y > b.Position.Y && Position.Z < b.End.Z && End.Z > b.Position.Z;
	public readonly Aabb Expand(Vector3 p) {
		var min = new Vector3(MathF.Min(Position.X, p.X), MathF.Min(Position.Y, p.Y), MathF.Min(Position.Z, p.Z));
		var max = new Vector3(MathF.Max(End.X, p.X), MathF.Max(End.Y, p.Y), MathF.Max(End.Z, p.Z));
		return new Aabb(min, max - min);
	}
	public readonly Aabb Merge(Aabb with) => Expand(with.Position).Expand(with.End);

	public static bool operator ==(Aabb a, Aabb b) => a.Position == b.Position && a.Size == b.Size;
	public static bool operator !=(Aabb a, Aabb b) => !(a == b);
	public readonly bool Equals(Aabb other) => this == other;
	public override readonly bool Equals(object? obj) => obj is Aabb r && this == r;
	public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
}

public struct Plane {
	public Vector3 Normal;
	public float D;
	public Plane(Vector3 normal, float d) { Normal = normal; D = d; }
	public Plane(Vector3 normal, Vector3 point) { Normal = normal; D = normal.Dot(point); }
	public readonly float DistanceTo(Vector3 point) => Normal.Dot(point) - D;
}

/// <summary>A handle to an engine-side object; here the owner's instance id.</summary>
public readonly struct Rid : IEquatable<Rid> {
	public Rid(ulong id) => Id = id;
	public ulong Id { get; }
	public bool IsValid => Id != 0;
	public static bool operator ==(Rid a, Rid b) => a.Id == b.Id;
	public static bool operator !=(Rid a, Rid b) => a.Id != b.Id;
	public bool Equals(Rid other) => Id == other.Id;
	public override bool Equals(object? obj) => obj is Rid r && r.Id == Id;
	public override int GetHashCode() => Id.GetHashCode();
	public override string ToString() => $"RID({Id})";
}
