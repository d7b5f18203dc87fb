// Stand-in for the Godot engine's C# API: reader and writer of Godot's text format for values and
// sections, shared by .tscn/.tres files, project.godot and ConfigFile.
using System.Globalization;
using System.Text;

namespace Godot;

/// <summary>A call-shaped value kept for the caller to resolve: ExtResource("1"), SubResource("x"), Resource("path").</summary>
internal sealed record TextCall(string Name, List<object?> Args);

/// <summary>A dictionary literal, keys in file order.</summary>
internal sealed class TextDict : List<KeyValuePair<object?, object?>> { }

internal sealed class TextParseException : Exception {
	public TextParseException(string message, int line) : base($"{message} (line {line})") { }
}

/// <summary>One entry of a file: a [tag field=value ...] header or a key = value line.</summary>
internal abstract record TextEntry;
internal sealed record TextTag(string Name, List<KeyValuePair<string, object?>> Fields) : TextEntry {
	public object? Field(string key) => Fields.FirstOrDefault(f => f.Key == key).Value;
	public string? FieldText(string key) => Field(key) switch { null => null, string s => s, var o => TextValues.Str(o) };
}
internal sealed record TextAssign(string Key, object? Value) : TextEntry;

/// <summary>Reads Godot's text format: numbers (long or double), strings, &amp;"names", true/false/null,
/// constructors (Vector2(..), Color(..), Transform3D(..), Packed*Array(..)), arrays, dictionaries.</summary>
internal sealed class GodotTextReader {
	private readonly string _s;
	private int _p;

	public GodotTextReader(string text) => _s = text.Length > 0 && text[0] == '\uFEFF' ? text[1..] : text;

	public int Line { get; private set; } = 1;

	/// <summary>The next tag or assignment; null at the end. Simple tags ([section] of a ConfigFile) keep their raw text as name.</summary>
	public TextEntry? Next(bool simpleTags) {
		SkipSpace(hashComments: true);
		if (_p >= _s.Length) return null;
		if (_s[_p] == '[') {
			_p++;
			return simpleTags ? new TextTag(ReadSimpleTag(), new()) : ReadTag();
		}
		var key = new StringBuilder();
		while (true) {
			if (_p >= _s.Length) throw Error("Unexpected end of file, expected '='");
			char c = _s[_p];
			if (c == '=') { _p++; break; }
			if (c == '"') { key.Append(ReadString()); continue; }
			if (c == '\n') Line++;
			if (c > ' ') key.Append(c);
			_p++;
		}
		if (key.Length == 0) throw Error("Expected a key before '='");
		return new TextAssign(key.ToString(), ParseValue());
	}

	private string ReadSimpleTag() {
		var sb = new StringBuilder();
		bool escaping = false;
		while (true) {
			if (_p >= _s.Length) throw Error("Unexpected end of file in section name");
			char c = _s[_p++];
			if (c == '\n') throw Error("Unterminated section name");
			if (c == ']' && !escaping) break;
			escaping = c == '\\' && !escaping;
			if (!escaping) sb.Append(c);
		}
		return sb.ToString().Trim();
	}

	private TextTag ReadTag() {
		SkipSpace();
		int start = _p;
		while (_p < _s.Length && !char.IsWhiteSpace(_s[_p]) && _s[_p] != ']') _p++;
		string name = _s[start.._p];
		if (name.Length == 0) throw Error("Expected a tag name");
		var fields = new List<KeyValuePair<string, object?>>();
		while (true) {
			SkipSpace();
			if (_p >= _s.Length) throw Error($"Unexpected end of file in tag '{name}'");
			if (_s[_p] == ']') { _p++; break; }
			string key = ReadIdent();
			if (key.Length == 0) throw Error($"Expected a field name in tag '{name}'");
			SkipSpace();
			Expect('=');
			fields.Add(new(key, ParseValue()));
		}
		return new TextTag(name, fields);
	}

