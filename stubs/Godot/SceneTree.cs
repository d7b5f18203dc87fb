// Stand-in for the Godot engine's C# API: the main loop (SceneTree), the root Window and
// viewports, and the frame step the host drives.
namespace Godot;

public partial class MainLoop : GodotObject { }

public partial class SceneTree : MainLoop {
	private static readonly Queue<Action> DeferredCalls = new();
	private static readonly List<Node> DeleteQueue = new();
	private readonly List<SceneTreeTimer> _timers = new();
	private readonly List<Tween> _tweens = new();

	/// <summary>The tree the host runs; deferred calls and frees made before it exists wait for it.</summary>
	public static SceneTree? Current { get; private set; }

	public SceneTree() {
		Current = this;
		Root = new Window { Size = new Vector2I(1152, 648) };
		Root.Name = "root";
		Root.EnterTree(this);
	}

	public Window Root { get; }
	public bool Paused { get; set; }
	public Node? CurrentScene { get; set; }
	public ulong FrameCount { get; private set; }
	public bool QuitRequested { get; private set; }
	public int ExitCode { get; private set; }

	public event Action? ProcessFrame;
	public event Action? PhysicsFrame;

	public void Quit(int exitCode = 0) {
		if (QuitRequested) return;
		QuitRequested = true;
		ExitCode = exitCode;
	}

	public Godot.Collections.Array<Node> GetNodesInGroup(StringName group) => new(AllNodes().Where(n => n.IsInGroup(group)));
	public Node? GetFirstNodeInGroup(StringName group) => AllNodes().FirstOrDefault(n => n.IsInGroup(group));
	public int GetNodeCountInGroup(StringName group) => AllNodes().Count(n => n.IsInGroup(group));

	public void CallGroup(StringName group, StringName method, params Variant[] args) {
		foreach (var node in GetNodesInGroup(group)) if (node.HasMethod(method)) node.Call(method, args);
	}

	/// <summary>
	/// CreateTimer uses only timeSec and processAlways. Every timer counts down by the raw delta in
	/// the process part of Step, whereas Godot can tick a timer in physics frames or ignore the
	/// time scale.
	/// </summary>
	public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false) {
		var timer = new SceneTreeTimer { TimeLeft = timeSec, ProcessAlways = processAlways };
		_timers.Add(timer);
		return timer;
	}

	public Tween CreateTween() => CreateTween(null);

	internal Tween CreateTween(Node? boundNode) {
		var tween = new Tween(boundNode);
		_tweens.Add(tween);
		return tween;
	}

	public Godot.Collections.Array<Tween> GetProcessedTweens() => new(_tweens);

	/// <summary>
	/// The new scene joins the tree at once, and the old one stays until the frame's deletes run.
	/// In Godot the new scene is only added at the end of the frame.
	/// </summary>
	public Error ChangeSceneToPacked(PackedScene packed) {
		var scene = packed.Instantiate();
		if (CurrentScene is not null) { CurrentScene.QueueFree(); }
		Root.AddChild(scene);
		CurrentScene = scene;
		return Error.Ok;
	}

	public Error ChangeSceneToFile(string path) {
		var packed = ResourceLoader.Load<PackedScene>(path);
		return packed is null ? Error.CantOpen : ChangeSceneToPacked(packed);
	}

	internal static void Deferred(Action action) {
		lock (DeferredCalls) DeferredCalls.Enqueue(action);
	}

	internal static void QueueDelete(Node node) {
		lock (DeleteQueue) DeleteQueue.Add(node);
	}

	internal void OnNodeExited(Node node) {
		if (CurrentScene == node) CurrentScene = null;
	}

	internal IEnumerable<Node> AllNodes() {
		var all = new List<Node>();
		Root.CollectTreeOrder(all);
		return all;
	}

	/// <summary>One frame: timers, physics step, process step, tweens, deferred calls, frees.</summary>
	public void Step(double delta) {
		FrameCount++;
		Input.BeginFrame(FrameCount);
		var nodes = AllNodes().OrderBy(n => n.ProcessPriority).ToList();

		foreach (var node in nodes) {
			if (node.Tree != this || !node.CanProcess()) continue;
			if (node.IsPhysicsProcessing()) node._PhysicsProcess(delta);
		}
		PhysicsFrame?.Invoke();
		FlushDeferred();

		foreach (var timer in _timers.ToArray()) {
			if (Paused && !timer.ProcessAlways) continue;
			timer.TimeLeft -= delta;
			if (timer.TimeLeft <= 0) {
				_timers.Remove(timer);
				timer.EmitSignal("timeout");
			}
		}
		foreach (var node in nodes) {
			if (node.Tree != this || !node.CanProcess()) continue;
			if (node is IInternalProcess ip) ip.InternalProcess(delta);
			if (node.Tree == this && node.IsProcessing()) node._Process(delta);
		}
		foreach (var tween in _tweens.ToArray()) {
			if (!tween.Advance(delta, Paused)) _tweens.Remove(tween);
		}
		ProcessFrame?.Invoke();
		FlushDeferred();
		FlushDeletes();
	}

	/// <summary>Runs queued deferred calls, including those they queue, up to a bound per frame.</summary>
	public static void FlushDeferred() {
		for (int guard = 0; guard < 100_000; guard++) {
			Action? next;
			lock (DeferredCalls) {
				if (DeferredCalls.Count == 0) return;
				next = DeferredCalls.Dequeue();
			}
			next();
		}
	}

	public static void FlushDeletes() {
		Node[] doomed;
		lock (DeleteQueue) {
			doomed = DeleteQueue.ToArray();
			DeleteQueue.Clear();
		}
		foreach (var node in doomed) node.Free();
	}
}

