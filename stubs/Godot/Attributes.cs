// Stand-in for the Godot engine's C# API: the attributes the project's scripts carry.
namespace Godot;

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public sealed class ExportAttribute : Attribute {
	public ExportAttribute(PropertyHint hint = PropertyHint.None, string hintString = "") { Hint = hint; HintString = hintString; }
	public PropertyHint Hint { get; }
	public string HintString { get; }
}

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
public sealed class ExportGroupAttribute : Attribute {
	public ExportGroupAttribute(string name, string prefix = "") { }
}

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
public sealed class ExportSubgroupAttribute : Attribute {
	public ExportSubgroupAttribute(string name, string prefix = "") { }
}

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
public sealed class ExportCategoryAttribute : Attribute {
	public ExportCategoryAttribute(string name) { }
}

[AttributeUsage(AttributeTargets.Delegate)]
public sealed class SignalAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Class)]
public sealed class GlobalClassAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Class)]
public sealed class ToolAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Class)]
public sealed class ScriptPathAttribute : Attribute {
	public ScriptPathAttribute(string path) => Path = path;
	public string Path { get; }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class IconAttribute : Attribute {
	/// <summary>
	/// The path is dropped and no Path property is offered here, unlike Godot's IconAttribute,
	/// which keeps it in Path.
	/// </summary>
	public IconAttribute(string path) { }
}

[AttributeUsage(AttributeTargets.GenericParameter)]
public sealed class MustBeVariantAttribute : Attribute { }

public enum PropertyHint { None, Range, Enum, EnumSuggestion, ExpEasing, Link, Flags, Layers3DPhysics = 11, File = 13, Dir, GlobalFile, GlobalDir, ResourceType, MultilineText, Expression, PlaceholderText, ColorNoAlpha, NodePathValidTypes = 34 }

[Flags]
public enum PropertyUsageFlags : long { None = 0, Storage = 2, Editor = 4, Default = 6, NoEditor = 2, ReadOnly = 1 << 27 }
