// Stand-in for the Godot engine's C# API: Control (anchors, offsets, layout presets, minimum
// sizes, focus, theme overrides, gui input) and the containers that lay their children out.
// Layout is plain and real: a control's rect comes from its anchors and offsets in its parent's
// rect (or the viewport's), grown to its combined minimum size; containers place their children
// at the end of the frame in which something changed. Text sizes are estimates (see Font).
namespace Godot;

public partial class Control : CanvasItem {
	public enum LayoutPreset { TopLeft, TopRight, BottomLeft, BottomRight, CenterLeft, CenterTop, CenterRight, CenterBottom, Center, LeftWide, TopWide, RightWide, BottomWide, VcenterWide, HcenterWide, FullRect }
	public enum LayoutPresetMode { Minsize, KeepWidth, KeepHeight, KeepSize }
	[Flags] public enum SizeFlags { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }
	public enum MouseFilterEnum { Stop, Pass, Ignore }
	public enum FocusModeEnum { None, Click, All }
	public enum CursorShape { Arrow, Ibeam, PointingHand, Cross, Wait, Busy, Drag, CanDrop, Forbidden, Vsize, Hsize, Bdiagsize, Fdiagsize, Move, Vsplit, Hsplit, Help }
	public enum GrowDirection { Begin, End, Both }
	public enum Anchor { Begin, End }
	public enum LayoutDirectionEnum { Inherited, ApplicationLocale, Ltr, Rtl, SystemLocale }
	public enum TextDirection { Auto, Ltr, Rtl, Inherited }

	public const long NotificationResized = 40;
	public const long NotificationMouseEnter = 41;
	public const long NotificationMouseExit = 42;
	public const long NotificationFocusEnter = 43;
	public const long NotificationFocusExit = 44;
	public const long NotificationThemeChanged = 45;
	public const long NotificationScrollBegin = 47;
	public const long NotificationScrollEnd = 48;
	public const long NotificationLayoutDirectionChanged = 49;

	public delegate void GuiInputEventHandler(InputEvent @event);

	private readonly float[] _anchors = new float[4];
	private readonly float[] _offsets = new float[4];
	private Vector2 _customMinimumSize;
	private Vector2 _posCache, _sizeCache;
	private Vector2 _minCache;
	private bool _minValid;
	private SizeFlags _hFlags = SizeFlags.Fill, _vFlags = SizeFlags.Fill;
	private Theme? _theme;
	private Dictionary<string, Color>? _colorOverrides;
	private Dictionary<string, int>? _constantOverrides;
	private Dictionary<string, int>? _fontSizeOverrides;
	private Dictionary<string, Font>? _fontOverrides;
	private Dictionary<string, Texture2D>? _iconOverrides;
	private Dictionary<string, StyleBox>? _styleboxOverrides;
	private Viewport? _sizeSource;

	public Control() {
		AddHandler("tree_entered", (Action)OnControlEnteredTree);
		AddHandler("tree_exiting", (Action)OnControlExitingTree);
	}

	public event Action Resized { add => AddHandler("resized", value); remove => RemoveHandler("resized", value); }
	public event Action MouseEntered { add => AddHandler("mouse_entered", value); remove => RemoveHandler("mouse_entered", value); }
	public event Action MouseExited { add => AddHandler("mouse_exited", value); remove => RemoveHandler("mouse_exited", value); }
	public event Action FocusEntered { add => AddHandler("focus_entered", value); remove => RemoveHandler("focus_entered", value); }
	public event Action FocusExited { add => AddHandler("focus_exited", value); remove => RemoveHandler("focus_exited", value); }
	public event Action MinimumSizeChanged { add => AddHandler("minimum_size_changed", value); remove => RemoveHandler("minimum_size_changed", value); }
	public event Action SizeFlagsChanged { add => AddHandler("size_flags_changed", value); remove => RemoveHandler("size_flags_changed", value); }
	public event Action ThemeChanged { add => AddHandler("theme_changed", value); remove => RemoveHandler("theme_changed", value); }
	public event GuiInputEventHandler GuiInput { add => AddHandler("gui_input", value); remove => RemoveHandler("gui_input", value); }

	// Plain properties

	public MouseFilterEnum MouseFilter { get; set; } = MouseFilterEnum.Stop;
	public FocusModeEnum FocusMode { get; set; } = FocusModeEnum.None;
	public CursorShape MouseDefaultCursorShape { get; set; }
	/// <summary>
	/// Stored only: RouteMouseEvent stops wheel events at a Stop control like any other event,
	/// unlike Godot, which passes scroll events on to the parent while this is true.
	/// </summary>
	public bool MouseForcePassScrollEvents { get; set; } = true;
	/// <summary>
	/// Clipping is not applied to input here: FindControlAt still hits children outside a clipping
	/// parent's rect, unlike Godot, which skips them.
	/// </summary>
	public bool ClipContents { get; set; }
	public string TooltipText { get; set; } = string.Empty;
	public float Rotation { get; set; }
	public float RotationDegrees { get => Mathf.RadToDeg(Rotation); set => Rotation = Mathf.DegToRad(value); }
	public Vector2 Scale { get; set; } = Vector2.One;
	public Vector2 PivotOffset { get; set; }
	public GrowDirection GrowHorizontal { get; set; } = GrowDirection.End;
	public GrowDirection GrowVertical { get; set; } = GrowDirection.End;
	/// <summary>
	/// Stored only: containers never mirror their layout for right-to-left, unlike Godot, where an
	/// HBoxContainer under RTL places its children from the right.
	/// </summary>
	public LayoutDirectionEnum LayoutDirection { get; set; }
	public StringName ThemeTypeVariation { get; set; } = new();
	public NodePath FocusNeighborLeft { get; set; } = new();
	public NodePath FocusNeighborTop { get; set; } = new();
	public NodePath FocusNeighborRight { get; set; } = new();
	public NodePath FocusNeighborBottom { get; set; } = new();
	public NodePath FocusNext { get; set; } = new();
	public NodePath FocusPrevious { get; set; } = new();

	/// <summary>Set when a gui input handler accepted the event being dispatched.</summary>
	internal bool InputAccepted { get; set; }
	internal bool IsHoveredByMouse { get; set; }

	public SizeFlags SizeFlagsHorizontal {
		get => _hFlags;
		set { if (_hFlags == value) return; _hFlags = value; SizeFlagsUpdated(); }
	}

	public SizeFlags SizeFlagsVertical {
		get => _vFlags;
		set { if (_vFlags == value) return; _vFlags = value; SizeFlagsUpdated(); }
	}

	/// <summary>
	/// Changing the ratio emits nothing and does not re-sort the parent, unlike Godot, which emits
	/// size_flags_changed so the container lays out again; set it before the first sort or call
	/// QueueSort on the parent.
	/// </summary>
	public float SizeFlagsStretchRatio { get; set; } = 1f;

	private void SizeFlagsUpdated() {
		EmitSignal("size_flags_changed");
		if (GetParent() is Container c) c.QueueSort();
	}

	public Theme? Theme {
		get => _theme;
		set { _theme = value; PropagateThemeChanged(this); }
	}

	public Vector2 CustomMinimumSize {
		get => _customMinimumSize;
		set {
			if (_customMinimumSize == value) return;
			_customMinimumSize = value;
			UpdateMinimumSize();
		}
	}

	// Anchors and offsets