/// <summary>A one-shot timer of the tree; emits "timeout" once.</summary>
public partial class SceneTreeTimer : RefCounted {
	public double TimeLeft { get; set; }
	internal bool ProcessAlways { get; set; }

	public event Action Timeout { add => AddHandler("timeout", value); remove => RemoveHandler("timeout", value); }
}

/// <summary>A node that counts down while it processes and emits "timeout".</summary>
public partial class Timer : Node, IInternalProcess {
	public enum TimerProcessCallback { Physics, Idle }

	public double WaitTime { get; set; } = 1.0;
	public bool OneShot { get; set; }
	public bool Autostart { get; set; }
	public bool Paused { get; set; }
	public double TimeLeft { get; private set; }
	public TimerProcessCallback ProcessCallback { get; set; } = TimerProcessCallback.Idle;
	private bool _running;

	public event Action Timeout { add => AddHandler("timeout", value); remove => RemoveHandler("timeout", value); }

	public override void _Notification(int what) {
		if (what == NotificationReady && Autostart) Start();
	}

	public void Start(double timeSec = -1) {
		if (timeSec > 0) WaitTime = timeSec;
		TimeLeft = WaitTime;
		_running = true;
	}

	public void Stop() {
		_running = false;
		TimeLeft = 0;
	}

	public bool IsStopped() => !_running;

	/// <summary>
	/// This timer counts down in the process step whatever ProcessCallback says. In Godot a Physics
	/// timer ticks in physics frames.
	/// </summary>
	void IInternalProcess.InternalProcess(double delta) {
		if (!_running || Paused) return;
		TimeLeft -= delta;
		if (TimeLeft > 0) return;
		if (OneShot) Stop();
		else TimeLeft += WaitTime;
		EmitSignal("timeout");
	}
}

/// <summary>A render target: the root Window or a SubViewport. Input handed in is dispatched here.</summary>
public partial class Viewport : Node {
	private bool _inputHandled;
	private World3D? _world3D;

	public bool OwnWorld3D { get; set; }
	public bool Disable3D { get; set; }
	public bool TransparentBg { get; set; }
	public bool HandleInputLocally { get; set; } = true;
	public bool GuiDisableInput { get; set; }
	public Control? FocusOwner { get; internal set; }
	public Vector2 MousePosition { get; set; }

	public event Action SizeChanged { add => AddHandler("size_changed", value); remove => RemoveHandler("size_changed", value); }

	public World3D World3D {
		get => _world3D ??= new World3D();
		set => _world3D = value;
	}

	/// <summary>The 3D world this viewport renders: its own, or the nearest ancestor viewport's.</summary>
	public World3D FindWorld3D() {
		if (_world3D is not null || OwnWorld3D) return World3D;
		for (var n = GetParent(); n is not null; n = n.GetParent()) if (n is Viewport v) return v.FindWorld3D();
		return World3D;
	}

	internal virtual Vector2I ViewportSize => new(1152, 648);

	public Rect2 GetVisibleRect() => new(Vector2.Zero, new Vector2(ViewportSize.X, ViewportSize.Y));
	public Vector2 GetMousePosition() => MousePosition;
	public void WarpMouse(Vector2 position) => MousePosition = position;
	public Control? GuiGetFocusOwner() => FocusOwner is { } f && IsInstanceValid(f) && f.IsInsideTree() ? f : null;
	public void GuiReleaseFocus() => FocusOwner = null;
	public void SetInputAsHandled() => _inputHandled = true;
	public bool IsInputHandled() => _inputHandled;
	public Camera3D? GetCamera3D() => FindCurrent<Camera3D>(this);
	/// <summary>
	/// This is always null here. Godot returns the viewport's current Camera2D.
	/// </summary>
	public Camera2D? GetCamera2D() => null;
	/// <summary>
	/// Each call returns a new empty texture that is not tied to this viewport. Godot's texture
	/// shows what the viewport renders.
	/// </summary>
	public ViewportTexture GetTexture() => new();

