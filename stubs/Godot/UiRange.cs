// Stand-in for the Godot engine's C# API: value controls (Range, sliders, scroll bars,
// ProgressBar) and the list controls ItemList and Tree. A Range's value is clamped to its bounds and
// snapped to its step, and "value_changed" fires whenever it changes.
namespace Godot;

public partial class Range : Control {
	public delegate void ValueChangedEventHandler(double value);

	private double _min, _max = 100, _step = 1, _page, _value;
	private bool _expEdit, _rounded, _allowGreater, _allowLesser;

	public event ValueChangedEventHandler ValueChanged { add => AddHandler("value_changed", value); remove => RemoveHandler("value_changed", value); }
	public event Action Changed { add => AddHandler("changed", value); remove => RemoveHandler("changed", value); }

	public double MinValue {
		get => _min;
		set {
			if (_min == value) return;
			_min = value;
			_max = Math.Max(_max, _min);
			_page = Math.Clamp(_page, 0, _max - _min);
			SetValueInternal(_value, true);
			RangeChanged();
		}
	}

	public double MaxValue {
		get => _max;
		set {
			double max = Math.Max(value, _min);
			if (_max == max) return;
			_max = max;
			_page = Math.Clamp(_page, 0, _max - _min);
			SetValueInternal(_value, true);
			RangeChanged();
		}
	}

	public double Step { get => _step; set { if (_step == value) return; _step = value; RangeChanged(); } }

	public double Page {
		get => _page;
		set {
			double page = Math.Clamp(value, 0, _max - _min);
			if (_page == page) return;
			_page = page;
			SetValueInternal(_value, true);
			RangeChanged();
		}
	}

	public double Value { get => _value; set => SetValueInternal(value, true); }
	public bool ExpEdit { get => _expEdit; set { _expEdit = value; RangeChanged(); } }
	public bool Rounded { get => _rounded; set { _rounded = value; RangeChanged(); } }
	public bool AllowGreater { get => _allowGreater; set { _allowGreater = value; RangeChanged(); } }
	public bool AllowLesser { get => _allowLesser; set { _allowLesser = value; RangeChanged(); } }

	/// <summary>Where the value sits between the bounds, 0 to 1.</summary>
	public double Ratio {
		get {
			if (_max <= _min) return 1;
			if (_expEdit && _min >= 0) {
				double exp0 = Math.Log(Math.Max(_min, 1e-12)), exp1 = Math.Log(Math.Max(_max - _page, 1e-12));
				return exp1 <= exp0 ? 1 : Math.Clamp((Math.Log(Math.Max(_value, 1e-12)) - exp0) / (exp1 - exp0), 0, 1);
			}
			return Math.Clamp((_value - _min) / (_max - _min), 0, 1);
		}
		set {
			double r = Math.Clamp(value, 0, 1);
			if (_expEdit && _min >= 0) {
				double exp0 = Math.Log(Math.Max(_min, 1e-12)), exp1 = Math.Log(Math.Max(_max - _page, 1e-12));
				Value = Math.Exp(exp0 + (exp1 - exp0) * r);
			} else {
				Value = _min + (_max - _min) * r;
			}
		}
	}

	public void SetValueNoSignal(double value) => SetValueInternal(value, false);

	/// <summary>Snaps the value to the step, rounds it if asked, clamps it to the bounds, emits on change.</summary>
	private void SetValueInternal(double value, bool emit) {
		if (_step > 0) value = Math.Round((value - _min) / _step) * _step + _min;
		if (_rounded) value = Math.Round(value);
		if (!_allowGreater && value > _max - _page) value = _max - _page;
		if (!_allowLesser && value < _min) value = _min;
		if (_value == value) return;
		_value = value;
		QueueRedraw();
		if (emit) {
			_ValueChanged(value);
			EmitSignal("value_changed", value);
		}
	}

	public virtual void _ValueChanged(double newValue) { }

	private void RangeChanged() {
		EmitSignal("changed");
		QueueRedraw();
	}

	/// <summary>
	/// Does nothing in this stub; Godot's Share groups this range with another so that a change to
	/// the value, bounds or step of either is passed on to every range in the group, and Unshare
	/// takes it out of that group.
	/// </summary>
	public void Share(Node with) { }
	public void Unshare() { }
}

/// <summary>A draggable value: arrow keys (ui_left/ui_right/ui_up/ui_down) step it; a click sets it.</summary>
public partial class Slider : Range {
	public enum TickPosition { Bottom, Top, Both, Center }

	public delegate void DragEndedEventHandler(bool valueChanged);

	private double _dragStart;
	private bool _dragging;

	public event Action DragStarted { add => AddHandler("drag_started", value); remove => RemoveHandler("drag_started", value); }
	public event DragEndedEventHandler DragEnded { add => AddHandler("drag_ended", value); remove => RemoveHandler("drag_ended", value); }

	public Slider() {
		FocusMode = FocusModeEnum.All;
		MouseDefaultCursorShape = CursorShape.Drag;
	}

	public bool Editable { get; set; } = true;
	public bool Scrollable { get; set; } = true;
	public int TickCount { get; set; }
	public bool TicksOnBorders { get; set; }
	public TickPosition TicksPosition { get; set; }
	public double CustomStep { get; set; } = -1;

	private protected virtual bool IsVertical => false;

	private double KeyStep => CustomStep >= 0 ? CustomStep : Step > 0 ? Step : (MaxValue - MinValue) / 16.0;