	public float AnchorLeft { get => _anchors[0]; set => SetAnchor(Side.Left, value); }
	public float AnchorTop { get => _anchors[1]; set => SetAnchor(Side.Top, value); }
	public float AnchorRight { get => _anchors[2]; set => SetAnchor(Side.Right, value); }
	public float AnchorBottom { get => _anchors[3]; set => SetAnchor(Side.Bottom, value); }
	public float OffsetLeft { get => _offsets[0]; set => SetOffset(Side.Left, value); }
	public float OffsetTop { get => _offsets[1]; set => SetOffset(Side.Top, value); }
	public float OffsetRight { get => _offsets[2]; set => SetOffset(Side.Right, value); }
	public float OffsetBottom { get => _offsets[3]; set => SetOffset(Side.Bottom, value); }

	public float GetAnchor(Side side) => _anchors[(int)side];
	public float GetOffset(Side offset) => _offsets[(int)offset];

	public void SetOffset(Side side, float offset) {
		_offsets[(int)side] = offset;
		UpdateRect();
	}

	/// <summary>Moves one anchor; unless keepOffset, the offset changes so the rect stays where it is.</summary>
	public void SetAnchor(Side side, float anchor, bool keepOffset = false, bool pushOppositeAnchor = true) {
		int s = (int)side, o = (s + 2) % 4;
		float range = side is Side.Left or Side.Right ? ParentAnchorSize().X : ParentAnchorSize().Y;
		float previousPos = _offsets[s] + _anchors[s] * range;
		float previousOppositePos = _offsets[o] + _anchors[o] * range;
		_anchors[s] = anchor;
		bool beginSide = side is Side.Left or Side.Top;
		if ((beginSide && _anchors[s] > _anchors[o]) || (!beginSide && _anchors[s] < _anchors[o])) {
			if (pushOppositeAnchor) _anchors[o] = _anchors[s];
			else _anchors[s] = _anchors[o];
		}
		if (!keepOffset) {
			_offsets[s] = previousPos - _anchors[s] * range;
			if (pushOppositeAnchor) _offsets[o] = previousOppositePos - _anchors[o] * range;
		}
		UpdateRect();
	}

	public void SetAnchorAndOffset(Side side, float anchor, float offset, bool pushOppositeAnchor = false) {
		SetAnchor(side, anchor, false, pushOppositeAnchor);
		SetOffset(side, offset);
	}

	public void SetBegin(Vector2 position) { _offsets[0] = position.X; _offsets[1] = position.Y; UpdateRect(); }
	public void SetEnd(Vector2 position) { _offsets[2] = position.X; _offsets[3] = position.Y; UpdateRect(); }
	public Vector2 GetBegin() => new(_offsets[0], _offsets[1]);
	public Vector2 GetEnd() => new(_offsets[2], _offsets[3]);

	private static (float L, float T, float R, float B) PresetAnchors(LayoutPreset preset) => preset switch {
		LayoutPreset.TopLeft => (0, 0, 0, 0),
		LayoutPreset.TopRight => (1, 0, 1, 0),
		LayoutPreset.BottomLeft => (0, 1, 0, 1),
		LayoutPreset.BottomRight => (1, 1, 1, 1),
		LayoutPreset.CenterLeft => (0, 0.5f, 0, 0.5f),
		LayoutPreset.CenterTop => (0.5f, 0, 0.5f, 0),
		LayoutPreset.CenterRight => (1, 0.5f, 1, 0.5f),
		LayoutPreset.CenterBottom => (0.5f, 1, 0.5f, 1),
		LayoutPreset.Center => (0.5f, 0.5f, 0.5f, 0.5f),
		LayoutPreset.LeftWide => (0, 0, 0, 1),
		LayoutPreset.TopWide => (0, 0, 1, 0),
		LayoutPreset.RightWide => (1, 0, 1, 1),
		LayoutPreset.BottomWide => (0, 1, 1, 1),
		LayoutPreset.VcenterWide => (0.5f, 0, 0.5f, 1),
		LayoutPreset.HcenterWide => (0, 0.5f, 1, 0.5f),
		_ => (0, 0, 1, 1),
	};