	/// <summary>Reads one value.</summary>
	public object? ParseValue() {
		SkipSpace();
		if (_p >= _s.Length) throw Error("Unexpected end of file, expected a value");
		char c = _s[_p];
		switch (c) {
			case '"': return ReadString();
			case '&': _p++; return new StringName(ReadString());
			case '^': _p++; return new NodePath(ReadString());
			case '[': _p++; return ReadList(']');
			case '{': _p++; return ReadDict();
		}
		if (c == '-' || c == '+' || c == '.' || char.IsAsciiDigit(c)) return ReadNumber();
		if (char.IsLetter(c) || c == '_') return ReadIdentValue();
		throw Error($"Unexpected character '{c}'");
	}

	private object? ReadIdentValue() {
		string id = ReadIdent();
		switch (id) {
			case "true": return true;
			case "false": return false;
			case "null": case "nil": return null;
			case "inf": return double.PositiveInfinity;
			case "inf_neg": return double.NegativeInfinity;
			case "nan": return double.NaN;
		}
		SkipSpace();
		if (_p < _s.Length && _s[_p] == '[' && id is "Array" or "Dictionary") {
			SkipTypeSpec(); // the element type: not needed, the target decides
			SkipSpace();
			Expect('(');
			var inner = ParseValue();
			SkipSpace();
			Expect(')');
			// The contents come back untyped here; Godot builds a typed Array or Dictionary from
			// the same text.
			return inner;
		}
		if (_p < _s.Length && _s[_p] == '(') {
			_p++;
			if (id == "Object") return ReadObject();
			return TextValues.Construct(id, ReadList(')'), Line);
		}
		throw Error($"Unexpected identifier '{id}'");
	}

	/// <summary>Object(Type, "property": value, ...), kept as a call of the type name and its properties.</summary>
	private TextCall ReadObject() {
		SkipSpace();
		string type = ReadIdent();
		var props = new TextDict();
		while (true) {
			SkipSpace();
			if (_p < _s.Length && _s[_p] == ')') { _p++; return new TextCall("Object", new List<object?> { type, props }); }
			Expect(',');
			SkipSpace();
			if (_p < _s.Length && _s[_p] == ')') continue;
			string key = ReadString();
			SkipSpace();
			Expect(':');
			props.Add(new(key, ParseValue()));
		}
	}

	/// <summary>Skips "[String, ExtResource("1")]" of a typed Array[..](..) or Dictionary[..](..).</summary>
	private void SkipTypeSpec() {
		int depth = 0;
		while (_p < _s.Length) {
			char c = _s[_p];
			if (c == '"') { ReadString(); continue; }
			_p++;
			if (c == '\n') Line++;
			else if (c is '[' or '(') depth++;
			else if (c is ']' or ')' && --depth == 0) return;
		}
		throw Error("Unexpected end of file in a type");
	}

