// Stand-in for the Godot engine's C# API: input events, the InputMap of actions and the Input
// singleton's action state. Events handed to Input.ParseInputEvent update the state and are
// dispatched through the tree's root viewport.
namespace Godot;

public partial class InputEvent : Resource {
	public const int DeviceIdEmulation = -1;
	public int Device { get; set; }

	public virtual bool IsPressed() => false;
	public virtual bool IsEcho() => false;
	public bool IsReleased() => !IsPressed() && !IsEcho() && CanBePressed;
	internal virtual bool CanBePressed => false;
	public virtual string AsText() => GetType().Name;

	/// <summary>Whether this event is one of the action's bound events.</summary>
	public bool IsAction(StringName action, bool exactMatch = false) => InputMap.EventIsAction(this, action, exactMatch);

	public bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false) =>
		IsAction(action, exactMatch) && IsPressed() && (allowEcho || !IsEcho());

	public bool IsActionReleased(StringName action, bool exactMatch = false) =>
		IsAction(action, exactMatch) && CanBePressed && !IsPressed();

	/// <summary>
	/// Gives only 1 or 0 in this stub; Godot returns the analog strength, such as a joystick axis
	/// value past the action's deadzone.
	/// </summary>
	public float GetActionStrength(StringName action, bool exactMatch = false) =>
		IsActionPressed(action, true, exactMatch) ? 1f : 0f;

	/// <summary>Whether the two events are the same binding (key, button).</summary>
	public virtual bool IsMatch(InputEvent @event, bool exactMatch = true) => false;
}

public partial class InputEventFromWindow : InputEvent {
	public long WindowId { get; set; }
}

public partial class InputEventWithModifiers : InputEventFromWindow {
	public bool ShiftPressed { get; set; }
	public bool CtrlPressed { get; set; }
	public bool AltPressed { get; set; }
	public bool MetaPressed { get; set; }
	public bool CommandOrControlAutoremap { get; set; }

	public KeyModifierMask GetModifiersMask() =>
		(ShiftPressed ? KeyModifierMask.MaskShift : 0) | (CtrlPressed ? KeyModifierMask.MaskCtrl : 0)
		| (AltPressed ? KeyModifierMask.MaskAlt : 0) | (MetaPressed ? KeyModifierMask.MaskMeta : 0);

	internal bool SameModifiers(InputEventWithModifiers other) =>
		ShiftPressed == other.ShiftPressed && CtrlPressed == other.CtrlPressed && AltPressed == other.AltPressed && MetaPressed == other.MetaPressed;
}

public partial class InputEventKey : InputEventWithModifiers {
	public bool Pressed { get; set; }
	public bool Echo { get; set; }
	public Key Keycode { get; set; }
	public Key PhysicalKeycode { get; set; }
	public Key KeyLabel { get; set; }
	public long Unicode { get; set; }
	public KeyLocation Location { get; set; }

	public override bool IsPressed() => Pressed;
	public override bool IsEcho() => Echo;
	internal override bool CanBePressed => true;

	public Key GetKeycodeWithModifiers() => Keycode | (Key)GetModifiersMask();
	public Key GetPhysicalKeycodeWithModifiers() => PhysicalKeycode | (Key)GetModifiersMask();

	public string AsTextKeycode() => OS.GetKeycodeString(Keycode);
	public string AsTextPhysicalKeycode() => OS.GetKeycodeString(PhysicalKeycode);
	/// <summary>
	/// Only the key name, whereas Godot's text also names held modifiers.
	/// </summary>
	public override string AsText() => OS.GetKeycodeString(Keycode != Key.None ? Keycode : PhysicalKeycode);

	public override bool IsMatch(InputEvent @event, bool exactMatch = true) {
		if (@event is not InputEventKey other) return false;
		bool keyMatch = Keycode != Key.None
			? Keycode == other.Keycode || (other.Keycode == Key.None && Keycode == other.PhysicalKeycode)
			: PhysicalKeycode != Key.None
				? PhysicalKeycode == other.PhysicalKeycode || (other.PhysicalKeycode == Key.None && PhysicalKeycode == other.Keycode)
				: KeyLabel != Key.None && KeyLabel == other.KeyLabel;
		return keyMatch && (!exactMatch || SameModifiers(other));
	}
}