	public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false) {
		var (l, t, r, b) = PresetAnchors(preset);
		SetAnchor(Side.Left, l, keepOffsets);
		SetAnchor(Side.Top, t, keepOffsets);
		SetAnchor(Side.Right, r, keepOffsets);
		SetAnchor(Side.Bottom, b, keepOffsets);
	}

	/// <summary>Offsets that place the control at the preset's spot of its parent rect, sized by resizeMode.</summary>
	public void SetOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0) {
		var newSize = Size;
		var min = GetCombinedMinimumSize();
		if (resizeMode is LayoutPresetMode.Minsize or LayoutPresetMode.KeepHeight) newSize.X = min.X;
		if (resizeMode is LayoutPresetMode.Minsize or LayoutPresetMode.KeepWidth) newSize.Y = min.Y;
		var ps = ParentAnchorSize();
		var (l, t, r, b) = PresetAnchors(preset);
		_offsets[0] = BeginOffset(l, ps.X, _anchors[0], newSize.X, margin);
		_offsets[1] = BeginOffset(t, ps.Y, _anchors[1], newSize.Y, margin);
		_offsets[2] = EndOffset(r, ps.X, _anchors[2], newSize.X, margin);
		_offsets[3] = EndOffset(b, ps.Y, _anchors[3], newSize.Y, margin);
		UpdateRect();
	}

	private static float BeginOffset(float spot, float range, float anchor, float size, int margin) => spot switch {
		0f => range * (0f - anchor) + margin,
		0.5f => range * (0.5f - anchor) - size / 2f,
		_ => range * (1f - anchor) - size - margin,
	};

	private static float EndOffset(float spot, float range, float anchor, float size, int margin) => spot switch {
		0f => range * (0f - anchor) + size + margin,
		0.5f => range * (0.5f - anchor) + size / 2f,
		_ => range * (1f - anchor) - margin,
	};

	public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0) {
		SetAnchorsPreset(preset);
		SetOffsetsPreset(preset, resizeMode, margin);
	}

	// Rect

	/// <summary>The rect anchors refer to: the parent control's size, else the viewport's (zero outside the tree).</summary>
	internal Vector2 ParentAnchorSize() {
		if (!IsInsideTree()) return Vector2.Zero;
		if (!TopLevel && GetParent() is Control parent) return parent.Size;
		return GetViewport().GetVisibleRect().Size;
	}

	private Rect2 ComputeRect() {
		var ps = ParentAnchorSize();
		var pos = new Vector2(_anchors[0] * ps.X + _offsets[0], _anchors[1] * ps.Y + _offsets[1]);
		var end = new Vector2(_anchors[2] * ps.X + _offsets[2], _anchors[3] * ps.Y + _offsets[3]);
		var size = end - pos;
		var min = GetCombinedMinimumSize();
		if (size.X < min.X) {
			float diff = min.X - size.X;
			if (GrowHorizontal == GrowDirection.Begin) pos.X -= diff;
			else if (GrowHorizontal == GrowDirection.Both) pos.X -= diff / 2f;
			size.X = min.X;
		}
		if (size.Y < min.Y) {
			float diff = min.Y - size.Y;
			if (GrowVertical == GrowDirection.Begin) pos.Y -= diff;
			else if (GrowVertical == GrowDirection.Both) pos.Y -= diff / 2f;
			size.Y = min.Y;
		}
		return new Rect2(pos, size);
	}

	/// <summary>Sets the offsets so the rect is exactly this one under the current anchors.</summary>
	private void SetRectOffsets(Vector2 position, Vector2 size) {
		var ps = ParentAnchorSize();
		_offsets[0] = position.X - _anchors[0] * ps.X;
		_offsets[1] = position.Y - _anchors[1] * ps.Y;
		_offsets[2] = position.X + size.X - _anchors[2] * ps.X;
		_offsets[3] = position.Y + size.Y - _anchors[3] * ps.Y;
		UpdateRect();
	}

	public Vector2 Position {
		get => _posCache;
		set => SetRectOffsets(value, _sizeCache);
	}

	public Vector2 Size {
		get => _sizeCache;
		set => SetRectOffsets(_posCache, value);
	}

	/// <summary>
	/// keepOffsets is ignored: the offsets always change and the anchors stay, unlike Godot, where
	/// keepOffsets moves the anchors and leaves the offsets as they are.
	/// </summary>
	public void SetPosition(Vector2 position, bool keepOffsets = false) => Position = position;
	public void SetSize(Vector2 size, bool keepOffsets = false) => Size = size;
	public void ResetSize() => Size = Vector2.Zero;
	public Rect2 GetRect() => new(_posCache, _sizeCache);

	/// <summary>
	/// Rotation is not part of this frame, so GlobalPosition, GetGlobalRect, mouse-local positions
	/// and hit testing ignore it, unlike Godot, which rotates the control around PivotOffset.
	/// </summary>
	internal override (Vector2 Origin, Vector2 Scale) GlobalFrame() {
		var (o, s) = ParentFrame();
		var pos = o + Position * s;
		return (pos + (PivotOffset - PivotOffset * Scale) * s, s * Scale);
	}

	public Vector2 GlobalPosition {
		get => GlobalFrame().Origin;
		set {
			var (o, s) = ParentFrame();
			var local = new Vector2(s.X == 0 ? 0 : (value.X - o.X) / s.X, s.Y == 0 ? 0 : (value.Y - o.Y) / s.Y);
			Position = local - (PivotOffset - PivotOffset * Scale);
		}
	}

	/// <summary>
	/// keepOffsets is ignored here as well, unlike Godot.
	/// </summary>
	public void SetGlobalPosition(Vector2 position, bool keepOffsets = false) => GlobalPosition = position;
	public Rect2 GetGlobalRect() { var (o, s) = GlobalFrame(); return new Rect2(o, Size * s); }
	/// <summary>
	/// Gives the viewport position only, unlike Godot, which adds the window's position on the
	/// screen.
	/// </summary>
	public Vector2 GetScreenPosition() => GlobalPosition;
	public Vector2 GetParentAreaSize() => ParentAnchorSize();
	public Control? GetParentControl() => GetParent() as Control;

	/// <summary>Recomputes the cached rect; when the size changed, tells the control (resized) and its children.</summary>
	internal void UpdateRect() {
		var rect = ComputeRect();
		bool moved = rect.Position != _posCache;
		bool resized = rect.Size != _sizeCache;
		_posCache = rect.Position;
		_sizeCache = rect.Size;
		if (!moved && !resized) return;
		if (!IsInsideTree()) return;
		EmitSignal("item_rect_changed");
		if (!resized) return;
		_Notification((int)NotificationResized);
		EmitSignal("resized");
		QueueRedraw();
		if (this is Container c) c.QueueSort();
		foreach (var child in GetChildren()) if (child is Control ctl && !ctl.TopLevel) ctl.UpdateRect();
	}

	private protected override void OnTopLevelChanged() => UpdateRect();

	// Minimum size

	/// <summary>Script override point; the engine class's own minimum comes from BuiltinMinimumSize.</summary>
	public virtual Vector2 _GetMinimumSize() => Vector2.Zero;

	private protected virtual Vector2 BuiltinMinimumSize() => Vector2.Zero;

	public Vector2 GetMinimumSize() {
		var a = BuiltinMinimumSize();
		var b = _GetMinimumSize();
		return new Vector2(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
	}

	/// <summary>The larger of the minimum size and CustomMinimumSize; cached until UpdateMinimumSize.</summary>
	public Vector2 GetCombinedMinimumSize() {
		if (!_minValid) {
			var min = GetMinimumSize();
			_minCache = new Vector2(Math.Max(min.X, _customMinimumSize.X), Math.Max(min.Y, _customMinimumSize.Y));
			_minValid = true;
		}
		return _minCache;
	}

	/// <summary>The minimum size may have changed: re-check the rect and let a parent container re-sort.</summary>
	public void UpdateMinimumSize() {
		_minValid = false;
		UpdateRect();
		// The signal fires at once, inside the call that changed the size, unlike Godot, which
		// emits minimum_size_changed from a deferred update at the end of the frame.
		EmitSignal("minimum_size_changed");
		if (GetParent() is Container c) c.ChildMinimumSizeChanged();
	}

	// Tree and visibility

	private void OnControlEnteredTree() {
		InvalidateMinimumSizes(this);
		if (TopLevel || GetParent() is not Control) {
			_sizeSource = GetViewport();
			_sizeSource.Connect("size_changed", Callable.From(UpdateRect));
		}
		UpdateRect();
		if (GetParent() is Container c) c.QueueSort();
	}

	private void OnControlExitingTree() {
		if (HasFocus()) ReleaseFocus();
		if (_sizeSource is not null) {
			_sizeSource.Disconnect("size_changed", Callable.From(UpdateRect));
			_sizeSource = null;
		}
		if (!TopLevel && GetParent() is Container c) c.ChildLeaving();
	}

	/// <summary>Children may have been added or removed outside the tree: cached minimum sizes below are stale.</summary>
	private static void InvalidateMinimumSizes(Node node) {
		if (node is Control c) c._minValid = false;
		foreach (var child in node.GetChildren()) InvalidateMinimumSizes(child);
	}

	private protected override void VisibilityNotified() {
		if (!IsVisibleInTree() && HasFocus()) ReleaseFocus();
	}

	private protected override void OwnVisibilityChanged() {
		if (!TopLevel && GetParent() is Container c) c.ChildMinimumSizeChanged();
	}

	// Focus (the viewport's FocusOwner)

	public bool HasFocus() => IsInsideTree() && GetViewport().FocusOwner == this;

	public void GrabFocus() {
		if (!IsInsideTree()) {
			GD.PushError("Control.GrabFocus: the control is not inside the tree.");
			return;
		}
		// A control whose FocusMode is None is ignored silently, unlike Godot, which also reports
		// an error.
		if (FocusMode == FocusModeEnum.None) return;
		var viewport = GetViewport();
		var old = viewport.GuiGetFocusOwner();
		if (old == this) return;
		// The new owner is set before the old one is told, so during the old control's
		// focus_exited the viewport already names this control; in Godot the old one is released
		// first and the owner is briefly null.
		viewport.FocusOwner = this;
		old?.FocusLost();
		_Notification((int)NotificationFocusEnter);
		EmitSignal("focus_entered");
		QueueRedraw();
	}

	public void ReleaseFocus() {
		if (!HasFocus()) return;
		GetViewport().FocusOwner = null;
		FocusLost();
	}

	private void FocusLost() {
		_Notification((int)NotificationFocusExit);
		EmitSignal("focus_exited");
		QueueRedraw();
	}

	/// <summary>
	/// Always null here, unlike Godot, which follows the focus neighbours and the tree to find the
	/// next focusable control.
	/// </summary>
	public Control? FindNextValidFocus() => null;
	public Control? FindPrevValidFocus() => null;

	// Gui input

	public virtual void _GuiInput(InputEvent @event) { }
	public virtual bool _HasPoint(Vector2 point) => new Rect2(Vector2.Zero, Size).HasPoint(point);
	public virtual string _GetTooltip(Vector2 atPosition) => TooltipText;

	public void AcceptEvent() => InputAccepted = true;

	/// <summary>Whether the event is one of the engine's built-in ui_* actions; when the project has not
	/// defined the action, the engine's default keys for it count.</summary>
	internal static bool IsUiAction(InputEvent @event, string action) {
		if (InputMap.HasAction(action)) return @event.IsAction(action);
		if (@event is not InputEventKey key) return false;
		var code = key.Keycode != Key.None ? key.Keycode : key.PhysicalKeycode;
		return action switch {
			"ui_accept" => code is Key.Enter or Key.KpEnter or Key.Space,
			"ui_cancel" => code == Key.Escape,
			"ui_left" => code == Key.Left,
			"ui_right" => code == Key.Right,
			"ui_up" => code == Key.Up,
			"ui_down" => code == Key.Down,
			"ui_home" => code == Key.Home,
			"ui_end" => code == Key.End,
			_ => false,
		};
	}

	/// <summary>Hands one event to the control: _GuiInput, then the "gui_input" signal.</summary>
	internal void DispatchGuiInput(InputEvent @event) {
		InputAccepted = false;
		_GuiInput(@event);
		if (!IsFreed) EmitSignal("gui_input", @event);
	}

	internal void NotifyMouseEntered() {
		IsHoveredByMouse = true;
		_Notification((int)NotificationMouseEnter);
		EmitSignal("mouse_entered");
	}

	internal void NotifyMouseExited() {
		IsHoveredByMouse = false;
		_Notification((int)NotificationMouseExit);
		EmitSignal("mouse_exited");
	}

	public string GetTooltip(Vector2? atPosition = null) => _GetTooltip(atPosition ?? Vector2.Zero);
	public CursorShape GetCursorShape(Vector2? position = null) => MouseDefaultCursorShape;
	public void WarpMouse(Vector2 position) { if (IsInsideTree()) GetViewport().WarpMouse(GlobalPosition + position); }

	// Theme

	public void AddThemeColorOverride(StringName name, Color color) { (_colorOverrides ??= new())[name.ToString()] = color; NotifyThemeChanged(); }
	public void AddThemeConstantOverride(StringName name, int constant) { (_constantOverrides ??= new())[name.ToString()] = constant; NotifyThemeChanged(); }
	public void AddThemeFontSizeOverride(StringName name, int fontSize) { (_fontSizeOverrides ??= new())[name.ToString()] = fontSize; NotifyThemeChanged(); }
	public void AddThemeFontOverride(StringName name, Font font) { (_fontOverrides ??= new())[name.ToString()] = font; NotifyThemeChanged(); }
	public void AddThemeIconOverride(StringName name, Texture2D texture) { (_iconOverrides ??= new())[name.ToString()] = texture; NotifyThemeChanged(); }
	public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) { (_styleboxOverrides ??= new())[name.ToString()] = stylebox; NotifyThemeChanged(); }

	public void RemoveThemeColorOverride(StringName name) { _colorOverrides?.Remove(name.ToString()); NotifyThemeChanged(); }
	public void RemoveThemeConstantOverride(StringName name) { _constantOverrides?.Remove(name.ToString()); NotifyThemeChanged(); }
	public void RemoveThemeFontSizeOverride(StringName name) { _fontSizeOverrides?.Remove(name.ToString()); NotifyThemeChanged(); }
	public void RemoveThemeFontOverride(StringName name) { _fontOverrides?.Remove(name.ToString()); NotifyThemeChanged(); }
	public void RemoveThemeIconOverride(StringName name) { _iconOverrides?.Remove(name.ToString()); NotifyThemeChanged(); }
	public void RemoveThemeStyleboxOverride(StringName name) { _styleboxOverrides?.Remove(name.ToString()); NotifyThemeChanged(); }

	public bool HasThemeColorOverride(StringName name) => _colorOverrides?.ContainsKey(name.ToString()) ?? false;
	public bool HasThemeConstantOverride(StringName name) => _constantOverrides?.ContainsKey(name.ToString()) ?? false;
	public bool HasThemeFontSizeOverride(StringName name) => _fontSizeOverrides?.ContainsKey(name.ToString()) ?? false;
	public bool HasThemeFontOverride(StringName name) => _fontOverrides?.ContainsKey(name.ToString()) ?? false;
	public bool HasThemeIconOverride(StringName name) => _iconOverrides?.ContainsKey(name.ToString()) ?? false;
	public bool HasThemeStyleboxOverride(StringName name) => _styleboxOverrides?.ContainsKey(name.ToString()) ?? false;

	public bool HasThemeColor(StringName name, StringName? themeType = null) => HasThemeColorOverride(name) || FindTheme(t => t.HasColor(name, TypeFor(themeType))) is not null;
	public bool HasThemeConstant(StringName name, StringName? themeType = null) => HasThemeConstantOverride(name) || FindTheme(t => t.HasConstant(name, TypeFor(themeType))) is not null;
	public bool HasThemeStylebox(StringName name, StringName? themeType = null) => HasThemeStyleboxOverride(name) || FindTheme(t => t.HasStylebox(name, TypeFor(themeType))) is not null;

	public Color GetThemeColor(StringName name, StringName? themeType = null) {
		if (_colorOverrides is not null && _colorOverrides.TryGetValue(name.ToString(), out var c)) return c;
		var type = TypeFor(themeType);
		if (FindTheme(t => t.HasColor(name, type)) is { } theme) return theme.GetColor(name, type);
		return Theme.DefaultColor(name.ToString());
	}

	public int GetThemeConstant(StringName name, StringName? themeType = null) {
		if (_constantOverrides is not null && _constantOverrides.TryGetValue(name.ToString(), out var v)) return v;
		var type = TypeFor(themeType);
		if (FindTheme(t => t.HasConstant(name, type)) is { } theme) return theme.GetConstant(name, type);
		return Theme.DefaultConstant(name.ToString());
	}

	public int GetThemeFontSize(StringName name, StringName? themeType = null) {
		if (_fontSizeOverrides is not null && _fontSizeOverrides.TryGetValue(name.ToString(), out var v)) return v;
		var type = TypeFor(themeType);
		if (FindTheme(t => t.HasFontSize(name, type)) is { } theme) return theme.GetFontSize(name, type);
		if (FindTheme(t => t.DefaultFontSize > 0) is { } withDefault) return withDefault.DefaultFontSize;
		return Theme.FallbackFontSize;
	}

	public Font GetThemeFont(StringName name, StringName? themeType = null) {
		if (_fontOverrides is not null && _fontOverrides.TryGetValue(name.ToString(), out var f)) return f;
		var type = TypeFor(themeType);
		if (FindTheme(t => t.HasFont(name, type)) is { } theme) return theme.GetFont(name, type);
		return GetThemeDefaultFont();
	}

	public Texture2D GetThemeIcon(StringName name, StringName? themeType = null) {
		if (_iconOverrides is not null && _iconOverrides.TryGetValue(name.ToString(), out var t)) return t;
		var type = TypeFor(themeType);
		if (FindTheme(th => th.HasIcon(name, type)) is { } theme) return theme.GetIcon(name, type);
		return Theme.FallbackIcon;
	}

	public StyleBox GetThemeStylebox(StringName name, StringName? themeType = null) {
		if (_styleboxOverrides is not null && _styleboxOverrides.TryGetValue(name.ToString(), out var s)) return s;
		var type = TypeFor(themeType);
		if (FindTheme(t => t.HasStylebox(name, type)) is { } theme) return theme.GetStylebox(name, type);
		return Theme.FallbackStylebox;
	}

	public Font GetThemeDefaultFont() => FindTheme(t => t.DefaultFont is not null)?.DefaultFont ?? Theme.FallbackFont;
	public int GetThemeDefaultFontSize() => FindTheme(t => t.DefaultFontSize > 0)?.DefaultFontSize ?? Theme.FallbackFontSize;
	/// <summary>
	/// A fixed 1 here, unlike Godot, which takes the base scale from the theme in effect.
	/// </summary>
	public float GetThemeDefaultBaseScale() => 1f;

	/// <summary>
	/// Empty here, so every override added between Begin and End sends its own theme change at
	/// once, unlike Godot, which holds them back and sends one at the end.
	/// </summary>
	public void BeginBulkThemeOverride() { }
	public void EndBulkThemeOverride() { }

	/// <summary>The stylebox's margins if an override or theme gives one, else the class's plain default.</summary>
	private protected Vector2 StyleMinimum(string name, float defaultPadding) {
		if (_styleboxOverrides is not null && _styleboxOverrides.TryGetValue(name, out var s)) return s.GetMinimumSize();
		var type = TypeFor(null);
		if (FindTheme(t => t.HasStylebox(name, type)) is { } theme) return theme.GetStylebox(name, type).GetMinimumSize();
		return new Vector2(defaultPadding * 2, defaultPadding * 2);
	}

	private protected int FontSize(string name = "font_size") => GetThemeFontSize(name);

	/// <summary>
	/// Only this one type name is looked up, unlike Godot, which also tries the type variation's
	/// base type and the engine class's ancestors before falling back.
	/// </summary>
	private string TypeFor(StringName? themeType) {
		if (themeType is not null && !themeType.IsEmpty) return themeType.ToString();
		if (!ThemeTypeVariation.IsEmpty) return ThemeTypeVariation.ToString();
		var t = GetType();
		while (t.Assembly != typeof(Control).Assembly && t.BaseType is not null) t = t.BaseType;
		return t.Name;
	}

	private Theme? FindTheme(Func<Theme, bool> has) {
		for (Node? n = this; n is not null; n = n.GetParent()) {
			if (n is Control c && c._theme is not null && has(c._theme)) return c._theme;
			if (n is Window) break;
		}
		return null;
	}

	private static void PropagateThemeChanged(Node node) {
		if (node is Control c) c.NotifyThemeChanged();
		foreach (var child in node.GetChildren()) PropagateThemeChanged(child);
	}

	private void NotifyThemeChanged() {
		_Notification((int)NotificationThemeChanged);
		EmitSignal("theme_changed");
		UpdateMinimumSize();
		if (this is Container c) c.QueueSort();
		QueueRedraw();
	}

	// Mouse routing, used by the viewport: the topmost control under the pointer gets the event.

	private sealed class GuiState {
		public Control? Hovered;
		public Control? MouseFocus;
	}

	private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Viewport, GuiState> GuiStates = new();

	/// <summary>Routes a mouse event to the controls of the viewport; true when one of them accepted it.</summary>
	internal static bool RouteMouseEvent(Viewport viewport, InputEventMouse mouse) {
		var state = GuiStates.GetOrCreateValue(viewport);
		var target = FindControlAt(viewport, mouse.Position);
		if (mouse is InputEventMouseMotion) {
			if (state.Hovered != target) {
				var old = state.Hovered;
				state.Hovered = target;
				if (old is not null && IsInstanceValid(old)) old.NotifyMouseExited();
				target?.NotifyMouseEntered();
			}
			if (state.MouseFocus is { } dragging && IsInstanceValid(dragging) && dragging.IsInsideTree()) target = dragging;
		} else if (mouse is InputEventMouseButton button) {
			if (button.Pressed) {
				state.MouseFocus = target;
				if (button.ButtonIndex == MouseButton.Left) {
					// A left press gives focus to the nearest control up the chain that can take
					// it, but not past one whose filter is Stop; a Pass control lets the search go
					// on to its parent.
					for (var c = target; c is not null; c = c.TopLevel ? null : c.GetParent() as Control) {
						if (c.FocusMode != FocusModeEnum.None) { c.GrabFocus(); break; }
						if (c.MouseFilter == MouseFilterEnum.Stop) break;
					}
				}
			} else {
				if (state.MouseFocus is { } pressedOn && IsInstanceValid(pressedOn) && pressedOn.IsInsideTree()) target = pressedOn;
				state.MouseFocus = null;
			}
		}
		for (var c = target; c is not null; c = c.TopLevel ? null : c.GetParent() as Control) {
			if (!c.IsVisibleInTree()) break;
			if (c.MouseFilter != MouseFilterEnum.Ignore) {
				var local = (InputEventMouse)mouse.Duplicate();
				var (o, s) = c.GlobalFrame();
				local.Position = new Vector2(s.X == 0 ? 0 : (mouse.Position.X - o.X) / s.X, s.Y == 0 ? 0 : (mouse.Position.Y - o.Y) / s.Y);
				local.GlobalPosition = mouse.Position;
				c.DispatchGuiInput(local);
				if (c.InputAccepted) { c.InputAccepted = false; return true; }
				if (c.MouseFilter == MouseFilterEnum.Stop) return true;
			}
		}
		return false;
	}

	/// <summary>The topmost visible control (later canvas layer, then later in tree order) that takes the mouse at the point.</summary>
	internal static Control? FindControlAt(Viewport viewport, Vector2 point) {
		Control? best = null;
		int bestLayer = int.MinValue;
		void Walk(Node node, int layer) {
			foreach (var child in node.GetChildren()) {
				if (child is Viewport) continue;
				int childLayer = child is CanvasLayer cl ? cl.Layer : layer;
				if (child is CanvasLayer { Visible: false }) continue;
				if (child is CanvasItem { Visible: false }) continue;
				if (child is Control c && c.MouseFilter != MouseFilterEnum.Ignore && childLayer >= bestLayer) {
					var (o, s) = c.GlobalFrame();
					var local = new Vector2(s.X == 0 ? 0 : (point.X - o.X) / s.X, s.Y == 0 ? 0 : (point.Y - o.Y) / s.Y);
					if (c._HasPoint(local)) { best = c; bestLayer = childLayer; }
				}
				Walk(child, childLayer);
			}
		}
		Walk(viewport, 0);
		return best;
	}
}