	private object ReadNumber() {
		int start = _p;
		if (_s[_p] is '-' or '+') _p++;
		if (_p < _s.Length && char.IsLetter(_s[_p])) {
			string word = ReadIdent();
			bool negative = _s[start] == '-';
			return word switch {
				"inf" => negative ? double.NegativeInfinity : double.PositiveInfinity,
				"nan" => double.NaN,
				_ => throw Error($"Unexpected '{word}' after sign"),
			};
		}
		bool isReal = false;
		while (_p < _s.Length) {
			char c = _s[_p];
			if (char.IsAsciiDigit(c)) { _p++; continue; }
			if (c == '.') { isReal = true; _p++; continue; }
			if (c is 'e' or 'E') {
				isReal = true;
				_p++;
				if (_p < _s.Length && _s[_p] is '-' or '+') _p++;
				continue;
			}
			break;
		}
		string text = _s[start.._p];
		if (!isReal && long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long l)) return l;
		if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return d;
		throw Error($"Malformed number '{text}'");
	}

	private List<object?> ReadList(char close) {
		var list = new List<object?>();
		while (true) {
			SkipSpace();
			if (_p >= _s.Length) throw Error($"Unexpected end of file, expected '{close}'");
			if (_s[_p] == close) { _p++; return list; }
			list.Add(ParseValue());
			SkipSpace();
			if (_p < _s.Length && _s[_p] == ',') { _p++; continue; }
			if (_p < _s.Length && _s[_p] == close) { _p++; return list; }
			throw Error($"Expected ',' or '{close}'");
		}
	}

	private TextDict ReadDict() {
		var dict = new TextDict();
		while (true) {
			SkipSpace();
			if (_p >= _s.Length) throw Error("Unexpected end of file, expected '}'");
			if (_s[_p] == '}') { _p++; return dict; }
			var key = ParseValue();
			SkipSpace();
			Expect(':');
			dict.Add(new(key, ParseValue()));
			SkipSpace();
			if (_p < _s.Length && _s[_p] == ',') { _p++; continue; }
			if (_p < _s.Length && _s[_p] == '}') { _p++; return dict; }
			throw Error("Expected ',' or '}'");
		}
	}

	private string ReadString() {
		Expect('"');
		var sb = new StringBuilder();
		while (true) {
			if (_p >= _s.Length) throw Error("Unterminated string");
			char c = _s[_p++];
			if (c == '"') return sb.ToString();
			if (c == '\n') Line++;
			if (c != '\\') { sb.Append(c); continue; }
			if (_p >= _s.Length) throw Error("Unterminated string");
			char e = _s[_p++];
			switch (e) {
				case 'b': sb.Append('\b'); break;
				case 't': sb.Append('\t'); break;
				case 'n': sb.Append('\n'); break;
				case 'f': sb.Append('\f'); break;
				case 'r': sb.Append('\r'); break;
				case 'a': sb.Append('\a'); break;
				case 'v': sb.Append('\v'); break;
				case 'u': case 'U': {
					int len = e == 'u' ? 4 : 6;
					if (_p + len > _s.Length || !int.TryParse(_s.AsSpan(_p, len), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code))
						throw Error("Malformed unicode escape");
					sb.Append(char.ConvertFromUtf32(code));
					_p += len;
					break;
				}
				default: sb.Append(e); break;
			}
		}
	}

	private string ReadIdent() {
		int start = _p;
		while (_p < _s.Length && (char.IsLetterOrDigit(_s[_p]) || _s[_p] == '_')) _p++;
		return _s[start.._p];
	}

	private void SkipSpace(bool hashComments = false) {
		while (_p < _s.Length) {
			char c = _s[_p];
			if (c == '\n') { Line++; _p++; }
			else if (char.IsWhiteSpace(c)) _p++;
			else if (c == ';' || (hashComments && c == '#')) { while (_p < _s.Length && _s[_p] != '\n') _p++; }
			else break;
		}
	}

	private void Expect(char c) {
		if (_p >= _s.Length || _s[_p] != c) throw Error($"Expected '{c}'");
		_p++;
	}

	private TextParseException Error(string message) => new(message, Line);
}

/// <summary>Builds values from constructor text and writes values the way Godot writes them.</summary>
internal static class TextValues {
	private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