	private double RatioAt(Vector2 local) {
		var size = Size;
		return IsVertical ? (size.Y <= 0 ? 0 : 1 - local.Y / size.Y) : (size.X <= 0 ? 0 : local.X / size.X);
	}

	public override void _GuiInput(InputEvent @event) {
		if (!Editable) return;
		if (@event is InputEventMouseButton mb) {
			if (mb.ButtonIndex == MouseButton.Left) {
				if (mb.Pressed) {
					_dragging = true;
					_dragStart = Value;
					EmitSignal("drag_started");
					Ratio = RatioAt(mb.Position);
				} else if (_dragging) {
					_dragging = false;
					EmitSignal("drag_ended", Value != _dragStart);
				}
				AcceptEvent();
			} else if (Scrollable && mb.Pressed && mb.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown) {
				Value += mb.ButtonIndex == MouseButton.WheelUp ? KeyStep : -KeyStep;
				AcceptEvent();
			}
			return;
		}
		if (@event is InputEventMouseMotion motion && _dragging) {
			Ratio = RatioAt(motion.Position);
			AcceptEvent();
			return;
		}
		if (!@event.IsPressed()) return;
		string more = IsVertical ? "ui_up" : "ui_right", less = IsVertical ? "ui_down" : "ui_left";
		if (IsUiAction(@event, more)) { Value += KeyStep; AcceptEvent(); }
		else if (IsUiAction(@event, less)) { Value -= KeyStep; AcceptEvent(); }
		else if (IsUiAction(@event, "ui_home")) { Value = MinValue; AcceptEvent(); }
		else if (IsUiAction(@event, "ui_end")) { Value = MaxValue; AcceptEvent(); }
	}

	private protected override Vector2 BuiltinMinimumSize() {
		var style = StyleMinimum("slider", 0);
		return IsVertical ? new Vector2(Math.Max(16, style.X), style.Y) : new Vector2(style.X, Math.Max(16, style.Y));
	}
}

public partial class HSlider : Slider {
	public HSlider() => SizeFlagsVertical = SizeFlags.ShrinkBegin;
}

public partial class VSlider : Slider {
	public VSlider() => SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
	private protected override bool IsVertical => true;
}

/// <summary>A scroll bar; Value is the scroll offset, Page the visible part.</summary>
public partial class ScrollBar : Range {
	public event Action Scrolling { add => AddHandler("scrolling", value); remove => RemoveHandler("scrolling", value); }

	public ScrollBar() => Step = 0;

	public float CustomStep { get; set; } = -1f;
}

public partial class HScrollBar : ScrollBar {
	public HScrollBar() => SizeFlagsVertical = SizeFlags.ShrinkBegin;
	private protected override Vector2 BuiltinMinimumSize() => new Vector2(0, 12) + StyleMinimum("scroll", 0);
}

public partial class VScrollBar : ScrollBar {
	public VScrollBar() => SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
	private protected override Vector2 BuiltinMinimumSize() => new Vector2(12, 0) + StyleMinimum("scroll", 0);
}

/// <summary>Shows a value as a filled bar.</summary>
public partial class ProgressBar : Range {
	public enum FillModeEnum { BeginToEnd, EndToBegin, TopToBottom, BottomToTop }

	private bool _showPercentage = true;

	public ProgressBar() { Step = 0.01; SizeFlagsVertical = SizeFlags.ShrinkBegin; }

	public FillModeEnum FillMode { get; set; }
	public bool ShowPercentage { get => _showPercentage; set { _showPercentage = value; UpdateMinimumSize(); } }
	public bool Indeterminate { get; set; }
	public bool EditorPreviewIndeterminate { get; set; }

	private protected override Vector2 BuiltinMinimumSize() {
		var style = StyleMinimum("background", 0);
		if (!_showPercentage) return style;
		int fontSize = FontSize();
		return new Vector2(Math.Max(style.X, Font.Estimate("100%", fontSize).X), Math.Max(style.Y, Font.LineHeight(fontSize)));
	}
}

/// <summary>A list of selectable text items.</summary>
public partial class ItemList : Control {
	public delegate void ItemSelectedEventHandler(long index);

	private readonly List<string> _items = new();
	private int _selected = -1;

	public event ItemSelectedEventHandler ItemSelected { add => AddHandler("item_selected", value); remove => RemoveHandler("item_selected", value); }

	public ItemList() { FocusMode = FocusModeEnum.All; ClipContents = true; }

	public int ItemCount => _items.Count;
	/// <summary>
	/// The icon and selectable arguments are dropped and only the text is stored, unlike Godot,
	/// which keeps both with the item.
	/// </summary>
	public int AddItem(string text, Texture2D? icon = null, bool selectable = true) { _items.Add(text ?? string.Empty); return _items.Count - 1; }
	public string GetItemText(int idx) => idx >= 0 && idx < _items.Count ? _items[idx] : string.Empty;
	public void Clear() { _items.Clear(); _selected = -1; }
	/// <summary>
	/// single is ignored and at most one item is ever selected, so a second Select replaces the
	/// first; in Godot, an ItemList in multi-select mode adds to the selection when single is
	/// false.
	/// </summary>
	public void Select(int idx, bool single = true) { if (idx >= 0 && idx < _items.Count) _selected = idx; }
	public bool IsSelected(int idx) => idx == _selected && idx >= 0;
	public int[] GetSelectedItems() => _selected >= 0 ? new[] { _selected } : System.Array.Empty<int>();
}

/// <summary>A tree of items; only its identity is used.</summary>
public partial class Tree : Control {
	public Tree() { FocusMode = FocusModeEnum.All; ClipContents = true; }
}
