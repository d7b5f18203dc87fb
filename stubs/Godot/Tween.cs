// Stand-in for the Godot engine's C# API: tweens. Properties move linearly over their duration
// (ease and transition are kept, not applied) and always land on the final value.
namespace Godot;

public partial class Tween : RefCounted {
	public enum EaseType { In, Out, InOut, OutIn }
	public enum TransitionType { Linear, Sine, Quint, Quart, Quad, Expo, Elastic, Cubic, Circ, Bounce, Back, Spring }
	public enum TweenProcessMode { Physics, Idle }
	public enum TweenPauseMode { Bound, Stop, Process }

	private readonly Node? _bound;
	private readonly List<List<Tweener>> _steps = new();
	private bool _parallel;
	private bool _nextParallel;
	private int _current;
	private bool _killed;
	private bool _paused;
	private int _loops = 1;
	private int _loopsDone;
	private double _speed = 1.0;
	private TweenPauseMode _pauseMode = TweenPauseMode.Bound;

	internal Tween(Node? bound) => _bound = bound;

	public event Action Finished { add => AddHandler("finished", value); remove => RemoveHandler("finished", value); }

	public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration) =>
		Append(new PropertyTweener(@object, property.ToString(), finalVal, duration));
	public CallbackTweener TweenCallback(Callable callback) => Append(new CallbackTweener(callback));
	public IntervalTweener TweenInterval(double time) => Append(new IntervalTweener(time));
	public MethodTweener TweenMethod(Callable method, Variant from, Variant to, double duration) =>
		Append(new MethodTweener(method, from, to, duration));

	private T Append<T>(T tweener) where T : Tweener {
		if (_steps.Count == 0 || !(_parallel || _nextParallel)) _steps.Add(new List<Tweener>());
		_steps[^1].Add(tweener);
		_nextParallel = false;
		return tweener;
	}

	public Tween SetParallel(bool parallel = true) { _parallel = parallel; return this; }
	public Tween Parallel() { _nextParallel = true; return this; }
	public Tween Chain() { _steps.Add(new List<Tweener>()); _nextParallel = false; return this; }
	public Tween SetEase(EaseType ease) => this;
	public Tween SetTrans(TransitionType trans) => this;
	public Tween SetLoops(int loops = 0) { _loops = loops; return this; }
	public Tween SetSpeedScale(float speed) { _speed = speed; return this; }
	/// <summary>
	/// The mode is ignored, so tweens always advance in the process step, even where Godot would
	/// step them in physics frames.
	/// </summary>
	public Tween SetProcessMode(TweenProcessMode mode) => this;
	public Tween SetPauseMode(TweenPauseMode mode) { _pauseMode = mode; return this; }
	/// <summary>
	/// This ignores the node. Only the node passed to CreateTween(Node) ties the tween to a node's
	/// life and processing, unlike Godot's BindNode.
	/// </summary>
	public Tween BindNode(Node node) => this;
	public void Kill() => _killed = true;
	/// <summary>
	/// This only rewinds the step index and pauses. The tweeners keep their finished state and
	/// elapsed time, so after Play the steps that already finished are passed over at once. Godot's
	/// Stop resets the whole tween.
	/// </summary>
	public void Stop() { _current = 0; _paused = true; }
	public void Pause() => _paused = true;
	public void Play() => _paused = false;
	public bool IsValid() => !_killed;
	public bool IsRunning() => !_killed && !_paused && _current < _steps.Count;
	public int GetLoopsLeft() => _loops <= 0 ? -1 : _loops - _loopsDone;

	/// <summary>Advances by delta; false once the tween is done or dead.</summary>
	internal bool Advance(double delta, bool treePaused) {
		if (_killed) return false;
		if (_bound is not null && !IsInstanceValid(_bound)) { _killed = true; return false; }
		if (_paused) return true;
		if (treePaused && _pauseMode != TweenPauseMode.Process) return true;
		if (_bound is not null && (!_bound.IsInsideTree() || !_bound.CanProcess()) && _pauseMode == TweenPauseMode.Bound) return true;
		double remaining = delta * _speed;
		int emptyGuard = 0;
		while (remaining >= 0 && _current < _steps.Count) {
			var step = _steps[_current];
			double used = 0;
			bool done = true;
			foreach (var tweener in step) {
				double u = tweener.Advance(remaining);
				used = Math.Max(used, u);
				if (!tweener.IsDone) done = false;
			}
			if (!done) return true;
			remaining -= used;
			_current++;
			if (_current >= _steps.Count) {
				_loopsDone++;
				if (_loops <= 0 || _loopsDone < _loops) {
					if (++emptyGuard > 100) return true;
					_current = 0;
					foreach (var s in _steps) foreach (var t in s) t.Reset();
					continue;
				}
				_killed = true;
				EmitSignal("finished");
				return false;
			}
		}
		return true;
	}
}

public abstract partial class Tweener : RefCounted {
	public event Action Finished { add => AddHandler("finished", value); remove => RemoveHandler("finished", value); }
	internal bool IsDone { get; private set; }
	protected double Delay;
	protected double Elapsed;

	/// <summary>Advances; returns how much of the time it used.</summary>
	internal double Advance(double delta) {
		if (IsDone) return 0;
		double before = Elapsed;
		Elapsed += delta;
		if (Elapsed < Delay) return delta;
		bool done = Apply(Elapsed - Delay);
		if (!done) return delta;
		IsDone = true;
		EmitSignal("finished");
		return Math.Max(0, Delay + Length - before);
	}