/// <summary>Base of the controls that place their children; sorting runs at the end of the frame.</summary>
public partial class Container : Control {
	public const long NotificationPreSortChildren = 50;
	public const long NotificationSortChildren = 51;
	private bool _sortQueued;

	public event Action PreSortChildren { add => AddHandler("pre_sort_children", value); remove => RemoveHandler("pre_sort_children", value); }
	public event Action SortChildren { add => AddHandler("sort_children", value); remove => RemoveHandler("sort_children", value); }

	public Container() {
		MouseFilter = MouseFilterEnum.Pass;
		AddHandler("child_entered_tree", (Action<Node>)OnChildEntered);
	}

	private void OnChildEntered(Node child) {
		if (child is not Control) return;
		UpdateMinimumSize();
		QueueSort();
	}

	/// <summary>A child is leaving: once it is gone, the minimum size and layout are redone.</summary>
	internal void ChildLeaving() {
		SceneTree.Deferred(() => {
			if (IsFreed) return;
			UpdateMinimumSize();
			QueueSort();
		});
	}

	internal void ChildMinimumSizeChanged() {
		UpdateMinimumSize();
		QueueSort();
	}

	public void QueueSort() {
		if (_sortQueued || !IsInsideTree()) return;
		_sortQueued = true;
		SceneTree.Deferred(() => {
			_sortQueued = false;
			if (IsFreed || !IsInsideTree()) return;
			_Notification((int)NotificationPreSortChildren);
			EmitSignal("pre_sort_children");
			LayoutChildren();
			_Notification((int)NotificationSortChildren);
			EmitSignal("sort_children");
		});
	}

