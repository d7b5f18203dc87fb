// Stand-in for the Godot engine's C# API: Callable, a delegate or an object's method by name.
namespace Godot;

/// <summary>Something to call: a C# delegate, or a method of an object named by string.</summary>
public readonly struct Callable : IEquatable<Callable> {
	private readonly Delegate? _delegate;

	public GodotObject? Target { get; }
	public StringName? Method { get; }
	public Delegate? Delegate => _delegate;

	public Callable(GodotObject target, StringName method) {
		Target = target;
		Method = method;
		_delegate = null;
	}

	private Callable(Delegate del) {
		_delegate = del;
		Target = del.Target as GodotObject;
		Method = del.Method.Name;
	}

	internal static Callable FromDelegate(Delegate del) => new(del);
	public static Callable From(Action action) => new(action);
	public static Callable From<T0>(Action<T0> action) => new(action);
	public static Callable From<T0, T1>(Action<T0, T1> action) => new(action);
	public static Callable From<T0, T1, T2>(Action<T0, T1, T2> action) => new(action);
	public static Callable From<TResult>(Func<TResult> func) => new(func);
	public static Callable From<T0, TResult>(Func<T0, TResult> func) => new(func);

	public bool IsValid => _delegate is not null || (Target is not null && GodotObject.IsInstanceValid(Target));

	/// <summary>Calls it now with the given arguments, converted to the parameter types.</summary>
	public Variant Call(params Variant[] args) {
		if (_delegate is not null) return Variant.CreateFrom(InvokeDelegate(_delegate, args));
		if (Target is null || Method is null) return default;
		return Target.Call(Method, args);
	}

	/// <summary>Calls it at the end of the frame, unless its object has been freed by then.</summary>
	public void CallDeferred(params Variant[] args) {
		var self = this;
		SceneTree.Deferred(() => {
			if ((self._delegate?.Target ?? self.Target) is GodotObject target && !GodotObject.IsInstanceValid(target)) return;
			self.Call(args);
		});
	}

	internal static object? InvokeDelegate(Delegate del, Variant[] args) {
		var parameters = del.Method.GetParameters();
		var converted = new object?[parameters.Length];
		for (int i = 0; i < parameters.Length; i++) {
			converted[i] = i < args.Length
				? args[i].ConvertTo(parameters[i].ParameterType)
				: parameters[i].HasDefaultValue ? parameters[i].DefaultValue : null;
		}
		try {
			return del.DynamicInvoke(converted);
		} catch (System.Reflection.TargetInvocationException e) when (e.InnerException is not null) {
			System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
			throw;
		}
	}

	public bool Equals(Callable other) =>
		_delegate is not null ? Equals(_delegate, other._delegate)
		: other._delegate is null && ReferenceEquals(Target, other.Target) && Method == other.Method;
	public override bool Equals(object? obj) => obj is Callable other && Equals(other);
	public override int GetHashCode() => _delegate?.GetHashCode() ?? HashCode.Combine(Target, Method);
}