public partial class InputEventMouse : InputEventWithModifiers {
	public MouseButtonMask ButtonMask { get; set; }
	public Vector2 Position { get; set; }
	public Vector2 GlobalPosition { get; set; }
}

public partial class InputEventMouseButton : InputEventMouse {
	public MouseButton ButtonIndex { get; set; }
	public bool Pressed { get; set; }
	public bool DoubleClick { get; set; }
	public bool Canceled { get; set; }
	public float Factor { get; set; } = 1f;

	public override bool IsPressed() => Pressed;
	internal override bool CanBePressed => true;
	public override string AsText() => ButtonIndex switch {
		MouseButton.Left => "Left Mouse Button",
		MouseButton.Right => "Right Mouse Button",
		MouseButton.Middle => "Middle Mouse Button",
		MouseButton.WheelUp => "Mouse Wheel Up",
		MouseButton.WheelDown => "Mouse Wheel Down",
		MouseButton.WheelLeft => "Mouse Wheel Left",
		MouseButton.WheelRight => "Mouse Wheel Right",
		MouseButton.Xbutton1 => "Mouse Thumb Button 1",
		MouseButton.Xbutton2 => "Mouse Thumb Button 2",
		_ => $"Mouse Button {(int)ButtonIndex}",
	};

	public override bool IsMatch(InputEvent @event, bool exactMatch = true) =>
		@event is InputEventMouseButton other && other.ButtonIndex == ButtonIndex && (!exactMatch || SameModifiers(other));
}

public partial class InputEventMouseMotion : InputEventMouse {
	public Vector2 Relative { get; set; }
	public Vector2 ScreenRelative { get; set; }
	public Vector2 Velocity { get; set; }
	public float Pressure { get; set; }
}

public partial class InputEventJoypadButton : InputEvent {
	public JoyButton ButtonIndex { get; set; }
	public bool Pressed { get; set; }
	public override bool IsPressed() => Pressed;
	internal override bool CanBePressed => true;
	public override bool IsMatch(InputEvent @event, bool exactMatch = true) =>
		@event is InputEventJoypadButton other && other.ButtonIndex == ButtonIndex;
}

public partial class InputEventJoypadMotion : InputEvent {
	/// <summary>
	/// This type has no IsMatch override, so a joypad axis never triggers an action here, unlike
	/// Godot, which matches it by axis and direction.
	/// </summary>
	public JoyAxis Axis { get; set; }
	public float AxisValue { get; set; }
}

public partial class InputEventAction : InputEvent {
	public StringName Action { get; set; } = new();
	public bool Pressed { get; set; }
	public float Strength { get; set; } = 1f;
	public override bool IsPressed() => Pressed;
	internal override bool CanBePressed => true;
	public override bool IsMatch(InputEvent @event, bool exactMatch = true) =>
		@event is InputEventAction other && other.Action == Action;
}

/// <summary>The project's actions and the events bound to each.</summary>
public static partial class InputMap {
	private sealed class ActionEntry {
		/// <summary>
		/// Stored and returned but never applied when events are matched, unlike Godot, where it
		/// sets the threshold for analog input.
		/// </summary>
		public float Deadzone = 0.5f;
		public readonly List<InputEvent> Events = new();
	}

	private static readonly Dictionary<string, ActionEntry> Actions = new();

	public static bool HasAction(StringName action) => Actions.ContainsKey(action.ToString());
	public static void AddAction(StringName action, float deadzone = 0.5f) => Actions.TryAdd(action.ToString(), new ActionEntry { Deadzone = deadzone });
	public static void EraseAction(StringName action) => Actions.Remove(action.ToString());
	public static Collections.Array<StringName> GetActions() => new(Actions.Keys.Select(k => new StringName(k)));

