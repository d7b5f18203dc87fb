// Stand-in for the Godot engine's C# API: Godot.Collections.Array and Dictionary.
using System.Collections;

namespace Godot.Collections;

/// <summary>An untyped list of variants.</summary>
public sealed class Array : IList<Variant> {
	private readonly List<Variant> _items = new();

	public Array() { }
	public Array(IEnumerable<Variant> items) => _items.AddRange(items);

	public Variant this[int index] { get => _items[index]; set => _items[index] = value; }
	public int Count => _items.Count;
	public bool IsReadOnly => false;
	public void Add(Variant item) => _items.Add(item);
	public void Clear() => _items.Clear();
	public bool Contains(Variant item) => _items.Any(v => Equals(v.Obj, item.Obj));
	public void CopyTo(Variant[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
	public IEnumerator<Variant> GetEnumerator() => _items.GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	public int IndexOf(Variant item) => _items.FindIndex(v => Equals(v.Obj, item.Obj));
	public void Insert(int index, Variant item) => _items.Insert(index, item);
	public bool Remove(Variant item) { int i = IndexOf(item); if (i < 0) return false; _items.RemoveAt(i); return true; }
	public void RemoveAt(int index) => _items.RemoveAt(index);
}

/// <summary>A typed list, as Godot's Array&lt;T&gt;.</summary>
public sealed class Array<[MustBeVariant] T> : IList<T>, IReadOnlyList<T> {
	private readonly List<T> _items = new();

	public Array() { }
	public Array(IEnumerable<T> items) => _items.AddRange(items);

	public T this[int index] { get => _items[index]; set => _items[index] = value; }
	public int Count => _items.Count;
	public bool IsReadOnly => false;
	public void Add(T item) => _items.Add(item);
	public void AddRange(IEnumerable<T> items) => _items.AddRange(items);
	public void Clear() => _items.Clear();
	public bool Contains(T item) => _items.Contains(item);
	public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
	public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	public int IndexOf(T item) => _items.IndexOf(item);
	public void Insert(int index, T item) => _items.Insert(index, item);
	public bool Remove(T item) => _items.Remove(item);
	public void RemoveAt(int index) => _items.RemoveAt(index);
}

/// <summary>An untyped map of variants (keys compare by their held value).</summary>
public sealed class Dictionary : IEnumerable<KeyValuePair<Variant, Variant>> {
	/// <summary>
	/// Enumeration, Keys and Values follow this .NET dictionary's order, which that library does
	/// not promise to be insertion order once keys are removed, while Godot's dictionaries keep
	/// insertion order.
	/// </summary>
	private readonly Dictionary<object, KeyValuePair<Variant, Variant>> _items = new();

	private static object KeyOf(Variant key) => key.Obj switch {
		null => DBNull.Value,
		StringName s => s.ToString(),
		object o => o,
	};

	public Variant this[Variant key] {
		get => _items.TryGetValue(KeyOf(key), out var pair) ? pair.Value : throw new KeyNotFoundException(key.AsString());
		set => _items[KeyOf(key)] = new(key, value);
	}
	public int Count => _items.Count;
	public bool ContainsKey(Variant key) => _items.ContainsKey(KeyOf(key));
	public bool TryGetValue(Variant key, out Variant value) {
		bool found = _items.TryGetValue(KeyOf(key), out var pair);
		value = pair.Value;
		return found;
	}
	public void Add(Variant key, Variant value) => _items.Add(KeyOf(key), new(key, value));
	public bool Remove(Variant key) => _items.Remove(KeyOf(key));
	public void Clear() => _items.Clear();
	public IEnumerable<Variant> Keys => _items.Values.Select(p => p.Key);
	public IEnumerable<Variant> Values => _items.Values.Select(p => p.Value);
	public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator() => _items.Values.GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
