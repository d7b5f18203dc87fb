// Stand-in for the Godot engine's C# API: StringName and NodePath.
namespace Godot;

/// <summary>An interned name; compares by its text.</summary>
public sealed class StringName : IEquatable<StringName> {
	/// <summary>
	/// Unlike Godot's StringName, this one is not interned: it only wraps the string.
	/// </summary>
	private readonly string _value;

	public StringName() => _value = string.Empty;
	public StringName(string? name) => _value = name ?? string.Empty;

	public bool IsEmpty => _value.Length == 0;

	public static implicit operator StringName(string from) => new(from);
	public static implicit operator string?(StringName? from) => from?._value;

	public static bool operator ==(StringName? left, StringName? right) =>
		ReferenceEquals(left, right) || (left is not null && right is not null && left._value == right._value);
	public static bool operator !=(StringName? left, StringName? right) => !(left == right);

	public bool Equals(StringName? other) => other is not null && other._value == _value;
	public override bool Equals(object? obj) => obj is StringName other && Equals(other);
	public override int GetHashCode() => _value.GetHashCode();
	public override string ToString() => _value;
}

/// <summary>A path to a node ("A/B", "../C", "/root/X", "%Unique") or a property ("modulate:a").</summary>
public sealed class NodePath : IEquatable<NodePath> {
	private readonly string _path;

	public NodePath() => _path = string.Empty;
	public NodePath(string? path) => _path = path ?? string.Empty;

	public bool IsEmpty => _path.Length == 0;
	public bool IsAbsolute() => _path.StartsWith('/');

	public static implicit operator NodePath(string from) => new(from);
	public static implicit operator string?(NodePath? from) => from?._path;

	public bool Equals(NodePath? other) => other is not null && other._path == _path;
	public override bool Equals(object? obj) => obj is NodePath other && Equals(other);
	public override int GetHashCode() => _path.GetHashCode();
	public override string ToString() => _path;
}
