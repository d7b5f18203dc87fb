// Stand-in for the Godot engine's C# API: buttons (BaseButton, Button, CheckBox, CheckButton,
// OptionButton, TextureButton). A button presses for real: a left click released
// over it, or ui_accept while it has focus, emits "pressed" (and "toggled" in toggle mode).
namespace Godot;

public partial class BaseButton : Control {
	public enum ActionModeEnum { Press, Release }
	public enum DrawMode { Normal, Pressed, Hover, Disabled, HoverPressed }

	public delegate void ToggledEventHandler(bool toggledOn);

	private bool _pressed;
	private bool _disabled;
	private bool _toggleMode;
	private bool _pressing;

	public event Action Pressed { add => AddHandler("pressed", value); remove => RemoveHandler("pressed", value); }
	public event ToggledEventHandler Toggled { add => AddHandler("toggled", value); remove => RemoveHandler("toggled", value); }
	public event Action ButtonDown { add => AddHandler("button_down", value); remove => RemoveHandler("button_down", value); }
	public event Action ButtonUp { add => AddHandler("button_up", value); remove => RemoveHandler("button_up", value); }

	public BaseButton() => FocusMode = FocusModeEnum.All;

	public ActionModeEnum ActionMode { get; set; } = ActionModeEnum.Release;
	public MouseButtonMask ButtonMask { get; set; } = MouseButtonMask.Left;
	public bool KeepPressedOutside { get; set; }

	public bool Disabled {
		get => _disabled;
		set {
			if (_disabled == value) return;
			_disabled = value;
			if (value) _pressing = false;
			QueueRedraw();
		}
	}

	public bool ToggleMode {
		get => _toggleMode;
		set {
			if (!value) _pressed = false;
			_toggleMode = value;
		}
	}

	/// <summary>In toggle mode, setting a new state emits "toggled".</summary>
	public bool ButtonPressed {
		get => _toggleMode ? _pressed : _pressing;
		set {
			if (!_toggleMode || _pressed == value) return;
			_pressed = value;
			_Toggled(value);
			EmitSignal("toggled", value);
			QueueRedraw();
		}
	}

	public virtual void _Pressed() { }
	public virtual void _Toggled(bool toggledOn) { }

	public void SetPressedNoSignal(bool pressed) {
		if (!_toggleMode) return;
		_pressed = pressed;
		QueueRedraw();
	}

	public bool IsPressed() => ButtonPressed;
	public bool IsHovered() => IsHoveredByMouse;

	public DrawMode GetDrawMode() =>
		_disabled ? DrawMode.Disabled
		: ButtonPressed ? (IsHoveredByMouse ? DrawMode.HoverPressed : DrawMode.Pressed)
		: IsHoveredByMouse ? DrawMode.Hover : DrawMode.Normal;

	/// <summary>One press of the button: toggles in toggle mode, then "pressed".</summary>
	private void Activate() {
		if (_disabled) return;
		if (_toggleMode) ButtonPressed = !_pressed;
		_Pressed();
		EmitSignal("pressed");
	}

	public override void _GuiInput(InputEvent @event) {
		if (_disabled) return;
		if (@event is InputEventMouseButton mb && ((int)ButtonMask & (1 << ((int)mb.ButtonIndex - 1))) != 0) {
			if (mb.Pressed) {
				_pressing = true;
				EmitSignal("button_down");
				if (ActionMode == ActionModeEnum.Press) Activate();
			} else if (_pressing) {
				_pressing = false;
				EmitSignal("button_up");
				if (ActionMode == ActionModeEnum.Release && (KeepPressedOutside || _HasPoint(mb.Position))) Activate();
			}
			AcceptEvent();
			return;
		}
		if (@event is not InputEventMouse && !@event.IsEcho() && @event.IsPressed() && IsUiAction(@event, "ui_accept") && HasFocus()) {
			EmitSignal("button_down");
			Activate();
			EmitSignal("button_up");
			AcceptEvent();
		}
	}
}

/// <summary>A button with text and an optional icon.</summary>
public partial class Button : BaseButton {
	private string _text = string.Empty;
	private Texture2D? _icon;
	private bool _clipText;
	private bool _expandIcon;
	private TextServer.OverrunBehavior _overrun;
	private TextServer.AutowrapMode _autowrap;


	public string Text { get => _text; set { if (_text == value) return; _text = value ?? string.Empty; UpdateMinimumSize(); QueueRedraw(); } }
	public Texture2D? Icon { get => _icon; set { _icon = value; UpdateMinimumSize(); } }
	public bool Flat { get; set; }
	public bool ClipText { get => _clipText; set { _clipText = value; UpdateMinimumSize(); } }
	public bool ExpandIcon { get => _expandIcon; set { _expandIcon = value; UpdateMinimumSize(); } }
	public HorizontalAlignment Alignment { get; set; } = HorizontalAlignment.Center;
	public HorizontalAlignment IconAlignment { get; set; } = HorizontalAlignment.Left;
	public VerticalAlignment VerticalIconAlignment { get; set; } = VerticalAlignment.Center;
	public TextServer.OverrunBehavior TextOverrunBehavior { get => _overrun; set { _overrun = value; UpdateMinimumSize(); } }
	public TextServer.AutowrapMode AutowrapMode { get => _autowrap; set { _autowrap = value; UpdateMinimumSize(); } }