	public static void ActionAddEvent(StringName action, InputEvent @event) {
		var entry = Get(action);
		if (!entry.Events.Any(e => e.IsMatch(@event, true) && @event.IsMatch(e, true))) entry.Events.Add(@event);
	}

	public static void ActionEraseEvent(StringName action, InputEvent @event) =>
		Get(action).Events.RemoveAll(e => e == @event || (e.IsMatch(@event, true) && @event.IsMatch(e, true)));

	public static void ActionEraseEvents(StringName action) => Get(action).Events.Clear();

	public static Collections.Array<InputEvent> ActionGetEvents(StringName action) => new(Get(action).Events);

	public static bool ActionHasEvent(StringName action, InputEvent @event) => Get(action).Events.Any(e => e.IsMatch(@event, true));

	public static float ActionGetDeadzone(StringName action) => Get(action).Deadzone;
	public static void ActionSetDeadzone(StringName action, float deadzone) => Get(action).Deadzone = deadzone;

	public static bool EventIsAction(InputEvent @event, StringName action, bool exactMatch = false) {
		if (@event is InputEventAction a) return a.Action == action;
		return Actions.TryGetValue(action.ToString(), out var entry) && entry.Events.Any(e => e.IsMatch(@event, exactMatch));
	}

	internal static IEnumerable<string> ActionsMatching(InputEvent @event) =>
		Actions.Where(kv => @event is InputEventAction a ? a.Action.ToString() == kv.Key : kv.Value.Events.Any(e => e.IsMatch(@event, false)))
			.Select(kv => kv.Key).ToList();

	/// <summary>
	/// Empty in this stub; Godot fills the map from the project's input settings, so here actions
	/// exist only once code adds them.
	/// </summary>
	public static void LoadFromProjectSettings() { }

	private static ActionEntry Get(StringName action) =>
		Actions.TryGetValue(action.ToString(), out var entry) ? entry : throw new KeyNotFoundException($"The InputMap action \"{action}\" doesn't exist.");
}

/// <summary>The input singleton: action and key state fed by ParseInputEvent.</summary>
public static partial class Input {
	public enum MouseModeEnum { Visible, Hidden, Captured, Confined, ConfinedHidden }
	public enum CursorShape { Arrow, Ibeam, PointingHand, Cross, Wait, Busy, Drag, CanDrop, Forbidden, Vsize, Hsize, Bdiagsize, Fdiagsize, Move, Vsplit, Hsplit, Help }

	private sealed class ActionState {
		public bool Pressed;
		public float Strength;
		public ulong PressedFrame = ulong.MaxValue;
		public ulong ReleasedFrame = ulong.MaxValue;
	}

	private static readonly Dictionary<string, ActionState> States = new();
	private static readonly HashSet<Key> KeysDown = new();
	private static readonly HashSet<Key> PhysicalKeysDown = new();
	private static readonly HashSet<MouseButton> ButtonsDown = new();
	private static ulong _frame;

	public static MouseModeEnum MouseMode { get; set; }
	public static bool UseAccumulatedInput { get; set; } = true;

	internal static void BeginFrame(ulong frame) => _frame = frame;

	/// <summary>Feeds an event as the OS would: updates the action state, then dispatches it.</summary>
	public static void ParseInputEvent(InputEvent @event) {
		Track(@event);
		SceneTree.Current?.Root.PushInput(@event);
	}

	private static void Track(InputEvent @event) {
		switch (@event) {
			case InputEventKey k when !k.Echo:
				if (k.Pressed) { KeysDown.Add(k.Keycode); PhysicalKeysDown.Add(k.PhysicalKeycode); }
				else { KeysDown.Remove(k.Keycode); PhysicalKeysDown.Remove(k.PhysicalKeycode); }
				break;
			case InputEventMouseButton b:
				if (b.Pressed) ButtonsDown.Add(b.ButtonIndex); else ButtonsDown.Remove(b.ButtonIndex);
				break;
		}
		if (@event.IsEcho()) return;
		foreach (var action in InputMap.ActionsMatching(@event)) {
			if (@event.IsPressed()) ActionPress(action, @event is InputEventAction a ? a.Strength : 1f);
			else ActionRelease(action);
		}
	}

