// Stand-in for the Godot engine's C# API: ConfigFile, sections of key=value lines in Godot's text
// format, read and written for real.
using System.Text;

namespace Godot;

public partial class ConfigFile : RefCounted {
	// Sections and keys keep their insertion order, as Godot's do.
	private readonly List<string> _sectionOrder = new();
	private readonly Dictionary<string, (List<string> Order, Dictionary<string, Variant> Values)> _sections = new();

	public void SetValue(string section, string key, Variant value) {
		if (value.IsNull) {
			// Godot: a null value erases the key, and an emptied section with it.
			if (!_sections.TryGetValue(section, out var s)) return;
			if (s.Values.Remove(key)) s.Order.Remove(key);
			if (s.Values.Count == 0) EraseSection(section);
			return;
		}
		if (!_sections.TryGetValue(section, out var entry)) {
			entry = (new List<string>(), new Dictionary<string, Variant>());
			_sections[section] = entry;
			_sectionOrder.Add(section);
		}
		if (!entry.Values.ContainsKey(key)) entry.Order.Add(key);
		entry.Values[key] = value;
	}

	/// <summary>
	/// A missing section or key quietly gives the default here; Godot's ConfigFile also pushes an
	/// error when the key is missing and no default was given.
	/// </summary>
	public Variant GetValue(string section, string key, Variant @default = default) =>
		_sections.TryGetValue(section, out var s) && s.Values.TryGetValue(key, out var v) ? v : @default;

	public bool HasSection(string section) => _sections.ContainsKey(section);
	public bool HasSectionKey(string section, string key) => _sections.TryGetValue(section, out var s) && s.Values.ContainsKey(key);
	public string[] GetSections() => _sectionOrder.ToArray();
	/// <summary>
	/// A missing section gives an empty array with no message; Godot also reports an error for a
	/// section that does not exist.
	/// </summary>
	public string[] GetSectionKeys(string section) => _sections.TryGetValue(section, out var s) ? s.Order.ToArray() : System.Array.Empty<string>();

	/// <summary>
	/// Erasing a missing section or key does nothing here, silently; Godot's ConfigFile reports an
	/// error for a section or key that does not exist.
	/// </summary>
	public void EraseSection(string section) {
		if (_sections.Remove(section)) _sectionOrder.Remove(section);
	}

	public void EraseSectionKey(string section, string key) {
		if (_sections.TryGetValue(section, out var s) && s.Values.Remove(key)) s.Order.Remove(key);
	}

	public void Clear() {
		_sections.Clear();
		_sectionOrder.Clear();
	}

	/// <summary>Reads a file into this config (merging with what it holds, as Godot does).</summary>
	public Error Load(string path) {
		string file = ProjectSettings.GlobalizePath(path);
		string text;
		try {
			text = File.ReadAllText(file, Encoding.UTF8);
		} catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) {
			return Error.FileNotFound;
		} catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
			return Error.FileCantOpen;
		}
		return ParseInto(text, path);
	}

	public Error Parse(string data) => ParseInto(data, "<string>");

	private Error ParseInto(string text, string source) {
		var reader = new GodotTextReader(text);
		string section = string.Empty;
		try {
			while (reader.Next(simpleTags: true) is { } entry) {
				if (entry is TextTag tag) section = tag.Name;
				else if (entry is TextAssign assign) SetValue(section, assign.Key, Variant.CreateFrom(TextValues.ToVariantObject(assign.Value)));
			}
		} catch (TextParseException e) {
			GD.PushError($"ConfigFile parse error at {source}: {e.Message}");
			return Error.ParseError;
		}
		return Error.Ok;
	}

	public Error Save(string path) {
		string file = ProjectSettings.GlobalizePath(path);
		try {
			File.WriteAllText(file, EncodeToText(), new UTF8Encoding(false));
			return Error.Ok;
		} catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
			return Error.FileCantOpen;
		}
	}

	/// <summary>The file text: "[section]", a blank line, key=value lines; a blank line between sections.</summary>
	public string EncodeToText() {
		var sb = new StringBuilder();
		bool first = true;
		foreach (var name in _sectionOrder) {
			var s = _sections[name];
			if (!first) sb.Append('\n');
			first = false;
			if (name.Length > 0) sb.Append('[').Append(name.Replace("]", "\\]")).Append("]\n\n");
			foreach (var key in s.Order) sb.Append(TextValues.EncodeKey(key)).Append('=').Append(TextValues.Write(s.Values[key])).Append('\n');
		}
		return sb.ToString();
	}
}