	/// <summary>The text shown (OptionButton shows its selected item).</summary>
	private protected virtual string ShownText => _text;

	private protected virtual Vector2 ExtraContentSize() => Vector2.Zero;

	private protected override Vector2 BuiltinMinimumSize() {
		int fontSize = FontSize();
		var text = Font.Estimate(ShownText, fontSize);
		if (_clipText || _overrun != TextServer.OverrunBehavior.NoTrimming || _autowrap != TextServer.AutowrapMode.Off) text.X = 0;
		var content = ShownText.Length > 0 ? text : new Vector2(0, Font.LineHeight(fontSize));
		if (_icon is not null && !_expandIcon) {
			var icon = _icon.GetSize();
			content.X += icon.X + (ShownText.Length > 0 ? GetThemeConstant("h_separation") : 0);
			content.Y = Math.Max(content.Y, icon.Y);
		}
		var extra = ExtraContentSize();
		content.X += extra.X;
		content.Y = Math.Max(content.Y, extra.Y);
		return content + StyleMinimum("normal", 4);
	}
}

/// <summary>A toggle button drawn as a check box.</summary>
public partial class CheckBox : Button {
	public CheckBox() { ToggleMode = true; Alignment = HorizontalAlignment.Left; }

	/// <summary>
	/// The check icon is a fixed 16 by 16 here. Godot sizes it from the theme's check icons.
	/// </summary>
	private protected override Vector2 ExtraContentSize() => new(16 + GetThemeConstant("h_separation"), 16);
}

/// <summary>A toggle button drawn as a switch.</summary>
public partial class CheckButton : Button {
	public CheckButton() { ToggleMode = true; Alignment = HorizontalAlignment.Left; }

	/// <summary>
	/// The switch icon is a fixed 38 by 16 here. Godot sizes it from the theme's toggle icons.
	/// </summary>
	private protected override Vector2 ExtraContentSize() => new(38 + GetThemeConstant("h_separation"), 16);
}

/// <summary>A button that picks one of its items; Select changes the choice without a signal.</summary>
public partial class OptionButton : Button {
	public delegate void ItemSelectedEventHandler(long index);
	public delegate void ItemFocusedEventHandler(long index);

	private sealed class Item {
		public string Text = string.Empty;
		public Texture2D? Icon;
		public int Id;
		public bool Disabled;
		public bool Separator;
		public Variant Metadata;
		public string Tooltip = string.Empty;
	}

	private readonly List<Item> _items = new();
	private int _selected = -1;

	public event ItemSelectedEventHandler ItemSelected { add => AddHandler("item_selected", value); remove => RemoveHandler("item_selected", value); }
	public event ItemFocusedEventHandler ItemFocused { add => AddHandler("item_focused", value); remove => RemoveHandler("item_focused", value); }

	public OptionButton() { Alignment = HorizontalAlignment.Left; }

	public bool FitToLongestItem { get; set; } = true;
	public bool AllowReselect { get; set; }

	public int Selected {
		get => _selected;
		set => Select(value);
	}

	public int ItemCount {
		get => _items.Count;
		set {
			if (value < 0) return;
			while (_items.Count > value) _items.RemoveAt(_items.Count - 1);
			while (_items.Count < value) _items.Add(new Item { Id = _items.Count });
			if (_selected >= _items.Count) Select(_items.Count - 1);
			UpdateMinimumSize();
		}
	}

	private protected override string ShownText => _selected >= 0 && _selected < _items.Count ? _items[_selected].Text : string.Empty;

	private protected override Vector2 BuiltinMinimumSize() {
		var size = base.BuiltinMinimumSize();
		if (FitToLongestItem && _items.Count > 0) {
			int fontSize = FontSize();
			float longest = _items.Max(i => Font.Estimate(i.Text, fontSize).X);
			size.X = Math.Max(size.X, longest + StyleMinimum("normal", 4).X + ExtraContentSize().X);
		}
		return size;
	}

	/// <summary>
	/// The arrow is counted as a fixed 16 wide here. Godot uses the width of the theme's arrow
	/// icon.
	/// </summary>
	private protected override Vector2 ExtraContentSize() => new(16 + GetThemeConstant("arrow_margin"), 0);

	public void AddItem(string label, int id = -1) {
		_items.Add(new Item { Text = label ?? string.Empty, Id = id < 0 ? _items.Count : id });
		if (_items.Count == 1) Select(0);
		UpdateMinimumSize();
	}

