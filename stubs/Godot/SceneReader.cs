// Stand-in for the Godot engine's C# API: reader of Godot's text scene (.tscn) and resource (.tres)
// files, and the builder that makes nodes and resources from them.
using System.Reflection;

namespace Godot;

/// <summary>A parsed .tscn or .tres file.</summary>
internal sealed class SceneDocument {
	internal sealed record ExtDef(string Type, string Path);
	internal sealed record SubDef(string Id, string Type, List<TextAssign> Props);
	internal sealed record NodeDef(string Name, string? Type, string? Parent, TextCall? Instance, List<string> Groups, List<TextAssign> Props);
	internal sealed record ConnDef(string Signal, string From, string To, string Method, uint Flags);

	private readonly Dictionary<string, ExtDef> _ext = new();
	private readonly List<SubDef> _subs = new();
	private readonly List<NodeDef> _nodes = new();
	private readonly List<ConnDef> _connections = new();
	private TextTag? _header;
	private List<TextAssign>? _resourceProps;

	[ThreadStatic] private static int _depth;

	private SceneDocument(string path) => Path = path;

	public string Path { get; }

	public static SceneDocument Parse(string text, string path) {
		var doc = new SceneDocument(path);
		var reader = new GodotTextReader(text);
		List<TextAssign>? props = null;
		while (reader.Next(simpleTags: false) is { } entry) {
			if (entry is TextAssign assign) {
				if (props is null) throw new TextParseException($"Property '{assign.Key}' outside of any section", reader.Line);
				props.Add(assign);
				continue;
			}
			var tag = (TextTag)entry;
			props = new List<TextAssign>();
			// Sections other than these, such as [editable], are read and then dropped, so the
			// editable-children marks in a scene file have no effect here, unlike Godot.
			switch (tag.Name) {
				case "gd_scene": case "gd_resource":
					doc._header = tag;
					break;
				case "ext_resource":
					doc._ext[tag.FieldText("id") ?? string.Empty] = new ExtDef(tag.FieldText("type") ?? string.Empty, doc.ResolvePath(tag.FieldText("path") ?? string.Empty));
					break;
				case "sub_resource":
					doc._subs.Add(new SubDef(tag.FieldText("id") ?? string.Empty, tag.FieldText("type") ?? "Resource", props));
					break;
				case "node":
					doc._nodes.Add(new NodeDef(tag.FieldText("name") ?? "Node", tag.FieldText("type"), tag.FieldText("parent"),
						tag.Field("instance") as TextCall,
						tag.Field("groups") is List<object?> groups ? groups.Select(TextValues.Str).ToList() : new List<string>(), props));
					break;
				case "connection":
					doc._connections.Add(new ConnDef(tag.FieldText("signal") ?? string.Empty, tag.FieldText("from") ?? ".", tag.FieldText("to") ?? ".",
						tag.FieldText("method") ?? string.Empty, tag.Field("flags") is long flags ? (uint)flags : 0));
					break;
				case "resource":
					doc._resourceProps = props;
					break;
			}
		}
		if (doc._header is null) throw new TextParseException("Not a Godot scene or resource file (no [gd_scene] or [gd_resource] header)", 1);
		return doc;
	}

	private string ResolvePath(string path) {
		if (path.Contains("://", StringComparison.Ordinal) || path.StartsWith('/')) return path;
		int slash = Path.LastIndexOf('/');
		return (slash >= 0 ? Path[..(slash + 1)] : "res://") + path;
	}

	// Scenes

