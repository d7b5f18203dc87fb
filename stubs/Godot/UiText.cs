// Stand-in for the Godot engine's C# API: text controls (Label, RichTextLabel, LineEdit,
// TextEdit). Text is kept and read back; a focused LineEdit or TextEdit edits its text from the
// key events it is handed (printable characters, Backspace, Delete, arrows, Enter).
using System.Text;
using System.Text.RegularExpressions;

namespace Godot;

/// <summary>Shows plain text; its minimum size is an estimate from the font size and the lines.</summary>
public partial class Label : Control {
	private string _text = string.Empty;
	private TextServer.AutowrapMode _autowrap;
	private bool _clipText;
	private TextServer.OverrunBehavior _overrun;
	private bool _uppercase;

	public Label() { MouseFilter = MouseFilterEnum.Ignore; SizeFlagsVertical = SizeFlags.ShrinkCenter; }

	public string Text { get => _text; set { if (_text == value) return; _text = value ?? string.Empty; UpdateMinimumSize(); QueueRedraw(); } }
	public HorizontalAlignment HorizontalAlignment { get; set; }
	public VerticalAlignment VerticalAlignment { get; set; }
	public TextServer.AutowrapMode AutowrapMode { get => _autowrap; set { _autowrap = value; UpdateMinimumSize(); } }
	public bool ClipText { get => _clipText; set { _clipText = value; UpdateMinimumSize(); } }
	public TextServer.OverrunBehavior TextOverrunBehavior { get => _overrun; set { _overrun = value; UpdateMinimumSize(); } }
	public bool Uppercase { get => _uppercase; set { _uppercase = value; UpdateMinimumSize(); } }
	public TextServer.JustificationFlag JustificationFlags { get; set; } = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound | TextServer.JustificationFlag.SkipLastLine | TextServer.JustificationFlag.DoNotSkipSingleLine;
	public int VisibleCharacters { get; set; } = -1;
	public float VisibleRatio { get; set; } = 1f;
	public int LinesSkipped { get; set; }
	public int MaxLinesVisible { get; set; } = -1;

	private string[] Lines() => (_uppercase ? _text.ToUpperInvariant() : _text).Split('\n');

	/// <summary>
	/// Lines are counted by splitting on newlines only, so autowrapped text gives fewer lines than
	/// Godot, which counts the wrapped lines.
	/// </summary>
	public int GetLineCount() => Lines().Length;
	public int GetVisibleLineCount() => MaxLinesVisible >= 0 ? Math.Min(MaxLinesVisible, GetLineCount()) : GetLineCount();
	public int GetTotalCharacterCount() => _text.Replace("\n", string.Empty).Length;
	/// <summary>
	/// The line argument is ignored and every line gets the font's line height; Godot gives the
	/// height of the line asked for, or of the tallest line for -1.
	/// </summary>
	public int GetLineHeight(int line = -1) => (int)Font.LineHeight(FontSize());

	private protected override Vector2 BuiltinMinimumSize() {
		int fontSize = FontSize();
		var lines = Lines();
		int shown = MaxLinesVisible >= 0 ? Math.Min(MaxLinesVisible, lines.Length) : lines.Length;
		float lineHeight = Font.LineHeight(fontSize);
		float height = shown * lineHeight + Math.Max(0, shown - 1) * GetThemeConstant("line_spacing");
		float width = _autowrap != TextServer.AutowrapMode.Off || _clipText || _overrun != TextServer.OverrunBehavior.NoTrimming
			? 0 : lines.Max(l => Font.Estimate(l, fontSize).X);
		return new Vector2(width, Math.Max(height, lineHeight)) + StyleMinimum("normal", 0);
	}
}

/// <summary>Shows BBCode text. Text holds all the markup set or appended; GetParsedText strips it.</summary>
public partial class RichTextLabel : Control {
	public delegate void MetaClickedEventHandler(Variant meta);

	private readonly StringBuilder _text = new();
	private readonly Stack<string> _openTags = new();
	private VScrollBar? _vScroll;
	private bool _fitContent;

