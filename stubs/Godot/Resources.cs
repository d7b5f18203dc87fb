// Stand-in for the Godot engine's C# API: ResourceLoader, PackedScene and C# scripts. Scenes and
// .tres files are read from their text; a script path names its C# class; art loads as a blank
// placeholder of the asked type; any other missing path gives null.
using System.Reflection;

namespace Godot;

public static partial class ResourceLoader {
	public enum CacheMode { Ignore, Reuse, Replace, IgnoreDeep, ReplaceDeep }

	private static readonly Dictionary<string, List<Resource>> Cache = new();

	private static readonly HashSet<string> ArtExtensions = new(StringComparer.OrdinalIgnoreCase) {
		".png", ".jpg", ".jpeg", ".svg", ".webp", ".bmp", ".tga", ".exr", ".hdr", ".ogg", ".wav", ".mp3",
		".glb", ".gltf", ".fbx", ".blend", ".obj", ".res", ".tres", ".mesh", ".ttf", ".otf", ".woff", ".woff2", ".material",
	};

	private static readonly HashSet<string> ArtBaseTypes = new() { "Texture", "Texture2D", "AudioStream", "Mesh", "Skin", "Font", "Material" };

	/// <summary>
	/// A resource of another type gives null here, unlike Godot's Load&lt;T&gt;, which casts the
	/// loaded resource and throws InvalidCastException on a mismatch.
	/// </summary>
	public static T? Load<T>(string path, string? typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class =>
		LoadAs(path, typeof(T), typeHint, cacheMode) as T;

	public static Resource? Load(string path, string? typeHint = null, CacheMode cacheMode = CacheMode.Reuse) =>
		LoadAs(path, typeof(Resource), typeHint, cacheMode);

	public static bool Exists(string path, string typeHint = "") {
		if (string.IsNullOrEmpty(path)) return false;
		path = Normalize(path);
		if (HasCached(path) || File.Exists(ProjectSettings.GlobalizePath(path))) return true;
		return path.EndsWith(".cs", StringComparison.OrdinalIgnoreCase) && ScriptTypes.Resolve(path) is not null;
	}

	public static bool HasCached(string path) {
		lock (Cache) return Cache.ContainsKey(Normalize(path));
	}

	/// <summary>Loads the resource at path as (a subtype of) the asked type.</summary>
	internal static Resource? LoadAs(string path, Type asked, string? typeHint, CacheMode cacheMode) {
		if (string.IsNullOrWhiteSpace(path)) return null;
		path = Normalize(path);
		if (!typeof(Resource).IsAssignableFrom(asked)) asked = typeof(Resource);
		if (asked == typeof(Resource) && !string.IsNullOrEmpty(typeHint) && GodotTypes.Find(typeHint) is { } hinted && typeof(Resource).IsAssignableFrom(hinted))
			asked = hinted;
		string ext = Path.GetExtension(path).ToLowerInvariant();
		bool reuse = cacheMode == CacheMode.Reuse;
		bool store = cacheMode is CacheMode.Reuse or CacheMode.Replace or CacheMode.ReplaceDeep;
		bool art = ext is not (".tscn" or ".scn" or ".cs") && (ArtExtensions.Contains(ext) || IsArtType(asked));

		if (reuse) {
			lock (Cache) {
				if (Cache.TryGetValue(path, out var cached)) {
					var hit = cached.FirstOrDefault(asked.IsInstanceOfType);
					if (hit is not null || !art) return hit;
				}
			}
		}

		Resource? resource = null;
		string file = ProjectSettings.GlobalizePath(path);
		try {
			// Only text formats are parsed: a binary .scn gives null and a binary .res is never
			// read (it can only become the placeholder below), unlike Godot, which loads both
			// binary formats.
			if (ext is ".tscn" or ".scn") resource = File.Exists(file) && ext == ".tscn" ? new PackedScene(SceneDocument.Parse(File.ReadAllText(file), path)) : null;
			else if (ext == ".cs") resource = ScriptTypes.Resolve(path) is { } type ? new CSharpScript(type) : null;
			else if (ext == ".tres" && File.Exists(file)) resource = SceneDocument.Parse(File.ReadAllText(file), path).BuildResource();
		} catch (Exception e) when (e is TextParseException or IOException or InvalidOperationException) {
			GD.PushError($"Failed loading resource: {path}: {e.Message}");
			resource = null;
		}

		bool placeholder = false;
		// An image, sound, model, font or material path, or a path asked as such a type, that
		// yields nothing here becomes a blank instance of the fitting type, so the asset's content
		// is never read. Godot instead loads the imported asset, and for a missing file returns
		// null and reports an error.
		if ((resource is null || !asked.IsInstanceOfType(resource)) && art && PlaceholderType(ext, asked) is { } placeholderType) {
			resource = (Resource)Activator.CreateInstance(placeholderType, nonPublic: true)!;
			placeholder = true;
		}
		if (resource is null) return null;
		if (resource.ResourcePath.Length == 0) resource.ResourcePath = path;
		if (store) {
			lock (Cache) {
				if (placeholder && Cache.TryGetValue(path, out var list)) list.Add(resource);
				else Cache[path] = new List<Resource> { resource };
			}
		}
		return asked.IsInstanceOfType(resource) ? resource : null;
	}

	internal static string Normalize(string path) {
		path = path.Replace('\\', '/');
		if (!path.Contains("://", StringComparison.Ordinal) && !Path.IsPathRooted(path)) path = "res://" + path.TrimStart('/');
		return path;
	}

	private static bool IsArtType(Type type) {
		for (var t = type; t is not null && t != typeof(Resource); t = t.BaseType)
			if (t.Namespace == "Godot" && ArtBaseTypes.Contains(t.Name)) return true;
		return false;
	}

	/// <summary>The placeholder made for a missing or unreadable art file: the extension's usual type if it fits, else the asked one.</summary>
	private static Type? PlaceholderType(string ext, Type asked) {
		var byExtension = ext switch {
			".png" or ".jpg" or ".jpeg" or ".svg" or ".webp" or ".bmp" or ".tga" or ".exr" or ".hdr" => GodotTypes.First("CompressedTexture2D", "ImageTexture", "Texture2D"),
			".ogg" => GodotTypes.Find("AudioStreamOggVorbis"),
			".wav" => GodotTypes.Find("AudioStreamWav"),
			".mp3" => GodotTypes.Find("AudioStreamMP3"),
			".glb" or ".gltf" or ".fbx" or ".blend" => typeof(PackedScene),
			".obj" or ".mesh" => GodotTypes.First("ArrayMesh", "Mesh"),
			".ttf" or ".otf" or ".woff" or ".woff2" => GodotTypes.First("FontFile", "Font"),
			".material" => GodotTypes.First("StandardMaterial3D", "Material"),
			_ => null,
		};
		if (byExtension is not null && asked.IsAssignableFrom(byExtension) && GodotTypes.CanCreate(byExtension)) return byExtension;
		if (GodotTypes.CanCreate(asked)) return asked;
		return GodotTypes.ConcreteSubclass(asked);
	}
}

/// <summary>Engine classes by their Godot name, and project classes by their simple name.</summary>
internal static class GodotTypes {
	private static readonly Dictionary<string, Type?> ByName = new();