	/// <summary>Builds the node tree: nodes in file order under their parents, owned by the root, then node
	/// references and connections.</summary>
	public Node Instantiate(PackedScene scene) {
		if (_nodes.Count == 0) throw new InvalidOperationException($"Scene '{Path}' has no nodes.");
		if (++_depth > 64) { _depth = 0; throw new InvalidOperationException($"Scene '{Path}' instances itself."); }
		try {
			// Sub-resources come from the map shared by every instance of the scene, so one marked
			// resource_local_to_scene is still shared here, unlike Godot, which makes a separate
			// copy of such a sub-resource for each instance.
			var ctx = new BuildContext(this, scene.SharedSubResources);
			var byPath = new Dictionary<string, Node>();
			Node? root = null;
			foreach (var def in _nodes) {
				Node? parent = null;
				if (def.Parent is not null) {
					if (root is null) throw new InvalidOperationException($"Scene '{Path}': node '{def.Name}' comes before the root.");
					parent = def.Parent == "." ? root : byPath.GetValueOrDefault(def.Parent) ?? root.GetNodeOrNull(def.Parent);
					if (parent is null) {
						GD.PushWarning($"Scene '{Path}': parent '{def.Parent}' of node '{def.Name}' not found.");
						continue;
					}
				}
				bool existing = false;
				Node node;
				if (def.Instance is not null) {
					var packed = ctx.Resolve(def.Instance, typeof(PackedScene)) as PackedScene;
					if (packed is null) GD.PushWarning($"Scene '{Path}': the scene instanced as node '{def.Name}' was not found.");
					node = packed?.Instantiate() ?? new Node();
				} else if (def.Type is null && parent?.GetNodeOrNull(def.Name) is { } inherited) {
					node = inherited; // a property override of a node of an instanced scene
					existing = true;
				} else {
					node = CreateNode(def, ctx);
				}
				if (!existing) node.Name = def.Name;
				foreach (var prop in def.Props) ctx.SetNodeProperty(node, prop.Key, prop.Value);
				foreach (var group in def.Groups) node.AddToGroup(group, true);
				if (parent is not null && !existing) parent.AddChild(node);
				if (root is null) root = node;
				else if (!existing) node.Owner = root;
				byPath[def.Parent is null ? "." : def.Parent == "." ? def.Name : def.Parent + "/" + def.Name] = node;
			}
			ctx.ResolveNodeReferences();
			foreach (var c in _connections) {
				var from = root!.GetNodeOrNull(c.From);
				var to = root.GetNodeOrNull(c.To);
				if (from is null || to is null) {
					GD.PushWarning($"Scene '{Path}': connection '{c.Signal}' from '{c.From}' to '{c.To}' has a missing end.");
					continue;
				}
				from.Connect(c.Signal, new Callable(to, c.Method), c.Flags | (uint)GodotObject.ConnectFlags.Persist);
			}
			return root!;
		} finally {
			_depth = Math.Max(0, _depth - 1);
		}
	}

	private Node CreateNode(NodeDef def, BuildContext ctx) {
		var baseType = GodotTypes.Find(def.Type ?? "Node");
		if (baseType is null || !typeof(Node).IsAssignableFrom(baseType)) {
			WarnOnce($"Scene '{Path}': node type '{def.Type}' is not known here; node '{def.Name}' is made as a plain Node.");
			baseType = typeof(Node);
		}
		var script = def.Props.FirstOrDefault(p => p.Key == "script")?.Value;
		if (script is not null) {
			var scriptType = ctx.ScriptTypeOf(script);
			if (scriptType is not null && typeof(Node).IsAssignableFrom(scriptType) && GodotTypes.CanCreate(scriptType)) {
				if (!baseType.IsAssignableFrom(scriptType))
					GD.PushWarning($"Scene '{Path}': script class {scriptType.Name} of node '{def.Name}' does not derive from {def.Type}.");
				return (Node)GodotTypes.Create(scriptType)!;
			}
			GD.PushWarning($"Scene '{Path}': the script of node '{def.Name}' was not found; it is made as a {baseType.Name}.");
		}
		return (Node)GodotTypes.Create(baseType)!;
	}

	// Resources

	/// <summary>The [resource] of a .tres file, with its sub-resources.</summary>
	public Resource BuildResource() {
		if (_header?.Name != "gd_resource") throw new InvalidOperationException($"'{Path}' is not a resource file.");
		var ctx = new BuildContext(this, new Dictionary<string, Resource?>());
		var props = _resourceProps ?? new List<TextAssign>();
		var resource = ctx.CreateResource(_header.FieldText("type") ?? "Resource", props, Path);
		resource.ResourcePath = Path;
		return resource;
	}

	/// <summary>An Object(Type, "property": value, ...) value: the engine class made and its properties set.</summary>
	internal static GodotObject? BuildObject(string typeName, TextDict props) {
		var type = GodotTypes.Find(typeName);
		if (type is null || !GodotTypes.CanCreate(type)) {
			WarnOnce($"Object type '{typeName}' is not known here; the value reads as null.");
			return null;
		}
		var obj = GodotTypes.Create(type)!;
		var ctx = new BuildContext(new SceneDocument("<value>"), new Dictionary<string, Resource?>());
		foreach (var (key, value) in props)
			if (key is string name && name != "script") ctx.SetMember(obj, name, value, null);
		return obj;
	}

	private static readonly HashSet<string> Warned = new();

	internal static void WarnOnce(string message) {
		lock (Warned) if (!Warned.Add(message)) return;
		GD.PushWarning(message);
	}

	/// <summary>State of one build: resolves references and sets properties by their file names.</summary>
	internal sealed class BuildContext {
		private readonly SceneDocument _doc;
		private readonly Dictionary<string, Resource?> _subs;
		private readonly List<(GodotObject Target, MemberInfo Member, Type Type, object? Raw, Node Base)> _nodeRefs = new();