	public event MetaClickedEventHandler MetaClicked { add => AddHandler("meta_clicked", value); remove => RemoveHandler("meta_clicked", value); }
	public event Action Finished { add => AddHandler("finished", value); remove => RemoveHandler("finished", value); }

	public RichTextLabel() { ClipContents = true; }

	public string Text {
		get => _text.ToString();
		set { _text.Clear(); _openTags.Clear(); _text.Append(value ?? string.Empty); ContentChanged(); }
	}

	public bool BbcodeEnabled { get; set; }
	public bool FitContent { get => _fitContent; set { _fitContent = value; UpdateMinimumSize(); } }
	public bool ScrollActive { get; set; } = true;
	public bool ScrollFollowing { get; set; }
	public bool SelectionEnabled { get; set; }
	public bool ContextMenuEnabled { get; set; }
	public TextServer.AutowrapMode AutowrapMode { get; set; } = TextServer.AutowrapMode.WordSmart;
	public HorizontalAlignment HorizontalAlignment { get; set; }
	public VerticalAlignment VerticalAlignment { get; set; }
	public int VisibleCharacters { get; set; } = -1;
	public float VisibleRatio { get; set; } = 1f;

	/// <summary>Adds BBCode (parsed when BbcodeEnabled) to the end.</summary>
	public void AppendText(string bbcode) { _text.Append(bbcode ?? string.Empty); ContentChanged(); }

	/// <summary>Adds plain text to the end (brackets shown as they are).</summary>
	public void AddText(string text) { _text.Append(BbcodeEnabled ? (text ?? string.Empty).Replace("[", "[lb]") : text); ContentChanged(); }

	public void Newline() { _text.Append('\n'); ContentChanged(); }

	public void Clear() {
		_text.Clear();
		_openTags.Clear();
		ContentChanged();
	}

	public void PushColor(Color color) => Push($"color=#{color.ToHtml()}", "color");
	public void PushBold() => Push("b", "b");
	public void PushItalics() => Push("i", "i");

	private void Push(string open, string close) {
		_text.Append('[').Append(open).Append(']');
		_openTags.Push(close);
	}

	public void Pop() {
		if (_openTags.Count > 0) { _text.Append("[/").Append(_openTags.Pop()).Append(']'); ContentChanged(); }
	}

	public void PopAll() { while (_openTags.Count > 0) Pop(); }

	/// <summary>The text without BBCode tags ([lb] and [rb] become brackets). As in Godot, a tag
	/// it does not know (e.g. "[Dead]") is shown as written.</summary>
	public string GetParsedText() {
		var text = _text.ToString();
		if (!BbcodeEnabled) return text;
		text = text.Replace("[lb]", "\u0001").Replace("[rb]", "\u0002");
		text = Regex.Replace(text, @"\[/?(?:b|i|u|s|code|p|center|left|right|fill|indent|url|hint|img|font|font_size|color|bgcolor|fgcolor|outline_size|outline_color|table|cell|ul|ol|wave|tornado|shake|fade|rainbow|pulse)(?:[= ][^\]]*)?\]", string.Empty);
		return text.Replace('\u0001', '[').Replace('\u0002', ']');
	}

	public int GetTotalCharacterCount() => GetParsedText().Length;
	/// <summary>
	/// Counts the newline-separated lines of the parsed text, without wrapping, where Godot counts
	/// wrapped lines.
	/// </summary>
	public int GetLineCount() => GetParsedText().Split('\n').Length;
	public int GetContentHeight() => (int)(GetLineCount() * Font.LineHeight(FontSize("normal_font_size")));
	/// <summary>
	/// Returns the control's own width, where Godot gives the width of the laid-out content.
	/// </summary>
	public int GetContentWidth() => (int)Size.X;
	/// <summary>
	/// Does nothing here; Godot scrolls the view to the given line.
	/// </summary>
	public void ScrollToLine(int line) { }
	/// <summary>
	/// Always empty here, even with SelectionEnabled; Godot returns the selected text.
	/// </summary>
	public string GetSelectedText() => string.Empty;

	/// <summary>The label's own vertical scroll bar, tracking the content height.</summary>
	public VScrollBar GetVScrollBar() {
		_vScroll ??= new VScrollBar();
		_vScroll.MaxValue = GetContentHeight();
		_vScroll.Page = Size.Y;
		return _vScroll;
	}