	/// <summary>Places the child in the rect, honouring its fill and shrink size flags.</summary>
	public void FitChildInRect(Control child, Rect2 rect) {
		var min = child.GetCombinedMinimumSize();
		var r = rect;
		if ((child.SizeFlagsHorizontal & SizeFlags.Fill) == 0) {
			r.Size.X = min.X;
			if ((child.SizeFlagsHorizontal & SizeFlags.ShrinkEnd) != 0) r.Position.X += rect.Size.X - min.X;
			else if ((child.SizeFlagsHorizontal & SizeFlags.ShrinkCenter) != 0) r.Position.X += MathF.Floor((rect.Size.X - min.X) / 2f);
		}
		if ((child.SizeFlagsVertical & SizeFlags.Fill) == 0) {
			r.Size.Y = min.Y;
			if ((child.SizeFlagsVertical & SizeFlags.ShrinkEnd) != 0) r.Position.Y += rect.Size.Y - min.Y;
			else if ((child.SizeFlagsVertical & SizeFlags.ShrinkCenter) != 0) r.Position.Y += MathF.Floor((rect.Size.Y - min.Y) / 2f);
		}
		child.Position = r.Position;
		child.Size = r.Size;
	}

	/// <summary>The children a container lays out: visible controls that are not top-level.</summary>
	private protected List<Control> SortableChildren() {
		var list = new List<Control>();
		foreach (var child in GetChildren()) if (child is Control { Visible: true, TopLevel: false } c) list.Add(c);
		return list;
	}