	public static object? Construct(string name, List<object?> a, int line) {
		float F(int i) => Convert.ToSingle(a[i], Inv);
		int I(int i) => Convert.ToInt32(a[i], Inv);
		void Need(int n) { if (a.Count < n) throw new TextParseException($"{name} needs {n} arguments", line); }
		switch (name) {
			case "Vector2": Need(2); return new Vector2(F(0), F(1));
			case "Vector2i": Need(2); return new Vector2I(I(0), I(1));
			case "Vector3": Need(3); return new Vector3(F(0), F(1), F(2));
			case "Vector3i": Need(3); return new Vector3I(I(0), I(1), I(2));
			case "Vector4": Need(4); return new Vector4(F(0), F(1), F(2), F(3));
			case "Rect2": Need(4); return new Rect2(F(0), F(1), F(2), F(3));
			case "Rect2i": Need(4); return new Rect2I(I(0), I(1), I(2), I(3));
			case "Color": Need(3); return new Color(F(0), F(1), F(2), a.Count > 3 ? F(3) : 1f);
			case "Quaternion": case "Quat": Need(4); return new Quaternion(F(0), F(1), F(2), F(3));
			case "Plane": Need(4); return new Plane(new Vector3(F(0), F(1), F(2)), F(3));
			case "AABB": Need(6); return new Aabb(new Vector3(F(0), F(1), F(2)), new Vector3(F(3), F(4), F(5)));
			case "Basis": Need(9); return BasisFromRows(a.Take(9).Select(v => Convert.ToSingle(v, Inv)).ToArray());
			case "Transform3D": case "Transform": {
				// Godot writes the basis row by row, then the origin.
				Need(12);
				var f = a.Take(12).Select(v => Convert.ToSingle(v, Inv)).ToArray();
				return new Transform3D(BasisFromRows(f), new Vector3(f[9], f[10], f[11]));
			}
			case "Transform2D": Need(6); return new Transform2D { X = new(F(0), F(1)), Y = new(F(2), F(3)), Origin = new(F(4), F(5)) };
			case "NodePath": return new NodePath(a.Count > 0 ? Str(a[0]) : string.Empty);
			case "StringName": return new StringName(a.Count > 0 ? Str(a[0]) : string.Empty);
			case "String": return a.Count > 0 ? Str(a[0]) : string.Empty;
			case "PackedStringArray": case "PoolStringArray": return a.Select(Str).ToArray();
			case "PackedByteArray": case "PoolByteArray":
				if (a.Count == 1 && a[0] is string b64) return Convert.FromBase64String(b64);
				return a.Select(v => Convert.ToByte(v, Inv)).ToArray();
			case "PackedInt32Array": case "PoolIntArray": return a.Select(v => Convert.ToInt32(v, Inv)).ToArray();
			case "PackedInt64Array": return a.Select(v => Convert.ToInt64(v, Inv)).ToArray();
			case "PackedFloat32Array": case "PoolRealArray": return a.Select(v => Convert.ToSingle(v, Inv)).ToArray();
			case "PackedFloat64Array": return a.Select(v => Convert.ToDouble(v, Inv)).ToArray();
			case "PackedVector2Array": return Enumerable.Range(0, a.Count / 2).Select(i => new Vector2(F(2 * i), F(2 * i + 1))).ToArray();
			case "PackedVector3Array": return Enumerable.Range(0, a.Count / 3).Select(i => new Vector3(F(3 * i), F(3 * i + 1), F(3 * i + 2))).ToArray();
			case "PackedColorArray": return Enumerable.Range(0, a.Count / 4).Select(i => new Color(F(4 * i), F(4 * i + 1), F(4 * i + 2), F(4 * i + 3))).ToArray();
			case "RID": case "Callable": case "Signal": return null;
			default: return new TextCall(name, a);
		}
	}

	private static Basis BasisFromRows(float[] m) =>
		new(new Vector3(m[0], m[3], m[6]), new Vector3(m[1], m[4], m[7]), new Vector3(m[2], m[5], m[8]));

	/// <summary>The text of a plain value (strings, names, paths, numbers).</summary>
	public static string Str(object? v) => v switch {
		null => string.Empty,
		string s => s,
		bool b => b ? "true" : "false",
		IFormattable f => f.ToString(null, Inv),
		_ => v.ToString() ?? string.Empty,
	};

	/// <summary>Turns a read value into what a Variant holds: arrays and dictionaries become Godot collections,
	/// Resource("path") loads; other calls (SubResource, ExtResource) have no meaning outside their file.</summary>
	public static object? ToVariantObject(object? v) => v switch {
		List<object?> list => new Collections.Array(list.Select(x => Variant.CreateFrom(ToVariantObject(x)))),
		TextDict dict => ToDictionary(dict),
		TextCall { Name: "Resource" } call when call.Args.Count > 0 => ResourceLoader.Load(Str(call.Args[^1])),
		TextCall { Name: "Object" } call => SceneDocument.BuildObject(Str(call.Args[0]), (TextDict)call.Args[1]!),
		TextCall => null,
		_ => v,
	};