	private void ContentChanged() {
		if (ScrollFollowing && _vScroll is not null) {
			_vScroll.MaxValue = GetContentHeight();
			_vScroll.Value = _vScroll.MaxValue;
		}
		if (_fitContent) UpdateMinimumSize();
		QueueRedraw();
		EmitSignal("finished");
	}

	private protected override Vector2 BuiltinMinimumSize() {
		var style = StyleMinimum("normal", 0);
		if (!_fitContent) return style;
		int fontSize = FontSize("normal_font_size");
		var lines = GetParsedText().Split('\n');
		float width = AutowrapMode == TextServer.AutowrapMode.Off ? lines.Max(l => Font.Estimate(l, fontSize).X) : 0;
		return new Vector2(width, lines.Length * Font.LineHeight(fontSize)) + style;
	}
}

/// <summary>A one-line text field.</summary>
public partial class LineEdit : Control {
	public delegate void TextChangedEventHandler(string newText);
	public delegate void TextSubmittedEventHandler(string newText);
	public delegate void TextChangeRejectedEventHandler(string rejectedSubstring);

	private string _text = string.Empty;
	private int _caret;
	private int _maxLength;
	private int _selFrom = -1, _selTo = -1;

	public event TextChangedEventHandler TextChanged { add => AddHandler("text_changed", value); remove => RemoveHandler("text_changed", value); }
	public event TextSubmittedEventHandler TextSubmitted { add => AddHandler("text_submitted", value); remove => RemoveHandler("text_submitted", value); }
	public event TextChangeRejectedEventHandler TextChangeRejected { add => AddHandler("text_change_rejected", value); remove => RemoveHandler("text_change_rejected", value); }

	public LineEdit() {
		FocusMode = FocusModeEnum.All;
		MouseDefaultCursorShape = CursorShape.Ibeam;
	}

	/// <summary>The text; setting it keeps MaxLength and emits nothing.</summary>
	public string Text {
		get => _text;
		set {
			var text = value ?? string.Empty;
			if (_maxLength > 0 && text.Length > _maxLength) text = text[.._maxLength];
			_text = text;
			_caret = Math.Min(_caret, _text.Length);
			Deselect();
			QueueRedraw();
		}
	}

	public int MaxLength {
		get => _maxLength;
		set {
			_maxLength = Math.Max(0, value);
			if (_maxLength > 0 && _text.Length > _maxLength) Text = _text[.._maxLength];
		}
	}

	public int CaretColumn { get => _caret; set => _caret = Math.Clamp(value, 0, _text.Length); }
	public string PlaceholderText { get; set; } = string.Empty;
	public bool Editable { get; set; } = true;
	public bool Secret { get; set; }
	public string SecretCharacter { get; set; } = "•";
	public HorizontalAlignment Alignment { get; set; }
	public bool ExpandToTextLength { get; set; }
	public bool ContextMenuEnabled { get; set; } = true;
	public bool ClearButtonEnabled { get; set; }
	public bool ShortcutKeysEnabled { get; set; } = true;
	public bool SelectingEnabled { get; set; } = true;
	public bool CaretBlink { get; set; }
	public bool Flat { get; set; }
	public bool KeepEditingOnTextSubmit { get; set; }

	public void Clear() {
		if (_text.Length == 0) return;
		_text = string.Empty;
		_caret = 0;
		Deselect();
		EmitSignal("text_changed", _text);
	}

	public void InsertTextAtCaret(string text) {
		DeleteSelection();
		text ??= string.Empty;
		if (_maxLength > 0) {
			int room = Math.Max(0, _maxLength - _text.Length);
			if (text.Length > room) {
				EmitSignal("text_change_rejected", text[room..]);
				text = text[..room];
			}
		}
		if (text.Length == 0) return;
		_text = _text.Insert(_caret, text);
		_caret += text.Length;
		TextEdited();
	}

	public void DeleteCharAtCaret() {
		if (DeleteSelection()) { TextEdited(); return; }
		if (_caret >= _text.Length) return;
		_text = _text.Remove(_caret, 1);
		TextEdited();
	}