	private protected virtual void LayoutChildren() {
		foreach (var c in SortableChildren()) FitChildInRect(c, new Rect2(Vector2.Zero, Size));
	}

	private protected static Vector2 MaxOf(IEnumerable<Control> controls) {
		var m = Vector2.Zero;
		foreach (var c in controls) {
			var s = c.GetCombinedMinimumSize();
			m = new Vector2(Math.Max(m.X, s.X), Math.Max(m.Y, s.Y));
		}
		return m;
	}

	public virtual int[] _GetAllowedSizeFlagsHorizontal() => System.Array.Empty<int>();
	public virtual int[] _GetAllowedSizeFlagsVertical() => System.Array.Empty<int>();
}

/// <summary>Stacks children in a row or a column, sharing spare room among the expanding ones.</summary>
public partial class BoxContainer : Container {
	public enum AlignmentMode { Begin, Center, End }

	private AlignmentMode _alignment;
	private bool _vertical;

	public AlignmentMode Alignment { get => _alignment; set { _alignment = value; QueueSort(); } }
	public bool Vertical { get => _vertical; set { _vertical = value; UpdateMinimumSize(); QueueSort(); } }

	public Control AddSpacer(bool begin) {
		var spacer = new Control { MouseFilter = MouseFilterEnum.Ignore };
		if (_vertical) spacer.SizeFlagsVertical = SizeFlags.ExpandFill;
		else spacer.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		AddChild(spacer);
		if (begin) MoveChild(spacer, 0);
		return spacer;
	}

	private protected override Vector2 BuiltinMinimumSize() {
		var children = SortableChildren();
		int separation = GetThemeConstant("separation");
		float along = 0, across = 0;
		foreach (var c in children) {
			var m = c.GetCombinedMinimumSize();
			along += _vertical ? m.Y : m.X;
			across = Math.Max(across, _vertical ? m.X : m.Y);
		}
		if (children.Count > 1) along += separation * (children.Count - 1);
		return _vertical ? new Vector2(across, along) : new Vector2(along, across);
	}

	private protected override void LayoutChildren() {
		var children = SortableChildren();
		if (children.Count == 0) return;
		int separation = GetThemeConstant("separation");
		var size = Size;
		float available = _vertical ? size.Y : size.X;
		float across = _vertical ? size.X : size.Y;
		var lengths = children.Select(c => _vertical ? c.GetCombinedMinimumSize().Y : c.GetCombinedMinimumSize().X).ToArray();
		float extra = Math.Max(0, available - lengths.Sum() - separation * (children.Count - 1));
		var stretching = Enumerable.Range(0, children.Count)
			.Where(i => ((_vertical ? children[i].SizeFlagsVertical : children[i].SizeFlagsHorizontal) & SizeFlags.Expand) != 0).ToList();
		bool expands = stretching.Count > 0;
		// The stretch space is shared by ratio; a child whose share is below its minimum keeps the
		// minimum and leaves the sharing, and the rest share again.
		float stretchSpace = extra + stretching.Sum(i => lengths[i]);
		while (stretching.Count > 0) {
			float ratioSum = stretching.Sum(i => children[i].SizeFlagsStretchRatio);
			if (ratioSum <= 0) break;
			int tooSmall = stretching.FindIndex(i => stretchSpace * children[i].SizeFlagsStretchRatio / ratioSum < lengths[i]);
			if (tooSmall < 0) {
				foreach (int i in stretching) lengths[i] = stretchSpace * children[i].SizeFlagsStretchRatio / ratioSum;
				break;
			}
			stretchSpace -= lengths[stretching[tooSmall]];
			stretching.RemoveAt(tooSmall);
		}
		float cursor = expands ? 0 : _alignment switch { AlignmentMode.Center => MathF.Floor(extra / 2f), AlignmentMode.End => extra, _ => 0 };
		for (int i = 0; i < children.Count; i++) {
			float length = lengths[i];
			var rect = _vertical ? new Rect2(0, cursor, across, length) : new Rect2(cursor, 0, length, across);
			FitChildInRect(children[i], rect);
			cursor += length + separation;
		}
	}
}

public partial class HBoxContainer : BoxContainer { }

public partial class VBoxContainer : BoxContainer {
	public VBoxContainer() => Vertical = true;
}

/// <summary>Insets its children by the margin_* theme constants.</summary>
public partial class MarginContainer : Container {
	private (int L, int T, int R, int B) Margins() =>
		(GetThemeConstant("margin_left"), GetThemeConstant("margin_top"), GetThemeConstant("margin_right"), GetThemeConstant("margin_bottom"));

	private protected override Vector2 BuiltinMinimumSize() {
		var (l, t, r, b) = Margins();
		return MaxOf(SortableChildren()) + new Vector2(l + r, t + b);
	}

	private protected override void LayoutChildren() {
		var (l, t, r, b) = Margins();
		var size = Size;
		var rect = new Rect2(l, t, size.X - l - r, size.Y - t - b);
		foreach (var c in SortableChildren()) FitChildInRect(c, rect);
	}
}

/// <summary>Centers each child at its minimum size.</summary>
public partial class CenterContainer : Container {
	public bool UseTopLeft { get; set; }