	internal virtual void Reset() { IsDone = false; Elapsed = 0; }
	protected virtual double Length => 0;
	protected abstract bool Apply(double time);
}

public partial class PropertyTweener : Tweener {
	private readonly GodotObject _target;
	private readonly string _property;
	private readonly string? _sub;
	private readonly Variant _final;
	private readonly double _duration;
	private Variant? _from;
	private Variant _start;
	private bool _captured;
	private bool _relative;

	internal PropertyTweener(GodotObject target, string property, Variant final, double duration) {
		_target = target;
		int colon = property.IndexOf(':');
		_property = colon < 0 ? property : property[..colon];
		_sub = colon < 0 ? null : property[(colon + 1)..];
		_final = final;
		_duration = duration;
	}

	public PropertyTweener SetDelay(double delay) { Delay = delay; return this; }
	public PropertyTweener SetEase(Tween.EaseType ease) => this;
	public PropertyTweener SetTrans(Tween.TransitionType trans) => this;
	public PropertyTweener From(Variant value) { _from = value; return this; }
	/// <summary>
	/// This is ignored: the start value is read when the tweener first applies, after its delay.
	/// Godot's FromCurrent takes the value at the moment the tweener is created.
	/// </summary>
	public PropertyTweener FromCurrent() => this;
	public PropertyTweener AsRelative() { _relative = true; return this; }

	protected override double Length => _duration;
	internal override void Reset() { base.Reset(); _captured = false; }

	protected override bool Apply(double time) {
		if (!IsInstanceValid(_target)) return true;
		if (!_captured) {
			_start = _from ?? Read();
			_captured = true;
		}
		double t = _duration <= 0 ? 1 : Math.Clamp(time / _duration, 0, 1);
		var end = _relative ? Add(_start, _final) : _final;
		Write(t >= 1 ? end : Interpolate(_start, end, (float)t));
		return t >= 1;
	}

	private Variant Read() {
		var value = _target.Get(_property);
		return _sub is null ? value : Variant.CreateFrom(Component(value.Obj, _sub));
	}

	private void Write(Variant value) {
		if (_sub is null) { _target.Set(_property, value); return; }
		object? whole = _target.Get(_property).Obj;
		float f = value.AsSingle();
		whole = whole switch {
			Color c => _sub switch { "r" => c with { R = f }, "g" => c with { G = f }, "b" => c with { B = f }, _ => c with { A = f } },
			Vector2 v => _sub == "x" ? v with { X = f } : v with { Y = f },
			Vector3 v => _sub switch { "x" => v with { X = f }, "y" => v with { Y = f }, _ => v with { Z = f } },
			_ => whole,
		};
		_target.Set(_property, Variant.CreateFrom(whole));
	}

	private static float Component(object? whole, string sub) => whole switch {
		Color c => sub switch { "r" => c.R, "g" => c.G, "b" => c.B, _ => c.A },
		Vector2 v => sub == "x" ? v.X : v.Y,
		Vector3 v => sub switch { "x" => v.X, "y" => v.Y, _ => v.Z },
		_ => 0f,
	};

	internal static Variant Interpolate(Variant a, Variant b, float t) => (a.Obj, b.Obj) switch {
		(Vector2 x, Vector2 y) => x.Lerp(y, t),
		(Vector3 x, Vector3 y) => x.Lerp(y, t),
		(Color x, Color y) => x.Lerp(y, t),
		(int x, _) => (int)Math.Round(x + (b.AsSingle() - x) * t),
		(double x, _) => x + (b.AsDouble() - x) * t,
		(null, _) => b,
		_ => a.AsSingle() + (b.AsSingle() - a.AsSingle()) * t,
	};

	private static Variant Add(Variant a, Variant b) => (a.Obj, b.Obj) switch {
		(Vector2 x, Vector2 y) => x + y,
		(Vector3 x, Vector3 y) => x + y,
		_ => a.AsSingle() + b.AsSingle(),
	};
}

public partial class CallbackTweener : Tweener {
	private readonly Callable _callback;
	internal CallbackTweener(Callable callback) => _callback = callback;
	public CallbackTweener SetDelay(double delay) { Delay = delay; return this; }
	protected override bool Apply(double time) { _callback.Call(); return true; }
}

public partial class IntervalTweener : Tweener {
	private readonly double _time;
	internal IntervalTweener(double time) => _time = time;
	protected override double Length => _time;
	protected override bool Apply(double time) => time >= _time;
}

public partial class MethodTweener : Tweener {
	private readonly Callable _method;
	private readonly Variant _from;
	private readonly Variant _to;
	private readonly double _duration;

	internal MethodTweener(Callable method, Variant from, Variant to, double duration) {
		_method = method;
		_from = from;
		_to = to;
		_duration = duration;
	}

	public MethodTweener SetDelay(double delay) { Delay = delay; return this; }
	public MethodTweener SetEase(Tween.EaseType ease) => this;
	public MethodTweener SetTrans(Tween.TransitionType trans) => this;
	protected override double Length => _duration;

	protected override bool Apply(double time) {
		double t = _duration <= 0 ? 1 : Math.Clamp(time / _duration, 0, 1);
		_method.Call(t >= 1 ? _to : PropertyTweener.Interpolate(_from, _to, (float)t));
		return t >= 1;
	}
}