	public static void ActionPress(StringName action, float strength = 1f) {
		var state = State(action);
		if (!state.Pressed) state.PressedFrame = _frame + 1;
		state.Pressed = true;
		state.Strength = strength;
	}

	public static void ActionRelease(StringName action) {
		var state = State(action);
		if (state.Pressed) state.ReleasedFrame = _frame + 1;
		state.Pressed = false;
		state.Strength = 0;
	}

	private static ActionState State(StringName action) {
		string key = action.ToString();
		return States.TryGetValue(key, out var s) ? s : States[key] = new ActionState();
	}

	/// <summary>
	/// exactMatch is ignored by these queries; in Godot it limits the check to events bound
	/// exactly, modifiers included.
	/// </summary>
	public static bool IsActionPressed(StringName action, bool exactMatch = false) => States.TryGetValue(action.ToString(), out var s) && s.Pressed;
	public static bool IsActionJustPressed(StringName action, bool exactMatch = false) =>
		States.TryGetValue(action.ToString(), out var s) && s.Pressed && (s.PressedFrame == _frame || s.PressedFrame == _frame + 1);
	public static bool IsActionJustReleased(StringName action, bool exactMatch = false) =>
		States.TryGetValue(action.ToString(), out var s) && !s.Pressed && (s.ReleasedFrame == _frame || s.ReleasedFrame == _frame + 1);
	public static float GetActionStrength(StringName action, bool exactMatch = false) => States.TryGetValue(action.ToString(), out var s) ? s.Strength : 0f;
	public static float GetActionRawStrength(StringName action, bool exactMatch = false) => GetActionStrength(action, exactMatch);
	public static float GetAxis(StringName negativeAction, StringName positiveAction) => GetActionStrength(positiveAction) - GetActionStrength(negativeAction);

	/// <summary>
	/// deadzone is ignored here; Godot, given -1, uses the average of the four actions' deadzones
	/// and returns zero for shorter vectors.
	/// </summary>
	public static Vector2 GetVector(StringName negativeX, StringName positiveX, StringName negativeY, StringName positiveY, float deadzone = -1f) {
		var v = new Vector2(GetAxis(negativeX, positiveX), GetAxis(negativeY, positiveY));
		return v.LengthSquared() > 1f ? v.Normalized() : v;
	}

	public static bool IsKeyPressed(Key keycode) => KeysDown.Contains(keycode);
	public static bool IsPhysicalKeyPressed(Key keycode) => PhysicalKeysDown.Contains(keycode);
	public static bool IsMouseButtonPressed(MouseButton button) => ButtonsDown.Contains(button);
	public static bool IsAnythingPressed() => KeysDown.Count > 0 || ButtonsDown.Count > 0 || States.Values.Any(s => s.Pressed);
	/// <summary>
	/// These cursor and mouse calls do nothing in this stub, and GetLastMouseVelocity always gives
	/// zero, unlike Godot's OS-backed ones.
	/// </summary>
	public static void SetCustomMouseCursor(Resource? image, CursorShape shape = CursorShape.Arrow, Vector2? hotspot = null) { }
	public static void SetDefaultCursorShape(CursorShape shape = CursorShape.Arrow) { }
	public static void WarpMouse(Vector2 position) { }
	public static Vector2 GetLastMouseVelocity() => Vector2.Zero;
	public static void FlushBufferedEvents() { }

	/// <summary>Releases every action and key (as when the window loses focus).</summary>
	public static void ReleaseAll() {
		States.Clear();
		KeysDown.Clear();
		PhysicalKeysDown.Clear();
		ButtonsDown.Clear();
	}
}
