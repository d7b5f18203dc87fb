/*
 * Builds and runs an in-game debug console overlay: a dimmed full-screen layer with a scrolling
 * log above a single-line command input. On ready it builds its controls in code, subscribes to
 * ConsoleService's EntryAdded and Cleared events to mirror the service's entries as timestamped
 * lines, and then starts hidden. The console_toggle action shows and hides it. While it is open,
 * Escape closes it and Up/Down step through a local history of submitted commands. Submitted text
 * is trimmed, recorded and passed to ConsoleService.SubmitLocalCommand, and _ExitTree unsubscribes
 * and reports the overlay closed.
 */
using System;
using System.Collections.Generic;
using ButlersMansion.Core.DebugConsole;
using Godot;

namespace ButlersMansion.UI.DebugConsole;

public partial class ConsoleOverlay : CanvasLayer
{
	/// <summary>
	/// Set in _EnterTree and cleared in _ExitTree only if it still points at this overlay, so an
	/// overlay that entered later keeps its reference when an older one exits.
	/// </summary>
	public static ConsoleOverlay? Instance { get; private set; }

	public bool IsOpen { get; private set; }

	private Control _root = null!;
	private RichTextLabel _output = null!;
	private LineEdit _input = null!;
	private readonly List<string> _history = new();
	/// <summary>
	/// -1 means history is not being browsed. Otherwise it indexes _history, and the value
	/// _history.Count stands for the empty line below the newest entry.
	/// </summary>
	private int _historyIndex = -1;
	private const int ConsoleFontSize = 11;
	private const int ConsoleLineSeparation = 0;
	private const int InputMinHeight = 20;

	public override void _EnterTree()
	{
		Instance = this;
		// Layer 200 draws the console above canvas layers that have lower layer numbers.
		Layer = 200;
	}

	public override void _Ready()
	{
		BuildUi();
		// BuildUi must run first because RenderAll inside BindConsole writes into _output.
		BindConsole();
		// Needs _root and _input from BuildUi, and it also tells the service that the overlay
		// starts closed.
		SetOpen(false);
	}

	public override void _ExitTree()
	{
		if (ConsoleService.Instance != null)
		{
			ConsoleService.Instance.EntryAdded -= OnEntryAdded;
			ConsoleService.Instance.Cleared -= OnCleared;
			ConsoleService.Instance.SetOverlayOpen(false);
		}

		if (Instance == this)
			Instance = null;
	}

	public override void _Input(InputEvent @event)
	{
		// Only fresh key presses pass this check, so releases and autorepeat echoes are ignored
		// and holding Up moves one history step.
		if (@event is not InputEventKey key || !key.Pressed || key.Echo)
			return;

		if (@event.IsActionPressed("console_toggle"))
		{
			SetOpen(!IsOpen);
			// Marking the event handled keeps the toggle key from reaching other nodes.
			GetViewport().SetInputAsHandled();
			return;
		}

		if (!IsOpen)
			return;

		switch (EventKey(key))
		{
			case Key.Escape:
				SetOpen(false);
				GetViewport().SetInputAsHandled();
				break;
			case Key.Up:
				RecallHistory(-1);
				GetViewport().SetInputAsHandled();
				break;
			case Key.Down:
				RecallHistory(1);
				GetViewport().SetInputAsHandled();
				break;
		}
	}

	private void BuildUi()
	{
		_root = new Control
		{
			Name = "Root",
			MouseFilter = Control.MouseFilterEnum.Stop,
		};
		_root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		AddChild(_root);

		var dim = new ColorRect
		{
			Name = "Dim",
			Color = new Color(0f, 0f, 0f, 0.18f),
			MouseFilter = Control.MouseFilterEnum.Stop,
		};
		dim.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		_root.AddChild(dim);

		// The panel spans the top 46% of the screen, inset 10px on the left, top and right and 4px
		// above its bottom anchor.
		var panel = new PanelContainer
		{
			Name = "Panel",
			MouseFilter = Control.MouseFilterEnum.Stop,
			AnchorLeft = 0f,
			AnchorTop = 0f,
			AnchorRight = 1f,
			AnchorBottom = 0.46f,
			OffsetLeft = 10f,
			OffsetTop = 10f,
			OffsetRight = -10f,
			OffsetBottom = -4f,
		};
		_root.AddChild(panel);

		var margin = new MarginContainer
		{
			Name = "Margin",
		};
		margin.AddThemeConstantOverride("margin_left", 8);
		margin.AddThemeConstantOverride("margin_top", 6);
		margin.AddThemeConstantOverride("margin_right", 8);
		margin.AddThemeConstantOverride("margin_bottom", 6);
		panel.AddChild(margin);

		var content = new VBoxContainer
		{
			Name = "Content",
		};
		margin.AddChild(content);

		_output = new RichTextLabel
		{
			Name = "Output",
			ScrollFollowing = true,
			SelectionEnabled = true,
			MouseFilter = Control.MouseFilterEnum.Stop,
		};
		_output.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
		_output.AddThemeFontSizeOverride("normal_font_size", ConsoleFontSize);
		_output.AddThemeFontSizeOverride("bold_font_size", ConsoleFontSize);
		_output.AddThemeFontSizeOverride("italics_font_size", ConsoleFontSize);
		_output.AddThemeFontSizeOverride("bold_italics_font_size", ConsoleFontSize);
		_output.AddThemeFontSizeOverride("mono_font_size", ConsoleFontSize);
		_output.AddThemeConstantOverride("line_separation", ConsoleLineSeparation);
		content.AddChild(_output);

		_input = new LineEdit
		{
			Name = "Input",
			PlaceholderText = "Enter console command",
			CustomMinimumSize = new Vector2(0f, InputMinHeight),
			KeepEditingOnTextSubmit = true,
		};
		_input.AddThemeFontSizeOverride("font_size", ConsoleFontSize);
		_input.AddThemeConstantOverride("minimum_character_width", 0);
		ApplyCompactInputStyle(_input);
		_input.TextSubmitted += OnTextSubmitted;
		content.AddChild(_input);
	}