	public void DeleteText(int fromColumn, int toColumn) {
		fromColumn = Math.Clamp(fromColumn, 0, _text.Length);
		toColumn = Math.Clamp(toColumn, fromColumn, _text.Length);
		if (toColumn == fromColumn) return;
		_text = _text.Remove(fromColumn, toColumn - fromColumn);
		_caret = Math.Min(_caret, _text.Length);
		TextEdited();
	}

	public void Select(int from = 0, int to = -1) {
		if (!SelectingEnabled) return;
		if (to < 0 || to > _text.Length) to = _text.Length;
		from = Math.Clamp(from, 0, to);
		(_selFrom, _selTo) = from == to ? (-1, -1) : (from, to);
	}

	public void SelectAll() => Select();
	public void Deselect() => (_selFrom, _selTo) = (-1, -1);
	public bool HasSelection() => _selFrom >= 0 && _selTo > _selFrom;
	public string GetSelectedText() => HasSelection() ? _text[_selFrom.._selTo] : string.Empty;
	public int GetSelectionFromColumn() => HasSelection() ? _selFrom : 0;
	public int GetSelectionToColumn() => HasSelection() ? _selTo : 0;
	public bool IsEditing() => HasFocus() && Editable;

	private bool DeleteSelection() {
		if (!HasSelection()) return false;
		_text = _text.Remove(_selFrom, _selTo - _selFrom);
		_caret = _selFrom;
		Deselect();
		return true;
	}

	private void TextEdited() {
		QueueRedraw();
		EmitSignal("text_changed", _text);
	}

	/// <summary>Editing from keys while focused: characters, Backspace, Delete, caret moves, Enter submits.</summary>
	public override void _GuiInput(InputEvent @event) {
		if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true } click) {
			// The caret column comes from dividing the click's x by a fixed character width, not
			// from the shaped glyph positions Godot uses.
			_caret = Math.Clamp((int)MathF.Round(click.Position.X / Font.CharWidth(FontSize())), 0, _text.Length);
			Deselect();
			AcceptEvent();
			return;
		}
		if (@event is not InputEventKey key || !key.Pressed || !HasFocus()) return;
		var code = key.Keycode != Key.None ? key.Keycode : key.PhysicalKeycode;
		switch (code) {
			case Key.Enter or Key.KpEnter:
				EmitSignal("text_submitted", _text);
				AcceptEvent();
				return;
			case Key.Backspace:
				if (Editable) {
					if (DeleteSelection()) TextEdited();
					else if (_caret > 0) { _text = _text.Remove(_caret - 1, 1); _caret--; TextEdited(); }
				}
				AcceptEvent();
				return;
			case Key.Delete:
				if (Editable) DeleteCharAtCaret();
				AcceptEvent();
				return;
			case Key.Left: _caret = Math.Max(0, _caret - 1); Deselect(); AcceptEvent(); return;
			case Key.Right: _caret = Math.Min(_text.Length, _caret + 1); Deselect(); AcceptEvent(); return;
			case Key.Home: _caret = 0; Deselect(); AcceptEvent(); return;
			case Key.End: _caret = _text.Length; Deselect(); AcceptEvent(); return;
		}
		// Ctrl+A is the only shortcut handled here; Godot's LineEdit also handles copy, cut,
		// paste, undo, Shift selection and word moves.
		if (key.CtrlPressed && code == Key.A) { SelectAll(); AcceptEvent(); return; }
		if (key.Unicode >= 32 && key.Unicode != 127 && !key.CtrlPressed && !key.AltPressed && !key.MetaPressed) {
			if (Editable) InsertTextAtCaret(char.ConvertFromUtf32((int)key.Unicode));
			AcceptEvent();
		}
	}

	private protected override Vector2 BuiltinMinimumSize() {
		int fontSize = FontSize();
		float width = GetThemeConstant("minimum_character_width") * Font.CharWidth(fontSize);
		if (ExpandToTextLength) width = Math.Max(width, Font.Estimate(_text, fontSize).X);
		return new Vector2(width, Font.LineHeight(fontSize)) + StyleMinimum("normal", 4);
	}
}