	private static Collections.Dictionary ToDictionary(TextDict dict) {
		var result = new Collections.Dictionary();
		foreach (var (k, v) in dict) result[Variant.CreateFrom(ToVariantObject(k))] = Variant.CreateFrom(ToVariantObject(v));
		return result;
	}

	// Writing

	public static string Write(object? value) {
		var sb = new StringBuilder();
		Write(sb, value);
		return sb.ToString();
	}

	private static void Write(StringBuilder sb, object? v) {
		switch (v) {
			case null: sb.Append("null"); break;
			case Variant variant: Write(sb, variant.Obj); break;
			case bool b: sb.Append(b ? "true" : "false"); break;
			case string s: sb.Append('"').Append(EscapeMultiline(s)).Append('"'); break;
			case StringName sn: sb.Append("&\"").Append(Escape(sn.ToString())).Append('"'); break;
			case NodePath np: sb.Append("NodePath(\"").Append(Escape(np.ToString())).Append("\")"); break;
			case Enum e: sb.Append(Convert.ToInt64(e, Inv).ToString(Inv)); break;
			case float f: sb.Append(RealLiteral(f)); break;
			case double d: sb.Append(RealLiteral(d)); break;
			case sbyte or byte or short or ushort or int or uint or long or ulong: sb.Append(((IFormattable)v).ToString(null, Inv)); break;
			case Vector2 x: Ctor(sb, "Vector2", x.X, x.Y); break;
			case Vector2I x: sb.Append($"Vector2i({x.X}, {x.Y})"); break;
			case Vector3 x: Ctor(sb, "Vector3", x.X, x.Y, x.Z); break;
			case Vector3I x: sb.Append($"Vector3i({x.X}, {x.Y}, {x.Z})"); break;
			case Vector4 x: Ctor(sb, "Vector4", x.X, x.Y, x.Z, x.W); break;
			case Rect2 x: Ctor(sb, "Rect2", x.Position.X, x.Position.Y, x.Size.X, x.Size.Y); break;
			case Rect2I x: sb.Append($"Rect2i({x.Position.X}, {x.Position.Y}, {x.Size.X}, {x.Size.Y})"); break;
			case Color x: Ctor(sb, "Color", x.R, x.G, x.B, x.A); break;
			case Quaternion x: Ctor(sb, "Quaternion", x.X, x.Y, x.Z, x.W); break;
			case Plane x: Ctor(sb, "Plane", x.Normal.X, x.Normal.Y, x.Normal.Z, x.D); break;
			case Aabb x: Ctor(sb, "AABB", x.Position.X, x.Position.Y, x.Position.Z, x.Size.X, x.Size.Y, x.Size.Z); break;
			case Basis x: Ctor(sb, "Basis", Rows(x)); break;
			case Transform3D x: Ctor(sb, "Transform3D", Rows(x.Basis).Append(x.Origin.X).Append(x.Origin.Y).Append(x.Origin.Z).ToArray()); break;
			case Transform2D x: Ctor(sb, "Transform2D", x.X.X, x.X.Y, x.Y.X, x.Y.Y, x.Origin.X, x.Origin.Y); break;
			case string[] x: sb.Append("PackedStringArray(").AppendJoin(", ", x.Select(s => "\"" + EscapeMultiline(s) + "\"")).Append(')'); break;
			case byte[] x: sb.Append(x.Length == 0 ? "PackedByteArray()" : $"PackedByteArray(\"{Convert.ToBase64String(x)}\")"); break;
			case int[] x: sb.Append("PackedInt32Array(").AppendJoin(", ", x.Select(i => i.ToString(Inv))).Append(')'); break;
			case long[] x: sb.Append("PackedInt64Array(").AppendJoin(", ", x.Select(i => i.ToString(Inv))).Append(')'); break;
			case float[] x: Ctor(sb, "PackedFloat32Array", x); break;
			case double[] x: sb.Append("PackedFloat64Array(").AppendJoin(", ", x.Select(Real)).Append(')'); break;
			case Vector2[] x: Ctor(sb, "PackedVector2Array", x.SelectMany(p => new[] { p.X, p.Y }).ToArray()); break;
			case Vector3[] x: Ctor(sb, "PackedVector3Array", x.SelectMany(p => new[] { p.X, p.Y, p.Z }).ToArray()); break;
			case Color[] x: Ctor(sb, "PackedColorArray", x.SelectMany(p => new[] { p.R, p.G, p.B, p.A }).ToArray()); break;
			case Collections.Dictionary dict: {
				if (dict.Count == 0) { sb.Append("{}"); break; }
				sb.Append("{\n");
				bool first = true;
				foreach (var (k, val) in dict) {
					if (!first) sb.Append(",\n");
					first = false;
					Write(sb, k.Obj);
					sb.Append(": ");
					Write(sb, val.Obj);
				}
				sb.Append("\n}");
				break;
			}
			case Resource res when res.ResourcePath.Length > 0: sb.Append("Resource(\"").Append(EscapeMultiline(res.ResourcePath)).Append("\")"); break;
			// Every object that reaches this case, a resource with no path included, is written as
			// null here; Godot writes a non-resource object in the Object(Type, "property": value,
			// ...) form that ReadObject reads.
			case GodotObject: sb.Append("null"); break;
			case System.Collections.IEnumerable items: {
				sb.Append('[');
				bool first = true;
				foreach (var item in items) {
					if (!first) sb.Append(", ");
					first = false;
					Write(sb, item);
				}
				sb.Append(']');
				break;
			}
			default: sb.Append('"').Append(EscapeMultiline(v.ToString() ?? string.Empty)).Append('"'); break;
		}
	}