	private protected override Vector2 BuiltinMinimumSize() => UseTopLeft ? Vector2.Zero : MaxOf(SortableChildren());

	private protected override void LayoutChildren() {
		var size = Size;
		foreach (var c in SortableChildren()) {
			var min = c.GetCombinedMinimumSize();
			var pos = UseTopLeft ? -min / 2f : ((size - min) / 2f).Floor();
			c.Position = pos;
			c.Size = min;
		}
	}
}

/// <summary>Insets its children by its "panel" stylebox.</summary>
public partial class PanelContainer : Container {
	private protected override Vector2 BuiltinMinimumSize() => MaxOf(SortableChildren()) + StyleMinimum("panel", 0);

	private protected override void LayoutChildren() {
		var style = GetThemeStylebox("panel");
		var size = Size;
		float l = style.GetMargin(Side.Left), t = style.GetMargin(Side.Top), r = style.GetMargin(Side.Right), b = style.GetMargin(Side.Bottom);
		var rect = new Rect2(l, t, size.X - l - r, size.Y - t - b);
		foreach (var c in SortableChildren()) FitChildInRect(c, rect);
	}
}

/// <summary>Lays children out in a grid of Columns columns.</summary>
public partial class GridContainer : Container {
	private int _columns = 1;

	public int Columns { get => _columns; set { _columns = Math.Max(1, value); UpdateMinimumSize(); QueueSort(); } }

	private (float[] Widths, float[] Heights) Cells(List<Control> children) {
		int rows = (children.Count + _columns - 1) / _columns;
		var widths = new float[Math.Min(_columns, children.Count)];
		var heights = new float[rows];
		for (int i = 0; i < children.Count; i++) {
			var m = children[i].GetCombinedMinimumSize();
			widths[i % _columns] = Math.Max(widths[i % _columns], m.X);
			heights[i / _columns] = Math.Max(heights[i / _columns], m.Y);
		}
		return (widths, heights);
	}

	private protected override Vector2 BuiltinMinimumSize() {
		var children = SortableChildren();
		if (children.Count == 0) return Vector2.Zero;
		var (widths, heights) = Cells(children);
		return new Vector2(widths.Sum() + GetThemeConstant("h_separation") * (widths.Length - 1),
			heights.Sum() + GetThemeConstant("v_separation") * (heights.Length - 1));
	}

	private protected override void LayoutChildren() {
		var children = SortableChildren();
		if (children.Count == 0) return;
		var (widths, heights) = Cells(children);
		int hsep = GetThemeConstant("h_separation"), vsep = GetThemeConstant("v_separation");
		var size = Size;
		Spread(widths, size.X - widths.Sum() - hsep * (widths.Length - 1), col => children.Where((_, i) => i % _columns == col).Any(c => (c.SizeFlagsHorizontal & SizeFlags.Expand) != 0));
		Spread(heights, size.Y - heights.Sum() - vsep * (heights.Length - 1), row => children.Where((_, i) => i / _columns == row).Any(c => (c.SizeFlagsVertical & SizeFlags.Expand) != 0));
		for (int i = 0; i < children.Count; i++) {
			int col = i % _columns, row = i / _columns;
			float x = widths.Take(col).Sum() + hsep * col, y = heights.Take(row).Sum() + vsep * row;
			FitChildInRect(children[i], new Rect2(x, y, widths[col], heights[row]));
		}
	}

	private static void Spread(float[] lengths, float extra, Func<int, bool> expands) {
		if (extra <= 0) return;
		var which = Enumerable.Range(0, lengths.Length).Where(expands).ToList();
		foreach (int i in which) lengths[i] += extra / which.Count;
	}
}

/// <summary>Shows part of its child and scrolls over the rest.</summary>
public partial class ScrollContainer : Container {
	public enum ScrollMode { Disabled, Auto, ShowAlways, ShowNever, Reserve }

	private int _scrollH, _scrollV;
	private HScrollBar? _hBar;
	private VScrollBar? _vBar;

	public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;
	public ScrollMode VerticalScrollMode { get; set; } = ScrollMode.Auto;
	/// <summary>
	/// Stored only: focusing a child does not scroll to it here, unlike Godot; call
	/// EnsureControlVisible instead.
	/// </summary>
	public bool FollowFocus { get; set; }
	public int ScrollDeadzone { get; set; }
	public float ScrollHorizontalCustomStep { get; set; } = -1f;
	public float ScrollVerticalCustomStep { get; set; } = -1f;

	/// <summary>
	/// Never emitted here, unlike Godot, which emits them when drag scrolling starts and ends.
	/// </summary>
	public event Action ScrollStarted { add => AddHandler("scroll_started", value); remove => RemoveHandler("scroll_started", value); }
	public event Action ScrollEnded { add => AddHandler("scroll_ended", value); remove => RemoveHandler("scroll_ended", value); }

	public ScrollContainer() => ClipContents = true;

	public int ScrollHorizontal { get => _scrollH; set { _scrollH = Math.Clamp(value, 0, (int)Math.Max(0, ContentSize().X - Size.X)); QueueSort(); } }
	public int ScrollVertical { get => _scrollV; set { _scrollV = Math.Clamp(value, 0, (int)Math.Max(0, ContentSize().Y - Size.Y)); QueueSort(); } }

	/// <summary>
	/// These bars are created apart from the container, never added to the tree and not linked to
	/// ScrollHorizontal or ScrollVertical, unlike Godot, whose bars are the container's own
	/// children that move with the scroll.
	/// </summary>
	public HScrollBar GetHScrollBar() => _hBar ??= new HScrollBar();
	public VScrollBar GetVScrollBar() => _vBar ??= new VScrollBar();

	private Vector2 ContentSize() => MaxOf(SortableChildren());

	public void EnsureControlVisible(Control control) {
		if (!IsAncestorOf(control)) return;
		var (o, _) = GlobalFrame();
		var rel = control.GetGlobalRect().Position - o;
		if (rel.Y < 0) ScrollVertical = _scrollV + (int)rel.Y;
		else if (rel.Y + control.Size.Y > Size.Y) ScrollVertical = _scrollV + (int)(rel.Y + control.Size.Y - Size.Y);
		if (rel.X < 0) ScrollHorizontal = _scrollH + (int)rel.X;
		else if (rel.X + control.Size.X > Size.X) ScrollHorizontal = _scrollH + (int)(rel.X + control.Size.X - Size.X);
	}

	private protected override Vector2 BuiltinMinimumSize() {
		var content = ContentSize();
		var style = StyleMinimum("panel", 0);
		return new Vector2(HorizontalScrollMode == ScrollMode.Disabled ? content.X : 0, VerticalScrollMode == ScrollMode.Disabled ? content.Y : 0) + style;
	}

	private protected override void LayoutChildren() {
		var size = Size;
		foreach (var c in SortableChildren()) {
			var min = c.GetCombinedMinimumSize();
			var childSize = new Vector2(
				(c.SizeFlagsHorizontal & SizeFlags.Expand) != 0 || HorizontalScrollMode == ScrollMode.Disabled ? Math.Max(size.X, min.X) : min.X,
				(c.SizeFlagsVertical & SizeFlags.Expand) != 0 || VerticalScrollMode == ScrollMode.Disabled ? Math.Max(size.Y, min.Y) : min.Y);
			if (HorizontalScrollMode == ScrollMode.Disabled) childSize.X = size.X;
			c.Position = new Vector2(-_scrollH, -_scrollV);
			c.Size = childSize;
		}
	}
}