/// <summary>A multi-line text editor.</summary>
public partial class TextEdit : Control {
	public enum LineWrappingModeEnum { None, Boundary }

	private string _text = string.Empty;
	private int _line, _column;

	public event Action TextChanged { add => AddHandler("text_changed", value); remove => RemoveHandler("text_changed", value); }
	public event Action TextSet { add => AddHandler("text_set", value); remove => RemoveHandler("text_set", value); }
	public event Action CaretChanged { add => AddHandler("caret_changed", value); remove => RemoveHandler("caret_changed", value); }

	public TextEdit() {
		FocusMode = FocusModeEnum.All;
		MouseDefaultCursorShape = CursorShape.Ibeam;
		ClipContents = true;
	}

	public string Text {
		get => _text;
		set { _text = value ?? string.Empty; _line = Math.Min(_line, GetLineCount() - 1); _column = Math.Min(_column, GetLine(_line).Length); EmitSignal("text_set"); }
	}

	public string PlaceholderText { get; set; } = string.Empty;
	public bool Editable { get; set; } = true;
	public LineWrappingModeEnum WrapMode { get; set; }

	private string[] Lines() => _text.Split('\n');
	public int GetLineCount() => Lines().Length;
	public string GetLine(int line) { var lines = Lines(); return line >= 0 && line < lines.Length ? lines[line] : string.Empty; }
	/// <summary>
	/// Only one caret is kept, so caretIndex is ignored, as are the viewport and wrap arguments of
	/// the setters below; Godot supports several carets.
	/// </summary>
	public int GetCaretLine(int caretIndex = 0) => _line;
	public int GetCaretColumn(int caretIndex = 0) => _column;
	public void SetCaretLine(int line, bool adjustViewport = true, bool canBeHidden = true, int wrapIndex = 0, int caretIndex = 0) { _line = Math.Clamp(line, 0, GetLineCount() - 1); _column = Math.Min(_column, GetLine(_line).Length); EmitSignal("caret_changed"); }
	public void SetCaretColumn(int column, bool adjustViewport = true, int caretIndex = 0) { _column = Math.Clamp(column, 0, GetLine(_line).Length); EmitSignal("caret_changed"); }
	/// <summary>
	/// Emits only text_changed; Godot also emits text_set when clear() is called.
	/// </summary>
	public void Clear() { _text = string.Empty; _line = _column = 0; EmitSignal("text_changed"); }

	private int CaretOffset() => Lines().Take(_line).Sum(l => l.Length + 1) + _column;

	public void InsertTextAtCaret(string text, int caretIndex = -1) {
		int at = CaretOffset();
		_text = _text.Insert(at, text ?? string.Empty);
		at += (text ?? string.Empty).Length;
		var before = _text[..at].Split('\n');
		_line = before.Length - 1;
		_column = before[^1].Length;
		EmitSignal("text_changed");
	}

	public override void _GuiInput(InputEvent @event) {
		// Only Enter, Backspace and printable characters are handled, and caret_changed is never
		// emitted while typing; Godot's TextEdit also moves the caret with the arrow keys, deletes
		// with Delete and emits caret_changed when the caret moves.
		if (@event is not InputEventKey { Pressed: true } key || !HasFocus()) return;
		var code = key.Keycode != Key.None ? key.Keycode : key.PhysicalKeycode;
		if (code is Key.Enter or Key.KpEnter) {
			if (Editable) InsertTextAtCaret("\n");
			AcceptEvent();
		} else if (code == Key.Backspace) {
			int at = CaretOffset();
			if (Editable && at > 0) {
				_text = _text.Remove(at - 1, 1);
				var before = _text[..(at - 1)].Split('\n');
				_line = before.Length - 1;
				_column = before[^1].Length;
				EmitSignal("text_changed");
			}
			AcceptEvent();
		} else if (key.Unicode >= 32 && key.Unicode != 127 && !key.CtrlPressed && !key.AltPressed && !key.MetaPressed) {
			if (Editable) InsertTextAtCaret(char.ConvertFromUtf32((int)key.Unicode));
			AcceptEvent();
		}
	}
}