		public BuildContext(SceneDocument doc, Dictionary<string, Resource?> subs) {
			_doc = doc;
			_subs = subs;
		}

		/// <summary>The value of an ExtResource/SubResource/Resource call; other calls give null.</summary>
		public object? Resolve(TextCall call, Type wanted) {
			string id = call.Args.Count > 0 ? TextValues.Str(call.Args[0]) : string.Empty;
			switch (call.Name) {
				case "ExtResource": {
					if (!_doc._ext.TryGetValue(id, out var ext)) {
						GD.PushWarning($"Scene '{_doc.Path}': no ext_resource with id '{id}'.");
						return null;
					}
					var asked = typeof(Resource).IsAssignableFrom(wanted) ? wanted
						: GodotTypes.Find(ext.Type) is { } t && typeof(Resource).IsAssignableFrom(t) ? t : typeof(Resource);
					if (ext.Type == "Script" && !typeof(Script).IsAssignableFrom(asked)) asked = typeof(Resource);
					return ResourceLoader.LoadAs(ext.Path, asked, null, ResourceLoader.CacheMode.Reuse);
				}
				case "SubResource": return SubResource(id);
				case "Resource": return call.Args.Count > 0 ? ResourceLoader.LoadAs(TextValues.Str(call.Args[^1]), typeof(Resource).IsAssignableFrom(wanted) ? wanted : typeof(Resource), null, ResourceLoader.CacheMode.Reuse) : null;
				default: return null;
			}
		}

		public Type? ScriptTypeOf(object? scriptValue) {
			if (scriptValue is TextCall { Name: "ExtResource" } call && call.Args.Count > 0
				&& _doc._ext.TryGetValue(TextValues.Str(call.Args[0]), out var ext))
				return ScriptTypes.Resolve(ext.Path);
			return (scriptValue is TextCall c ? Resolve(c, typeof(Script)) : null) is CSharpScript s ? s.ScriptType : null;
		}

		private Resource? SubResource(string id) {
			lock (_subs) {
				if (_subs.TryGetValue(id, out var made)) return made;
				var def = _doc._subs.FirstOrDefault(s => s.Id == id);
				if (def is null) {
					GD.PushWarning($"Scene '{_doc.Path}': no sub_resource with id '{id}'.");
					return null;
				}
				_subs[id] = null; // guards against a cycle
				var resource = CreateResource(def.Type, def.Props, $"{_doc.Path}::{id}");
				_subs[id] = resource;
				return resource;
			}
		}

		public Resource CreateResource(string typeName, List<TextAssign> props, string label) {
			var type = GodotTypes.Find(typeName);
			if (type is null || !typeof(Resource).IsAssignableFrom(type)) {
				WarnOnce($"Resource type '{typeName}' is not known here; '{label}' is made as a plain Resource.");
				type = typeof(Resource);
			}
			var script = props.FirstOrDefault(p => p.Key == "script")?.Value;
			if (script is not null && ScriptTypeOf(script) is { } scriptType && typeof(Resource).IsAssignableFrom(scriptType) && GodotTypes.CanCreate(scriptType))
				type = scriptType;
			if (!GodotTypes.CanCreate(type)) type = GodotTypes.ConcreteSubclass(type) ?? typeof(Resource);
			var resource = (Resource)GodotTypes.Create(type)!;
			foreach (var prop in props) {
				if (prop.Key == "script") continue;
				if (prop.Key.StartsWith("metadata/", StringComparison.Ordinal)) resource.SetMeta(prop.Key[9..], Variant.CreateFrom(ToPlain(prop.Value, typeof(object))));
				else SetMember(resource, prop.Key, prop.Value, null);
			}
			return resource;
		}

		// Node properties

		public void SetNodeProperty(Node node, string key, object? raw) {
			switch (key) {
				case "script": return;
				case "unique_name_in_owner": node.UniqueNameInOwner = raw is true; return;
			}
			if (key.StartsWith("metadata/", StringComparison.Ordinal)) {
				node.SetMeta(key[9..], Variant.CreateFrom(ToPlain(raw, typeof(object))));
				return;
			}
			if (key.StartsWith("theme_override_", StringComparison.Ordinal) && key.IndexOf('/') is > 0 and var slash) {
				SetThemeOverride(node, key[15..slash], key[(slash + 1)..], raw);
				return;
			}
			SetMember(node, key, raw, node);
		}