	public void AddIconItem(Texture2D texture, string label, int id = -1) {
		AddItem(label, id);
		_items[^1].Icon = texture;
	}

	public void AddSeparator(string text = "") => _items.Add(new Item { Text = text, Id = -1, Separator = true });

	public void Clear() {
		_items.Clear();
		_selected = -1;
		UpdateMinimumSize();
	}

	public void RemoveItem(int idx) {
		if (!Valid(idx)) return;
		_items.RemoveAt(idx);
		if (_selected == idx) _selected = -1;
		else if (_selected > idx) _selected--;
		UpdateMinimumSize();
	}

	/// <summary>Makes idx the selected item (-1 for none), without emitting item_selected.</summary>
	public void Select(int idx) {
		if (idx != -1 && !Valid(idx)) {
			GD.PushError($"OptionButton.Select: index {idx} is out of bounds ({_items.Count} items).");
			return;
		}
		if (idx >= 0 && _items[idx].Separator) return;
		_selected = idx;
		UpdateMinimumSize();
		QueueRedraw();
	}

	private bool Valid(int idx) => idx >= 0 && idx < _items.Count;

	public int GetItemId(int idx) => Valid(idx) ? _items[idx].Id : 0;
	public int GetItemIndex(int id) => _items.FindIndex(i => i.Id == id);
	public string GetItemText(int idx) => Valid(idx) ? _items[idx].Text : string.Empty;
	public Texture2D? GetItemIcon(int idx) => Valid(idx) ? _items[idx].Icon : null;
	public Variant GetItemMetadata(int idx) => Valid(idx) ? _items[idx].Metadata : default;
	public string GetItemTooltip(int idx) => Valid(idx) ? _items[idx].Tooltip : string.Empty;
	public bool IsItemDisabled(int idx) => Valid(idx) && _items[idx].Disabled;
	public bool IsItemSeparator(int idx) => Valid(idx) && _items[idx].Separator;
	public int GetSelectedId() => Valid(_selected) ? _items[_selected].Id : -1;
	public Variant GetSelectedMetadata() => Valid(_selected) ? _items[_selected].Metadata : default;
	public bool HasSelectableItems() => _items.Any(i => !i.Disabled && !i.Separator);
	public int GetSelectableItem(bool fromLast = false) {
		var indices = Enumerable.Range(0, _items.Count).Where(i => !_items[i].Disabled && !_items[i].Separator);
		return (fromLast ? indices.Reverse() : indices).DefaultIfEmpty(-1).First();
	}

	public void SetItemText(int idx, string text) { if (Valid(idx)) { _items[idx].Text = text; UpdateMinimumSize(); } }
	public void SetItemId(int idx, int id) { if (Valid(idx)) _items[idx].Id = id; }
	public void SetItemIcon(int idx, Texture2D texture) { if (Valid(idx)) _items[idx].Icon = texture; }
	public void SetItemMetadata(int idx, Variant metadata) { if (Valid(idx)) _items[idx].Metadata = metadata; }
	public void SetItemTooltip(int idx, string tooltip) { if (Valid(idx)) _items[idx].Tooltip = tooltip; }
	public void SetItemDisabled(int idx, bool disabled) { if (Valid(idx)) _items[idx].Disabled = disabled; }
	/// <summary>
	/// This does nothing, unlike Godot, which opens the item list. Because _Pressed is not
	/// overridden either, pressing an OptionButton here never shows a list, and nothing in this
	/// class emits item_selected or item_focused.
	/// </summary>
	public void ShowPopup() { }
}

/// <summary>A button drawn with textures; its minimum size is the normal texture's.</summary>
public partial class TextureButton : BaseButton {
	public enum StretchModeEnum { Scale, Tile, Keep, KeepCentered, KeepAspect, KeepAspectCentered, KeepAspectCovered }

	private Texture2D? _normal;
	private bool _ignoreSize;

	public Texture2D? TextureNormal { get => _normal; set { _normal = value; UpdateMinimumSize(); } }
	public Texture2D? TexturePressed { get; set; }
	public Texture2D? TextureHover { get; set; }
	public Texture2D? TextureDisabled { get; set; }
	public Texture2D? TextureFocused { get; set; }
	public bool IgnoreTextureSize { get => _ignoreSize; set { _ignoreSize = value; UpdateMinimumSize(); } }
	public StretchModeEnum StretchMode { get; set; } = StretchModeEnum.Keep;
	public bool FlipH { get; set; }
	public bool FlipV { get; set; }

	private protected override Vector2 BuiltinMinimumSize() {
		if (_ignoreSize) return Vector2.Zero;
		var texture = _normal ?? TexturePressed ?? TextureHover;
		return texture?.GetSize() ?? Vector2.Zero;
	}
}