	public static Type? Find(string? name) {
		if (string.IsNullOrEmpty(name)) return null;
		lock (ByName) {
			if (ByName.TryGetValue(name, out var known)) return known;
			var asm = typeof(GodotObject).Assembly;
			var type = asm.GetType("Godot." + name)
				?? asm.GetTypes().FirstOrDefault(t => t.Namespace == "Godot" && !t.IsNested && string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase))
				?? ScriptTypes.BySimpleName(name);
			if (type is not null && !typeof(GodotObject).IsAssignableFrom(type)) type = null;
			if (type is not null) ByName[name] = type;
			return type;
		}
	}

	public static Type? First(params string[] names) => names.Select(Find).FirstOrDefault(t => t is not null);

	public static bool CanCreate(Type t) => !t.IsAbstract && !t.IsInterface && !t.ContainsGenericParameters
		&& t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) is not null;

	/// <summary>The engine's nearest creatable subclass of an abstract class.</summary>
	public static Type? ConcreteSubclass(Type t) => typeof(GodotObject).Assembly.GetTypes()
		.Where(s => t.IsAssignableFrom(s) && CanCreate(s))
		.OrderBy(s => { int depth = 0; for (var b = s; b is not null && b != t; b = b.BaseType) depth++; return depth; })
		.ThenBy(s => s.Name, StringComparer.Ordinal)
		.FirstOrDefault();

	public static GodotObject? Create(Type t) => Activator.CreateInstance(t, nonPublic: true) as GodotObject;
}

/// <summary>Finds the C# class of a script path: Godot's rule is that the class is named like its file.</summary>
internal static class ScriptTypes {
	private static readonly Dictionary<string, Type> Resolved = new();
	private static bool _triedGameAssembly;

	public static Type? Resolve(string path) {
		path = ResourceLoader.Normalize(path);
		lock (Resolved) {
			if (Resolved.TryGetValue(path, out var known)) return known;
			var type = Search(path);
			if (type is null && !_triedGameAssembly) {
				_triedGameAssembly = true;
				LoadGameAssemblies();
				type = Search(path);
			}
			if (type is not null) Resolved[path] = type;
			return type;
		}
	}

	/// <summary>A project class of that simple name (for [GlobalClass] names used as types).</summary>
	public static Type? BySimpleName(string name) =>
		Candidates(name).Where(t => t.Assembly != typeof(GodotObject).Assembly).OrderBy(t => t.IsNested).FirstOrDefault();