		private void SetThemeOverride(Node node, string kind, string name, object? raw) {
			string method = kind switch {
				"colors" => "AddThemeColorOverride", "constants" => "AddThemeConstantOverride", "font_sizes" => "AddThemeFontSizeOverride",
				"fonts" => "AddThemeFontOverride", "styles" => "AddThemeStyleboxOverride", "icons" => "AddThemeIconOverride", _ => string.Empty,
			};
			var m = node.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
				.FirstOrDefault(x => x.Name == method && x.GetParameters().Length == 2);
			if (m is null || !TryConvert(raw, m.GetParameters()[1].ParameterType, null, out var value)) return;
			Invoke(() => m.Invoke(node, new[] { (object)new StringName(name), value }), node, name);
		}

		public void SetMember(GodotObject target, string key, object? raw, Node? baseNode) {
			var member = Members.Find(target.GetType(), key);
			if (member is null) return; // unknown properties are ignored, as engine-only ones are here
			var type = Members.TypeOf(member);
			if (baseNode is not null && Members.RefersToNodes(type)) {
				_nodeRefs.Add((target, member, type, raw, baseNode));
				return;
			}
			if (TryConvert(raw, type, null, out var value)) Assign(target, member, value, key);
		}

		/// <summary>Node-typed exports hold node paths in the file; they are set once the whole tree exists.</summary>
		public void ResolveNodeReferences() {
			foreach (var (target, member, type, raw, baseNode) in _nodeRefs)
				if (TryConvert(raw, type, path => baseNode.GetNodeOrNull(path), out var value)) Assign(target, member, value, member.Name);
			_nodeRefs.Clear();
		}

		private static void Assign(GodotObject target, MemberInfo member, object? value, string key) {
			switch (member) {
				case PropertyInfo p when p.SetMethod is not null:
					Invoke(() => p.SetValue(target, value), target, key);
					break;
				case PropertyInfo p when p.GetValue(target) is { } current && current is not string && value is System.Collections.IEnumerable items:
					Fill(current, items);
					break;
				case FieldInfo f when !f.IsInitOnly:
					f.SetValue(target, value);
					break;
			}
		}

		private static void Invoke(Action action, GodotObject target, string key) {
			try {
				action();
			} catch (TargetInvocationException e) when (e.InnerException is not null) {
				GD.PushError($"Setting '{key}' on {target.GetType().Name} failed: {e.InnerException.Message}");
			}
		}

		// Values

		/// <summary>Converts a read value to the target member's type; false when it cannot be.</summary>
		public bool TryConvert(object? raw, Type target, Func<NodePath, Node?>? nodes, out object? value) {
			value = null;
			if (raw is TextCall call) raw = Resolve(call, target);
			var inner = Nullable.GetUnderlyingType(target);
			if (inner is not null) {
				if (raw is null) return true;
				target = inner;
			}
			if (target == typeof(Variant)) { value = Variant.CreateFrom(ToPlain(raw, typeof(object))); return true; }
			if (target == typeof(object)) { value = ToPlain(raw, typeof(object)); return true; }
			if (raw is null) {
				if (target.IsValueType) return false;
				return true;
			}
			if (typeof(Node).IsAssignableFrom(target) && raw is NodePath or string) {
				if (nodes is null) return false;
				value = nodes(new NodePath(raw.ToString()));
				return value is null || target.IsInstanceOfType(value);
			}
			if (target.IsInstanceOfType(raw) && raw is not System.Collections.IList) { value = raw; return true; }
			if (raw is System.Collections.IList items && ElementType(target) is { } element) {
				var converted = new List<object?>();
				foreach (var item in items) converted.Add(TryConvert(item, element, nodes, out var e) ? e : element.IsValueType ? Activator.CreateInstance(element) : null);
				value = MakeCollection(target, element, converted);
				return value is not null;
			}
			if (raw is TextDict dict && target == typeof(Collections.Dictionary)) { value = ToPlain(dict, target); return true; }
			if (target == typeof(string)) { value = raw is string or StringName or NodePath ? raw.ToString() : null; return value is not null; }
			if (target == typeof(StringName)) { value = new StringName(TextValues.Str(raw)); return raw is string or StringName or NodePath; }
			if (target == typeof(NodePath)) { value = new NodePath(TextValues.Str(raw)); return raw is string or StringName or NodePath; }
			try {
				if (target.IsEnum && raw is long or double or int) { value = Enum.ToObject(target, Convert.ToInt64(raw)); return true; }
				if (target.IsPrimitive && raw is IConvertible && raw is not string) {
					value = raw is double d && target != typeof(float) && target != typeof(double) && target != typeof(bool)
						? Convert.ChangeType(Math.Truncate(d), target, System.Globalization.CultureInfo.InvariantCulture)
						: Convert.ChangeType(raw, target, System.Globalization.CultureInfo.InvariantCulture);
					return true;
				}
			} catch (Exception e) when (e is InvalidCastException or OverflowException or FormatException) {
				return false;
			}
			if (target == typeof(Vector2) && raw is Vector2I v2) { value = new Vector2(v2.X, v2.Y); return true; }
			if (target == typeof(Vector2I) && raw is Vector2 v2f) { value = new Vector2I((int)v2f.X, (int)v2f.Y); return true; }
			return false;
		}

