// Stand-in for the Godot engine's C# API: Variant, a boxed value of any Godot type.
using System.Globalization;

namespace Godot;

/// <summary>Holds any value the engine passes around; converts on read.</summary>
public readonly struct Variant {
	private readonly object? _obj;

	private Variant(object? obj) => _obj = obj;

	/// <summary>
	/// Gives back the value as it was passed in, so an int stays an int and a float stays a float;
	/// Godot's Variant stores integers as 64-bit and reals as double, so its Obj gives long and
	/// double.
	/// </summary>
	public object? Obj => _obj;
	public bool IsNull => _obj is null;

	public static Variant From<T>(T value) => new(value);
	public static Variant CreateFrom(object? value) => new(value);

	public T As<T>() => (T)ConvertTo(typeof(T))!;

	/// <summary>Converts the held value to the asked type the way the engine's marshalling does.</summary>
	public object? ConvertTo(Type type) {
		if (type == typeof(Variant)) return this;
		if (_obj is null) return type.IsValueType ? Activator.CreateInstance(type) : null;
		if (type.IsInstanceOfType(_obj)) return _obj;
		if (type == typeof(string)) return AsString();
		if (type == typeof(StringName)) return new StringName(AsString());
		if (type == typeof(NodePath)) return new NodePath(AsString());
		if (type.IsEnum) return Enum.ToObject(type, Convert.ToInt64(_obj, CultureInfo.InvariantCulture));
		if (_obj is IConvertible && typeof(IConvertible).IsAssignableFrom(type))
			return Convert.ChangeType(_obj is Enum ? Convert.ToInt64(_obj) : _obj, type, CultureInfo.InvariantCulture);
		if (!type.IsValueType) return null;
		return Activator.CreateInstance(type);
	}

	public bool AsBool() => As<bool>();
	public int AsInt32() => As<int>();
	public long AsInt64() => As<long>();
	public float AsSingle() => As<float>();
	public double AsDouble() => As<double>();
	public string AsString() => _obj switch {
		null => string.Empty,
		string s => s,
		bool b => b ? "true" : "false",
		IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
		_ => _obj.ToString() ?? string.Empty,
	};
	public StringName AsStringName() => new(AsString());
	public NodePath AsNodePath() => new(AsString());
	public GodotObject? AsGodotObject() => _obj as GodotObject;
	public Rid AsRid() => _obj is Rid rid ? rid : default;
	public Vector2 AsVector2() => As<Vector2>();
	public Vector3 AsVector3() => As<Vector3>();
	public Color AsColor() => As<Color>();

	public override string ToString() => AsString();

	public static implicit operator Variant(bool v) => new(v);
	public static implicit operator Variant(int v) => new(v);
	public static implicit operator Variant(long v) => new(v);
	public static implicit operator Variant(uint v) => new(v);
	public static implicit operator Variant(ulong v) => new(v);
	public static implicit operator Variant(byte v) => new(v);
	public static implicit operator Variant(float v) => new(v);
	public static implicit operator Variant(double v) => new(v);
	public static implicit operator Variant(string? v) => new(v);
	public static implicit operator Variant(StringName? v) => new(v);
	public static implicit operator Variant(NodePath? v) => new(v);
	public static implicit operator Variant(GodotObject? v) => new(v);
	public static implicit operator Variant(Vector2 v) => new(v);
	public static implicit operator Variant(Vector2I v) => new(v);
	public static implicit operator Variant(Vector3 v) => new(v);
	public static implicit operator Variant(Color v) => new(v);
	public static implicit operator Variant(Rid v) => new(v);
	public static implicit operator Variant(Transform3D v) => new(v);
	public static implicit operator Variant(Basis v) => new(v);
	public static implicit operator Variant(Quaternion v) => new(v);
	public static implicit operator Variant(byte[]? v) => new(v);
	public static implicit operator Variant(string[]? v) => new(v);
	public static implicit operator Variant(Vector2[]? v) => new(v);
	public static implicit operator Variant(Vector3[]? v) => new(v);
	public static implicit operator Variant(Collections.Array? v) => new(v);
	public static implicit operator Variant(Collections.Dictionary? v) => new(v);

	public static explicit operator bool(Variant v) => v.AsBool();
	public static explicit operator int(Variant v) => v.AsInt32();
	public static explicit operator long(Variant v) => v.AsInt64();
	public static explicit operator float(Variant v) => v.AsSingle();
	public static explicit operator double(Variant v) => v.AsDouble();
	public static explicit operator string(Variant v) => v.AsString();
	public static explicit operator StringName(Variant v) => v.AsStringName();
	public static explicit operator NodePath(Variant v) => v.AsNodePath();
	public static explicit operator GodotObject?(Variant v) => v.AsGodotObject();
	public static explicit operator Vector2(Variant v) => v.AsVector2();
	public static explicit operator Vector3(Variant v) => v.AsVector3();
	public static explicit operator Color(Variant v) => v.AsColor();
	public static explicit operator Rid(Variant v) => v.AsRid();
}