	private static Type? Search(string path) {
		string name = Path.GetFileNameWithoutExtension(path);
		var candidates = Candidates(name).Where(t => !t.IsAbstract).ToList();
		if (candidates.Count == 0) return null;
		var byAttribute = candidates.FirstOrDefault(t => t.GetCustomAttribute<ScriptPathAttribute>()?.Path == path);
		if (byAttribute is not null || candidates.Count == 1) return byAttribute ?? candidates[0];
		// Several classes share the name: prefer the one whose namespace follows the script's folders.
		var folders = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(f => f.ToLowerInvariant()).ToHashSet();
		return candidates
			.OrderByDescending(t => (t.Namespace ?? string.Empty).Split('.').Count(part => folders.Contains(part.ToLowerInvariant())))
			.ThenBy(t => t.IsNested)
			.ThenByDescending(t => t.Assembly.GetName().Name == "ButlersMansion")
			.First();
	}

	private static readonly object IndexGate = new();
	private static Dictionary<string, List<Type>> _index = new();
	private static int _indexedAssemblies;

	/// <summary>GodotObject classes of that simple name in the loaded assemblies that use the engine's API.</summary>
	private static List<Type> Candidates(string name) {
		lock (IndexGate) {
			var assemblies = AppDomain.CurrentDomain.GetAssemblies();
			if (assemblies.Length != _indexedAssemblies) {
				var engine = typeof(GodotObject).Assembly;
				var index = new Dictionary<string, List<Type>>();
				foreach (var asm in assemblies) {
					if (asm.IsDynamic || (asm != engine && !asm.GetReferencedAssemblies().Any(r => r.Name == engine.GetName().Name))) continue;
					Type?[] types;
					try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types; }
					foreach (var t in types) {
						if (t is null || t.IsGenericTypeDefinition || !typeof(GodotObject).IsAssignableFrom(t)) continue;
						(index.TryGetValue(t.Name, out var list) ? list : index[t.Name] = new List<Type>()).Add(t);
					}
				}
				_index = index;
				_indexedAssemblies = assemblies.Length;
			}
			return _index.TryGetValue(name, out var found) ? found : new List<Type>();
		}
	}

	/// <summary>The game's assembly may not be loaded yet when the first script is looked up.</summary>
	private static void LoadGameAssemblies() {
		var names = new List<AssemblyName> { new("ButlersMansion") };
		if (Assembly.GetEntryAssembly() is { } entry) names.AddRange(entry.GetReferencedAssemblies());
		foreach (var name in names) {
			if (AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == name.Name)) continue;
			try { Assembly.Load(name); } catch (Exception e) when (e is FileNotFoundException or FileLoadException or BadImageFormatException) { }
		}
	}
}

public partial class Script : Resource {
	public virtual bool CanInstantiate() => false;
	public virtual StringName GetInstanceBaseType() => new();
	public virtual StringName GetGlobalName() => new();
}

/// <summary>A C# script: the class named like the script's file.</summary>
public partial class CSharpScript : Script {
	public CSharpScript() { }
	internal CSharpScript(Type type) => ScriptType = type;

	internal Type? ScriptType { get; }

	public override bool CanInstantiate() => ScriptType is not null && GodotTypes.CanCreate(ScriptType);

	public override StringName GetInstanceBaseType() {
		for (var t = ScriptType; t is not null; t = t.BaseType)
			if (t.Assembly == typeof(GodotObject).Assembly) return t.Name;
		return new();
	}

	public override StringName GetGlobalName() => ScriptType?.Name ?? string.Empty;

	/// <summary>A new instance of the script's class.</summary>
	public Variant New(params Variant[] args) =>
		ScriptType is null ? default : Variant.CreateFrom(Activator.CreateInstance(ScriptType, nonPublic: true));
}

/// <summary>A scene read from its .tscn text; each Instantiate builds a fresh node tree.</summary>
public partial class PackedScene : Resource {
	public enum GenEditState { Disabled, Instance, Main, MainInherited }

	private readonly SceneDocument? _document;

	public PackedScene() { }
	internal PackedScene(SceneDocument document) => _document = document;

	/// <summary>
	/// Always true here, even for a placeholder with no scene text behind it; Godot returns false
	/// when the scene holds no nodes.
	/// </summary>
	public bool CanInstantiate() => true;

	/// <summary>
	/// editState is ignored here; in Godot it decides how much editor state the new instance keeps.
	/// </summary>
	public Node Instantiate(GenEditState editState = GenEditState.Disabled) {
		if (_document is null) {
			// A placeholder (an imported model that is not here): an empty 3D node named after the file.
			var node = (GodotTypes.Find("Node3D") is { } t ? GodotTypes.Create(t) as Node : null) ?? new Node();
			node.Name = ResourcePath.Length > 0 ? Path.GetFileNameWithoutExtension(ResourcePath) : "Node3D";
			node.SceneFilePath = ResourcePath;
			return node;
		}
		var root = _document.Instantiate(this);
		root.SceneFilePath = ResourcePath;
		return root;
	}

	public T Instantiate<T>(GenEditState editState = GenEditState.Disabled) where T : class {
		var node = Instantiate(editState);
		return node as T ?? throw new InvalidCastException($"The root of '{ResourcePath}' is a {node.GetType().Name}, not a {typeof(T).Name}.");
	}

	/// <summary>Sub-resources of the scene, made once and shared by its instances (as Godot does).</summary>
	internal Dictionary<string, Resource?> SharedSubResources { get; } = new();
}