		/// <summary>A value as a Variant holds it: lists become Godot arrays, dictionaries Godot dictionaries.</summary>
		private object? ToPlain(object? raw, Type target) {
			if (raw is TextCall call) return Resolve(call, typeof(Resource));
			if (raw is List<object?> list) return new Collections.Array(list.Select(x => Variant.CreateFrom(ToPlain(x, typeof(object)))));
			if (raw is TextDict dict) {
				var result = new Collections.Dictionary();
				foreach (var (k, v) in dict) result[Variant.CreateFrom(ToPlain(k, typeof(object)))] = Variant.CreateFrom(ToPlain(v, typeof(object)));
				return result;
			}
			return raw;
		}

		private static Type? ElementType(Type target) {
			if (target == typeof(Collections.Array)) return typeof(Variant);
			if (target.IsArray) return target.GetElementType();
			if (target.IsGenericType) {
				var def = target.GetGenericTypeDefinition();
				if (def == typeof(Collections.Array<>) || def == typeof(List<>) || def == typeof(IList<>) || def == typeof(IEnumerable<>)
					|| def == typeof(IReadOnlyList<>) || def == typeof(ICollection<>))
					return target.GetGenericArguments()[0];
			}
			return null;
		}

		private static object? MakeCollection(Type target, Type element, List<object?> items) {
			if (target.IsArray) {
				var array = System.Array.CreateInstance(element, items.Count);
				for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
				return array;
			}
			if (target == typeof(Collections.Array)) return new Collections.Array(items.Select(i => (Variant)i!));
			var concrete = target.IsInterface ? typeof(List<>).MakeGenericType(element) : target;
			var collection = Activator.CreateInstance(concrete);
			return collection is not null && Fill(collection, items) ? collection : null;
		}

		/// <summary>Adds the items to a collection through its Add method (Godot's Array&lt;T&gt; is no IList).</summary>
		private static bool Fill(object collection, System.Collections.IEnumerable items) {
			var type = collection.GetType();
			var add = type.GetMethods().FirstOrDefault(m => m.Name == "Add" && m.GetParameters().Length == 1);
			if (add is null) return false;
			type.GetMethod("Clear", Type.EmptyTypes)?.Invoke(collection, null);
			foreach (var item in items) add.Invoke(collection, new[] { item });
			return true;
		}
	}
}

/// <summary>Finds the C# property or field a file's property name stands for: the same name, its PascalCase
/// form ("emitter_paths" → EmitterPaths), or the same letters ignoring case and underscores.</summary>
internal static class Members {
	private static readonly Dictionary<(Type, string), MemberInfo?> Found = new();
	private const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

	public static MemberInfo? Find(Type type, string name) {
		lock (Found) {
			if (Found.TryGetValue((type, name), out var known)) return known;
			string pascal = GodotObject.ToPascal(name);
			string loose = Loose(name);
			MemberInfo? result = null;
			foreach (var pass in new Func<string, bool>[] { n => n == name, n => n == pascal, n => Loose(n) == loose }) {
				for (var t = type; t is not null && result is null; t = t.BaseType) {
					result = t.GetProperties(All).FirstOrDefault(p => pass(p.Name) && p.GetIndexParameters().Length == 0 && (p.CanWrite || p.CanRead))
						?? (MemberInfo?)t.GetFields(All).FirstOrDefault(f => pass(f.Name) && !f.IsLiteral && !f.Name.Contains('<'));
				}
				if (result is not null) break;
			}
			Found[(type, name)] = result;
			return result;
		}
	}

	public static Type TypeOf(MemberInfo member) => member is PropertyInfo p ? p.PropertyType : ((FieldInfo)member).FieldType;

	public static bool RefersToNodes(Type type) {
		if (typeof(Node).IsAssignableFrom(type)) return true;
		if (type.IsArray) return typeof(Node).IsAssignableFrom(type.GetElementType());
		return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Collections.Array<>)
			&& typeof(Node).IsAssignableFrom(type.GetGenericArguments()[0]);
	}

	private static string Loose(string name) => name.Replace("_", string.Empty).ToLowerInvariant();
}
