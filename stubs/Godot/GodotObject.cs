// Stand-in for the Godot engine's C# API: GodotObject (signals by name, meta, deferred calls,
// reflection-based Call/Get/Set), RefCounted and Resource.
using System.Reflection;

namespace Godot;

public partial class GodotObject : IDisposable {
	private static ulong _nextInstanceId = 1;
	private ulong _instanceId = System.Threading.Interlocked.Increment(ref _nextInstanceId);
	private Dictionary<string, Variant>? _meta;
	private Dictionary<string, List<(Callable Callable, uint Flags)>>? _signals;

	public enum ConnectFlags : uint { Deferred = 1, Persist = 2, OneShot = 4, ReferenceCounted = 8 }

	/// <summary>Names the engine's code generator writes into scripts.</summary>
	public class SignalName {
		public static readonly StringName EventFired = "EventFired";
		public static readonly StringName StateChanged = "StateChanged";
		public static readonly StringName Ready = "ready";
		public static readonly StringName TreeEntered = "tree_entered";
		public static readonly StringName TreeExiting = "tree_exiting";
		public static readonly StringName TreeExited = "tree_exited";
		public static readonly StringName Pressed = "pressed";
		public static readonly StringName Toggled = "toggled";
		public static readonly StringName Timeout = "timeout";
		public static readonly StringName Finished = "finished";
		public static readonly StringName ValueChanged = "value_changed";
		public static readonly StringName TextSubmitted = "text_submitted";
		public static readonly StringName TextChanged = "text_changed";
		public static readonly StringName ItemSelected = "item_selected";
		public static readonly StringName TabChanged = "tab_changed";
		public static readonly StringName GuiInput = "gui_input";
		public static readonly StringName Resized = "resized";
		public static readonly StringName MouseEntered = "mouse_entered";
		public static readonly StringName MouseExited = "mouse_exited";
		public static readonly StringName FocusEntered = "focus_entered";
		public static readonly StringName FocusExited = "focus_exited";
		public static readonly StringName SizeChanged = "size_changed";
		public static readonly StringName VisibilityChanged = "visibility_changed";
	}

	/// <summary>Method names of the project's scripts that the code defers by name.</summary>
	public class MethodName {
		public static readonly StringName SubscribeToMatchPlayers = "SubscribeToMatchPlayers";
		public static readonly StringName RefreshFromLobbyChanged = "RefreshFromLobbyChanged";
		public static readonly StringName QueueFree = "QueueFree";
	}

	/// <summary>Property names of the project's scripts that the code compares against.</summary>
	public class PropertyName {
		public static readonly StringName TableId = "TableId";
	}

	internal bool IsFreed { get; private set; }

	public ulong GetInstanceId() => _instanceId;

	public static bool IsInstanceValid(GodotObject? instance) => instance is not null && !instance.IsFreed;

	/// <summary>Frees the object now; a node leaves its parent and frees its children.</summary>
	public void Free() {
		if (IsFreed) return;
		_Notification(NotificationPredelete);
		OnFree();
		IsFreed = true;
		_signals = null;
	}

	private protected virtual void OnFree() { }