	private static T? FindCurrent<T>(Node root) where T : Camera3D {
		foreach (var child in root.GetChildren()) {
			if (child is Viewport) continue;
			if (child is T cam && cam.Current) return cam;
			if (FindCurrent<T>(child) is { } found) return found;
		}
		return null;
	}

	internal void NotifySizeChanged() => EmitSignal("size_changed");

	/// <summary>Dispatches an input event: _Input in reverse tree order, the focused control's
	/// gui input, then _ShortcutInput, _UnhandledKeyInput and _UnhandledInput, stopping once handled.</summary>
	public void PushInput(InputEvent @event, bool inLocalCoords = false) {
		_inputHandled = false;
		if (@event is InputEventMouse mouse) MousePosition = mouse.Position;
		var order = new List<Node>();
		CollectInputOrder(this, order);
		order.Reverse();
		foreach (var node in order) {
			if (_inputHandled) return;
			if (node.IsInsideTree() && node.CanProcess() && node.IsProcessingInput()) node._Input(@event);
		}
		if (_inputHandled) return;
		if (@event is InputEventMouse mouseEvent) {
			if (!GuiDisableInput && Control.RouteMouseEvent(this, mouseEvent)) _inputHandled = true;
		} else if (GuiGetFocusOwner() is { } focus && focus.IsVisibleInTree()) {
			for (Node? n = focus; n is Control c && !_inputHandled; n = n.GetParent()) {
				c.DispatchGuiInput(@event);
				if (c.InputAccepted) { c.InputAccepted = false; _inputHandled = true; }
			}
		}
		// The shortcut, unhandled-key and unhandled calls are made node by node in a single pass.
		// Godot runs each of these phases over the whole tree before the next one starts.
		foreach (var node in order) {
			if (_inputHandled) return;
			if (!node.IsInsideTree() || !node.CanProcess()) continue;
			node._ShortcutInput(@event);
			if (!_inputHandled && @event is InputEventKey) node._UnhandledKeyInput(@event);
			if (!_inputHandled && node.IsProcessingUnhandledInput()) node._UnhandledInput(@event);
		}
	}

	private static void CollectInputOrder(Node node, List<Node> into) {
		foreach (var child in node.GetChildren()) {
			into.Add(child);
			if (child is SubViewport) continue;
			CollectInputOrder(child, into);
		}
	}
}

/// <summary>A window; the tree's root is one.</summary>
public partial class Window : Viewport {
	private Vector2I _size = new(1152, 648);

	public enum ModeEnum { Windowed, Minimized, Maximized, Fullscreen, ExclusiveFullscreen }
	public enum ContentScaleModeEnum { Disabled, CanvasItems, Viewport }
	public enum ContentScaleAspectEnum { Ignore, Keep, KeepWidth, KeepHeight, Expand }

	public Vector2I Size {
		get => _size;
		set {
			if (_size == value) return;
			_size = value;
			NotifySizeChanged();
		}
	}
	public Vector2I MinSize { get; set; }
	public Vector2I MaxSize { get; set; }
	public Vector2I Position { get; set; }
	public ModeEnum Mode { get; set; }
	public string Title { get; set; } = string.Empty;
	public bool Visible { get; set; } = true;
	public bool Borderless { get; set; }
	public bool Unresizable { get; set; }
	public float ContentScaleFactor { get; set; } = 1f;
	public Vector2I ContentScaleSize { get; set; }
	public ContentScaleModeEnum ContentScaleMode { get; set; }
	public ContentScaleAspectEnum ContentScaleAspect { get; set; }
	internal override Vector2I ViewportSize => _size;

	public event Action CloseRequested { add => AddHandler("close_requested", value); remove => RemoveHandler("close_requested", value); }

	public void Show() => Visible = true;
	public void Hide() => Visible = false;
}

/// <summary>An offscreen viewport (its own 3D world when asked).</summary>
public partial class SubViewport : Viewport {
	public enum UpdateMode { Disabled, Once, WhenVisible, WhenParentVisible, Always }
	public enum ClearMode { Always, Never, Once }

	/// <summary>
	/// Setting this does not emit size_changed, unlike Window.Size here and unlike a SubViewport
	/// resize in Godot.
	/// </summary>
	public Vector2I Size { get; set; } = new(512, 512);
	public UpdateMode RenderTargetUpdateMode { get; set; } = UpdateMode.WhenVisible;
	public ClearMode RenderTargetClearMode { get; set; }
	internal override Vector2I ViewportSize => Size;
}

public partial class ViewportTexture : Texture2D { }