	private static float[] Rows(Basis b) => new[] { b.X.X, b.Y.X, b.Z.X, b.X.Y, b.Y.Y, b.Z.Y, b.X.Z, b.Y.Z, b.Z.Z };

	private static void Ctor(StringBuilder sb, string name, params float[] parts) =>
		sb.Append(name).Append('(').AppendJoin(", ", parts.Select(p => Real(p))).Append(')');

	/// <summary>A real number as Godot writes it: shortest round-trip text, float precision when the value has it.</summary>
	private static string Real(double v) {
		if (v == 0) return "0";
		if (double.IsNaN(v)) return "nan";
		if (double.IsInfinity(v)) return v > 0 ? "inf" : "-inf";
		string s = (double)(float)v == v ? ((float)v).ToString("R", Inv) : v.ToString("R", Inv);
		return s.Replace("E", "e");
	}

	/// <summary>A float scalar: like <see cref="Real"/> but always with a decimal point or exponent.</summary>
	private static string RealLiteral(double v) {
		string s = Real(v);
		return s is "inf" or "-inf" or "nan" || s.Contains('.') || s.Contains('e') ? s : s + ".0";
	}

	private static string EscapeMultiline(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");

	private static string Escape(string s) {
		var sb = new StringBuilder(s.Length);
		foreach (char c in s) {
			sb.Append(c switch {
				'\\' => "\\\\", '"' => "\\\"", '\'' => "\\'", '\n' => "\\n", '\t' => "\\t", '\r' => "\\r",
				'\a' => "\\a", '\b' => "\\b", '\f' => "\\f", '\v' => "\\v", _ => c.ToString(),
			});
		}
		return sb.ToString();
	}

	/// <summary>A key as Godot writes it in a ConfigFile: bare when it is plain, else quoted.</summary>
	public static string EncodeKey(string key) =>
		key.Length > 0 && key.All(c => char.IsLetterOrDigit(c) || c is '_' or '/' or '-' or '.' or ':' or '+')
			? key : "\"" + Escape(key) + "\"";
}