/// <summary>Shows one child at a time, chosen by CurrentTab; tab titles are the children's names.</summary>
public partial class TabContainer : Container {
	public delegate void TabChangedEventHandler(long tab);
	public delegate void TabSelectedEventHandler(long tab);
	public delegate void TabClickedEventHandler(long tab);

	private int _current = -1;
	private int _previous = -1;
	private readonly Dictionary<Control, string> _titles = new();
	private readonly HashSet<Control> _hiddenTabs = new();
	private readonly HashSet<Control> _disabledTabs = new();

	public event TabChangedEventHandler TabChanged { add => AddHandler("tab_changed", value); remove => RemoveHandler("tab_changed", value); }
	public event TabSelectedEventHandler TabSelected { add => AddHandler("tab_selected", value); remove => RemoveHandler("tab_selected", value); }
	/// <summary>
	/// Nothing emits tab_clicked here, since there is no tab bar to click, unlike Godot.
	/// </summary>
	public event TabClickedEventHandler TabClicked { add => AddHandler("tab_clicked", value); remove => RemoveHandler("tab_clicked", value); }

	public bool TabsVisible { get; set; } = true;
	public bool AllTabsInFront { get; set; }
	public bool ClipTabs { get; set; } = true;
	public bool UseHiddenTabsForMinSize { get; set; }

	public TabContainer() {
		AddHandler("tree_entered", (Action)SyncTabs);
		AddHandler("child_entered_tree", (Action<Node>)(_ => SyncTabs()));
	}

	private List<Control> Tabs() {
		var list = new List<Control>();
		foreach (var child in GetChildren()) if (child is Control { TopLevel: false } c) list.Add(c);
		return list;
	}

	public int GetTabCount() => Tabs().Count;

	public int CurrentTab {
		get { SyncTabs(); return _current; }
		set {
			var tabs = Tabs();
			if (value >= tabs.Count && !IsInsideTree()) {
				_current = value;
				return;
			}
			if (value < -1 || value >= tabs.Count) {
				GD.PushError($"TabContainer.CurrentTab: index {value} is out of bounds ({tabs.Count} tabs).");
				return;
			}
			int old = _current;
			_current = value;
			ApplyTabVisibility(tabs);
			EmitSignal("tab_selected", (long)value);
			if (old != value) {
				_previous = old;
				EmitSignal("tab_changed", (long)value);
			}
		}
	}

	public int GetPreviousTab() => _previous;
	public Control? GetCurrentTabControl() { var tabs = Tabs(); SyncTabs(); return _current >= 0 && _current < tabs.Count ? tabs[_current] : null; }
	public Control? GetTabControl(int tabIdx) { var tabs = Tabs(); return tabIdx >= 0 && tabIdx < tabs.Count ? tabs[tabIdx] : null; }
	public int GetTabIdxFromControl(Control control) => Tabs().IndexOf(control);
	public void SetTabTitle(int tabIdx, string title) { if (GetTabControl(tabIdx) is { } c) _titles[c] = title; }
	public string GetTabTitle(int tabIdx) => GetTabControl(tabIdx) is { } c ? (_titles.TryGetValue(c, out var t) ? t : c.Name.ToString()) : string.Empty;
	/// <summary>
	/// Only recorded: the hidden tab's control stays current and visible if it was, unlike Godot,
	/// which hides the tab in the bar and moves the selection off it.
	/// </summary>
	public void SetTabHidden(int tabIdx, bool hidden) { if (GetTabControl(tabIdx) is { } c) { if (hidden) _hiddenTabs.Add(c); else _hiddenTabs.Remove(c); } }
	public bool IsTabHidden(int tabIdx) => GetTabControl(tabIdx) is { } c && _hiddenTabs.Contains(c);
	public void SetTabDisabled(int tabIdx, bool disabled) { if (GetTabControl(tabIdx) is { } c) { if (disabled) _disabledTabs.Add(c); else _disabledTabs.Remove(c); } }
	public bool IsTabDisabled(int tabIdx) => GetTabControl(tabIdx) is { } c && _disabledTabs.Contains(c);

	public bool SelectNextAvailable() {
		var tabs = Tabs();
		for (int i = _current + 1; i < tabs.Count; i++) if (!IsTabDisabled(i) && !IsTabHidden(i)) { CurrentTab = i; return true; }
		return false;
	}

	public bool SelectPreviousAvailable() {
		for (int i = _current - 1; i >= 0; i--) if (!IsTabDisabled(i) && !IsTabHidden(i)) { CurrentTab = i; return true; }
		return false;
	}

	/// <summary>Picks a first tab once there is one, and shows only the current tab.</summary>
	private void SyncTabs() {
		var tabs = Tabs();
		if (tabs.Count == 0) { _current = -1; return; }
		if (_current < 0 || _current >= tabs.Count) _current = Math.Clamp(_current, 0, tabs.Count - 1);
		ApplyTabVisibility(tabs);
	}

	private void ApplyTabVisibility(List<Control> tabs) {
		for (int i = 0; i < tabs.Count; i++) tabs[i].Visible = i == _current;
	}

	/// <summary>
	/// An estimate from the line height, unlike Godot, which sizes the bar from the tab styleboxes
	/// and the measured titles.
	/// </summary>
	private float TabBarHeight() => TabsVisible ? Font.LineHeight(GetThemeFontSize("font_size")) + 8 : 0;

	private protected override Vector2 BuiltinMinimumSize() {
		var tabs = Tabs();
		var content = MaxOf(UseHiddenTabsForMinSize ? tabs : tabs.Where(t => t.Visible));
		return content + new Vector2(0, TabBarHeight()) + StyleMinimum("panel", 0);
	}

	private protected override void LayoutChildren() {
		float bar = TabBarHeight();
		var size = Size;
		foreach (var c in SortableChildren()) FitChildInRect(c, new Rect2(0, bar, size.X, size.Y - bar));
	}
}

/// <summary>A plain panel drawn with its "panel" stylebox.</summary>
public partial class Panel : Control { }

/// <summary>A rectangle of one color.</summary>
public partial class ColorRect : Control {
	public Color Color { get; set; } = Colors.White;
}

/// <summary>Shows a texture; its minimum size is the texture's unless ExpandMode ignores it.</summary>
public partial class TextureRect : Control {
	public enum ExpandModeEnum { KeepSize, IgnoreSize, FitWidth, FitWidthProportional, FitHeight, FitHeightProportional }
	public enum StretchModeEnum { Scale, Tile, Keep, KeepCentered, KeepAspect, KeepAspectCentered, KeepAspectCovered }

	private Texture2D? _texture;
	private ExpandModeEnum _expandMode;

	public TextureRect() => MouseFilter = MouseFilterEnum.Pass;

	public Texture2D? Texture { get => _texture; set { _texture = value; UpdateMinimumSize(); } }
	public ExpandModeEnum ExpandMode { get => _expandMode; set { _expandMode = value; UpdateMinimumSize(); } }
	public StretchModeEnum StretchMode { get; set; }
	public bool FlipH { get; set; }
	public bool FlipV { get; set; }

	/// <summary>
	/// Only KeepSize gives the texture's size; the other modes give zero here, unlike Godot, where
	/// the fit modes derive a minimum width or height from the control's current rect.
	/// </summary>
	private protected override Vector2 BuiltinMinimumSize() =>
		_texture is null || _expandMode != ExpandModeEnum.KeepSize ? Vector2.Zero : _texture.GetSize();
}