	private void BindConsole()
	{
		var service = ConsoleService.Instance;
		// With no service, nothing is subscribed and the output stays empty, which matches the
		// null check in _ExitTree.
		if (service == null)
			return;

		service.EntryAdded += OnEntryAdded;
		service.Cleared += OnCleared;
		RenderAll();
	}

	private void SetOpen(bool open)
	{
		IsOpen = open;
		_root.Visible = open;
		ConsoleService.Instance?.SetOverlayOpen(open);
		if (open)
		{
			Input.MouseMode = Input.MouseModeEnum.Visible;
			_input.GrabFocus();
			_input.CaretColumn = _input.Text.Length;
		}
		else
		{
			_input.ReleaseFocus();
			// Closing resets browsing so the next Up starts from the newest command again.
			_historyIndex = -1;
		}
	}

	private void OnTextSubmitted(string text)
	{
		var cleaned = text.Trim();
		if (cleaned.Length == 0)
		{
			FocusInput();
			return;
		}

		// Every non-empty submission is appended, including repeats of earlier commands.
		_history.Add(cleaned);
		_historyIndex = -1;
		_input.Clear();
		ConsoleService.Instance?.SubmitLocalCommand(cleaned);
		FocusInput();
		// The deferred call runs after the current event handling, so focus returns to the input
		// even if something during this frame takes it.
		Callable.From(FocusInput).CallDeferred();
	}

	private void FocusInput()
	{
		_input.GrabFocus();
		_input.CaretColumn = _input.Text.Length;
	}

	private static void ApplyCompactInputStyle(LineEdit input)
	{
		input.AddThemeStyleboxOverride("normal", CreateInputStyle(new Color(0.04f, 0.045f, 0.05f, 0.96f), new Color(0.24f, 0.27f, 0.31f, 1f)));
		input.AddThemeStyleboxOverride("focus", CreateInputStyle(new Color(0.045f, 0.05f, 0.055f, 0.98f), new Color(0.44f, 0.58f, 0.78f, 1f)));
		input.AddThemeStyleboxOverride("read_only", CreateInputStyle(new Color(0.03f, 0.03f, 0.035f, 0.9f), new Color(0.14f, 0.15f, 0.17f, 1f)));
	}

	private static StyleBoxFlat CreateInputStyle(Color background, Color border)
	{
		return new StyleBoxFlat
		{
			BgColor = background,
			BorderColor = border,
			BorderWidthLeft = 1,
			BorderWidthTop = 1,
			BorderWidthRight = 1,
			BorderWidthBottom = 1,
			CornerRadiusTopLeft = 0,
			CornerRadiusTopRight = 0,
			CornerRadiusBottomRight = 0,
			CornerRadiusBottomLeft = 0,
			ContentMarginLeft = 5f,
			ContentMarginTop = 1f,
			ContentMarginRight = 5f,
			ContentMarginBottom = 1f,
		};
	}

	private void RecallHistory(int direction)
	{
		if (_history.Count == 0)
			return;

		// Browsing starts from Count, so the first Up (direction -1) lands on the newest entry.
		if (_historyIndex < 0)
			_historyIndex = _history.Count;

		// Example with 3 entries: the first Up goes -1 → 3 → 2, the newest entry. Repeated Up
		// stops at 0, and Down past 2 reaches 3, which empties the input.
		_historyIndex = Mathf.Clamp(_historyIndex + direction, 0, _history.Count);
		_input.Text = _historyIndex == _history.Count ? string.Empty : _history[_historyIndex];
		_input.CaretColumn = _input.Text.Length;
	}

	private void RenderAll()
	{
		// Clearing before the replay keeps a re-render from duplicating lines.
		_output.Clear();
		var service = ConsoleService.Instance;
		if (service == null)
			return;

		foreach (var entry in service.Entries)
			AppendEntry(entry);
	}

	private void OnEntryAdded(ConsoleEntry entry)
	{
		AppendEntry(entry);
	}

	private void OnCleared()
	{
		_output.Clear();
	}

	private void AppendEntry(ConsoleEntry entry)
	{
		var source = string.IsNullOrWhiteSpace(entry.Source) ? "Console" : entry.Source;
		// A negative PeerId omits the peer tag, while PeerId 2 gives " peer=2".
		var peer = entry.PeerId >= 0 ? $" peer={entry.PeerId}" : string.Empty;
		var severity = SeverityLabel(entry.Severity);
		// Produces lines such as "14:03:09 WRN [Console peer=2] text". AppendText adds the text
		// as-is, without parsing BBCode.
		_output.AppendText($"{entry.Timestamp:HH:mm:ss} {severity} [{source}{peer}] {entry.Message}\n");
	}

	private static string SeverityLabel(ConsoleEntrySeverity severity)
	{
		// Any severity not listed here is shown as INF.
		return severity switch
		{
			ConsoleEntrySeverity.Warning => "WRN",
			ConsoleEntrySeverity.Error => "ERR",
			ConsoleEntrySeverity.Command => "CMD",
			ConsoleEntrySeverity.Chat => "CHT",
			_ => "INF",
		};
	}

	private static Key EventKey(InputEventKey key)
	{
		// Prefers the physical keycode, so keys match by position, and falls back to Keycode when
		// the event carries no physical keycode.
		return key.PhysicalKeycode == Key.None ? key.Keycode : key.PhysicalKeycode;
	}
}