	public void Dispose() {
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	/// <summary>
	/// Empty in this stub, whereas Godot's Dispose releases the native object handle.
	/// </summary>
	protected virtual void Dispose(bool disposing) { }

	public const int NotificationPostinitialize = 0;
	public const int NotificationPredelete = 1;

	public virtual void _Notification(int what) { }
	public virtual void _ValidateProperty(Collections.Dictionary property) { }
	public virtual Collections.Array<Collections.Dictionary> _GetPropertyList() => new();

	// Meta

	public void SetMeta(StringName name, Variant value) => (_meta ??= new())[name.ToString()] = value;
	/// <summary>
	/// A missing name with no default quietly gives the default here; Godot reports an error in
	/// that case.
	/// </summary>
	public Variant GetMeta(StringName name, Variant @default = default) =>
		_meta is not null && _meta.TryGetValue(name.ToString(), out var v) ? v : @default;
	public bool HasMeta(StringName name) => _meta?.ContainsKey(name.ToString()) ?? false;
	public void RemoveMeta(StringName name) => _meta?.Remove(name.ToString());

	// Signals

	public bool HasSignal(StringName signal) {
		if (_signals is not null && _signals.ContainsKey(signal.ToString())) return true;
		return FindSignalDelegate(GetType(), signal.ToString());
	}

	private static bool FindSignalDelegate(Type type, string name) {
		for (var t = type; t is not null; t = t.BaseType) {
			foreach (var nested in t.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)) {
				if (nested.Name == name + "EventHandler" && nested.GetCustomAttribute<SignalAttribute>() is not null) return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Unlike Godot, which refuses a signal the object does not declare, any name is accepted here
	/// and gets its own list; ReferenceCounted is ignored, so reconnecting the same callable
	/// returns InvalidParameter where Godot would count the connection and return Ok.
	/// </summary>
	public Error Connect(StringName signal, Callable callable, uint flags = 0) {
		var list = (_signals ??= new()).TryGetValue(signal.ToString(), out var l) ? l : _signals[signal.ToString()] = new();
		if (list.Any(e => e.Callable.Equals(callable))) return Error.InvalidParameter;
		list.Add((callable, flags));
		return Error.Ok;
	}

	public void Disconnect(StringName signal, Callable callable) {
		if (_signals is not null && _signals.TryGetValue(signal.ToString(), out var list))
			list.RemoveAll(e => e.Callable.Equals(callable));
	}

	public bool IsConnected(StringName signal, Callable callable) =>
		_signals is not null && _signals.TryGetValue(signal.ToString(), out var list) && list.Any(e => e.Callable.Equals(callable));

	/// <summary>Calls every connected callable in connection order; deferred ones at the frame's end.</summary>
	public Error EmitSignal(StringName signal, params Variant[] args) {
		if (IsFreed || _signals is null || !_signals.TryGetValue(signal.ToString(), out var list) || list.Count == 0)
			return Error.Unavailable;
		foreach (var (callable, flags) in list.ToArray()) {
			if ((flags & (uint)ConnectFlags.OneShot) != 0) list.RemoveAll(e => e.Callable.Equals(callable));
			if ((flags & (uint)ConnectFlags.Deferred) != 0) callable.CallDeferred(args);
			else callable.Call(args);
		}
		return Error.Ok;
	}

	/// <summary>Adds a C# event handler as a connection of the engine signal it stands for.</summary>
	internal void AddHandler(string signal, Delegate? handler) {
		if (handler is not null) Connect(signal, CallableOf(handler));
	}

	internal void RemoveHandler(string signal, Delegate? handler) {
		if (handler is not null) Disconnect(signal, CallableOf(handler));
	}

	private static Callable CallableOf(Delegate handler) => Callable.FromDelegate(handler);

	/// <summary>A copy with its own instance id, no connections and its own meta.</summary>
	private protected GodotObject CloneObject() {
		var copy = (GodotObject)MemberwiseClone();
		copy._instanceId = System.Threading.Interlocked.Increment(ref _nextInstanceId);
		copy._signals = null;
		if (_meta is not null) copy._meta = new(_meta);
		return copy;
	}

	// Calls and properties by name

	public Variant Call(StringName method, params Variant[] args) {
		var m = FindMethod(GetType(), method.ToString(), args.Length)
			?? throw new MissingMethodException(GetType().Name, method.ToString());
		var parameters = m.GetParameters();
		var converted = new object?[parameters.Length];
		for (int i = 0; i < parameters.Length; i++)
			converted[i] = i < args.Length ? args[i].ConvertTo(parameters[i].ParameterType) : parameters[i].DefaultValue;
		try {
			return Variant.CreateFrom(m.Invoke(this, converted));
		} catch (TargetInvocationException e) when (e.InnerException is not null) {
			System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
			throw;
		}
	}

	public Variant CallDeferred(StringName method, params Variant[] args) {
		SceneTree.Deferred(() => {
			if (!IsFreed) Call(method, args);
		});
		return default;
	}

	public bool HasMethod(StringName method) => FindMethod(GetType(), method.ToString(), -1) is not null;

	private static MethodInfo? FindMethod(Type type, string name, int argCount) {
		string pascal = ToPascal(name);
		foreach (var m in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)) {
			if (m.Name != name && m.Name != pascal) continue;
			var ps = m.GetParameters();
			if (argCount < 0 || (argCount <= ps.Length && ps.Skip(argCount).All(p => p.HasDefaultValue))) return m;
		}
		return null;
	}

	/// <summary>Sets a property by its engine name ("self_modulate") or its C# name.</summary>
	public void Set(StringName property, Variant value) {
		var p = FindProperty(GetType(), property.ToString());
		if (p is not null && p.CanWrite) p.SetValue(this, value.ConvertTo(p.PropertyType));
	}

	public Variant Get(StringName property) {
		var p = FindProperty(GetType(), property.ToString());
		return p is null ? default : Variant.CreateFrom(p.GetValue(this));
	}

	internal static PropertyInfo? FindProperty(Type type, string name) =>
		type.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
		?? type.GetProperty(ToPascal(name), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

	internal static string ToPascal(string snake) {
		if (!snake.Contains('_') && snake.Length > 0 && char.IsUpper(snake[0])) return snake;
		return string.Concat(snake.Split('_', StringSplitOptions.RemoveEmptyEntries)
			.Select(part => char.ToUpperInvariant(part[0]) + part[1..]));
	}

	public override string ToString() => $"<{GetType().Name}#{_instanceId}>";
}

/// <summary>Base of engine objects that are freed when nothing holds them.</summary>
public partial class RefCounted : GodotObject { }

/// <summary>Base of loadable data (scenes, art, settings).</summary>
public partial class Resource : RefCounted {
	public string ResourcePath { get; set; } = string.Empty;
	public string ResourceName { get; set; } = string.Empty;
	public bool ResourceLocalToScene { get; set; }

	/// <summary>A shallow copy of the resource's properties.</summary>
	public virtual Resource Duplicate(bool subresources = false) {
		// subresources is ignored, so this is always a shallow copy, whereas Godot, given true,
		// also duplicates nested resources.
		return (Resource)CloneObject();
	}

	/// <summary>
	/// Derived from the instance id in this stub; Godot returns the server-side RID of the
	/// resource.
	/// </summary>
	public Rid GetRid() => new(GetInstanceId());
}
