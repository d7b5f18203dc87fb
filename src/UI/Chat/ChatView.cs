/*
 * Renders a chat panel in the lower-left HUD corner. It lists incoming messages as
 * BBCode-formatted lines and offers a hidden single-line field for sending. _Ready positions the
 * control and builds a backdrop, margin and vertical stack that hold the history label and the
 * input; AppendMessage and FlashBackdrop do nothing until then. Key presses drive a small state
 * machine around IsTyping: chat_open shows and focuses the field, while Escape or a submit hides
 * it, and Up/Down walk a bounded list of sent lines through _historyIndex. Appending a message or
 * opening the field flashes the backdrop to a higher alpha, then tweens it back to idle.
 */
using System.Collections.Generic;
using ButlersMansion.UI.Hud.Layout;
using ButlersMansion.UI.Theme;
using Godot;
using ButlersMansion.Network.Protocol.Packets;

namespace ButlersMansion.UI.Chat;

/// <summary>
/// The chat panel pinned to the lower-left corner: a fading history list plus a
/// single-line input that stays hidden until the player opens it with <c>chat_open</c>.
/// While the input is open, Escape closes it again and Up/Down recall previously sent lines.
///
/// Opening chat forces the mouse cursor visible for typing. Closing releases the input's
/// focus and hides it, so the next <c>chat_open</c> press re-opens the field.
/// </summary>
internal partial class ChatView : Control
{
    /// <summary>
    /// Size and margin handed to HudEdgeLayout.Place, which anchors the whole control against the
    /// bottom-left edge.
    /// </summary>
    private const float PanelWidth = 420f;
    private const float PanelHeight = 184f;
    private const float EdgeMargin = 16f;
    private const int HistoryFontSize = 12;
    private const int InputFontSize = 12;
    private const int InputMinHeight = 22;
    /// <summary>
    /// Caps how many sent lines Up/Down can recall; RememberSent drops the oldest line once the cap
    /// is reached.
    /// </summary>
    private const int MaxSentHistory = 50;
    /// <summary>
    /// These alphas go into the backdrop's SelfModulate. A flash jumps to 0.65, then eases back to
    /// 0.30 over 4 seconds.
    /// </summary>
    private const float BackdropIdleAlpha = 0.30f;
    private const float BackdropActiveAlpha = 0.65f;
    private const float BackdropFadeSeconds = 4f;

    /// <summary>
    /// A static readonly field, so the scheme returned by UiColorScheme.Current is captured once,
    /// when the class is first used.
    /// </summary>
    private static readonly UiColorScheme Colors = UiColorScheme.Current;

    /// <summary>
    /// These are assigned in BuildUi. Anything that touches them before _Ready runs finds null,
    /// which is why AppendMessage and FlashBackdrop check first.
    /// </summary>
    private PanelContainer _backdrop = null!;
    private RichTextLabel _history = null!;
    private LineEdit _input = null!;
    /// <summary>
    /// Kept so a new flash can kill a fade that is still running instead of starting a second
    /// tween.
    /// </summary>
    private Tween? _backdropTween;
    private readonly List<string> _sentHistory = new();
    /// <summary>
    /// The value -1 means the player is not browsing. A value equal to _sentHistory.Count means the
    /// player has stepped past the newest line, which shows a blank field.
    /// </summary>
    private int _historyIndex = -1;

    public bool IsTyping { get; private set; }

    public override void _Ready()
    {
        // Let mouse clicks fall through to the game.
        MouseFilter = MouseFilterEnum.Ignore;

        HudEdgeLayout.Place(
            this,
            HudEdgeZone.BottomLeft,
            new Vector2(PanelWidth, PanelHeight),
            EdgeMargin);

        BuildUi();
        // Start at idle alpha; the first flash happens on the first message or the first time chat
        // is opened.
        SetBackdropAlpha(BackdropIdleAlpha);
    }

    /// <summary>
    /// Opens the input on <c>chat_open</c>; while typing, Escape closes it back to the
    /// view-only state and Up/Down walk through previously sent lines.
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        // Only fresh key presses get through. Releases and auto-repeat echoes are ignored, so
        // holding Up steps back one line per press.
        if (@event is not InputEventKey eventKey || !eventKey.Pressed || eventKey.Echo)
        {
            return;
        }

        // The open action is checked only while closed, so pressing the same key while typing is
        // not consumed here. Marking the event handled keeps later handlers, such as the game and
        // the just-focused field, from also receiving it.
        if (!IsTyping && @event.IsActionPressed("chat_open"))
        {
            OpenInput();
            GetViewport().SetInputAsHandled();
            return;
        }

        // While closed, every other key is left for the game.
        if (!IsTyping)
        {
            return;
        }

        if (@event.IsActionPressed("ui_cancel"))
        {
            CloseInput();
            GetViewport().SetInputAsHandled();
            return;
        }

        // The physical key is used so Up/Down match by position regardless of keyboard layout.
        Key keycode = EventKey(eventKey);
        if (keycode == Key.Up)
        {
            // A direction of -1 moves toward older lines and +1 toward newer ones; RecallHistory
            // clamps at both ends.
            RecallHistory(-1);
            GetViewport().SetInputAsHandled();
        }
        else if (keycode == Key.Down)
        {
            RecallHistory(1);
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>Invoked with the trimmed, non-empty line on Enter-commit.</summary>
    public void SetSendCallback(System.Action<string> sendCallback)
    {
        _sendCallback = sendCallback;
    }

    /// <summary>
    /// Null until SetSendCallback is called. OnTextSubmitted uses ?. here, so a submit without a
    /// callback still records the line and closes the field.
    /// </summary>
    private System.Action<string>? _sendCallback;

    /// <summary>Adds a message and flashes the backdrop. Ignored until the view has been built in _Ready.</summary>
    public void AppendMessage(ChatMessage message)
    {
        if (_history is null)
        {
            return;
        }

        // Text is appended to the existing content, and ScrollFollowing keeps the view pinned to
        // the newest line.
        _history.AppendText(FormatLine(message));
        _history.AppendText("\n");
        FlashBackdrop();
    }

    private void BuildUi()
    {
        _backdrop = new PanelContainer
        {
            Name = "Backdrop",
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _backdrop.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _backdrop.AddThemeStyleboxOverride("panel", CreateBackdropStyle());
        AddChild(_backdrop);

        var margin = new MarginContainer { Name = "Margin", MouseFilter = MouseFilterEnum.Ignore };
        margin.AddThemeConstantOverride("margin_left", 8);
        margin.AddThemeConstantOverride("margin_top", 6);
        margin.AddThemeConstantOverride("margin_right", 8);
        margin.AddThemeConstantOverride("margin_bottom", 6);
        _backdrop.AddChild(margin);

        var stack = new VBoxContainer { Name = "Stack" };
        stack.AddThemeConstantOverride("separation", 4);
        margin.AddChild(stack);

        // BBCode must be on for the markup built by FormatLine to render. The mouse filter starts
        // as Ignore and is switched by SetHistoryInteractive.
        _history = new RichTextLabel
        {
            Name = "History",
            BbcodeEnabled = true,
            ScrollFollowing = true,
            SelectionEnabled = true,
            FitContent = false,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _history.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _history.SizeFlagsVertical = SizeFlags.ExpandFill;
        _history.AddThemeFontSizeOverride("normal_font_size", HistoryFontSize);
        _history.AddThemeFontSizeOverride("bold_font_size", HistoryFontSize);
        _history.AddThemeFontSizeOverride("italics_font_size", HistoryFontSize);
        _history.AddThemeFontSizeOverride("bold_italics_font_size", HistoryFontSize);
        _history.AddThemeConstantOverride("line_separation", 0);
        _history.AddThemeColorOverride("default_color", Colors.TextPrimary);
        stack.AddChild(_history);
        ApplyThinScrollbar(_history);

        // MaxLength comes from the send packet's body limit, so the field cannot hold more than a
        // request carries. The field starts hidden.
        _input = new LineEdit
        {
            Name = "Input",
            Visible = false,
            MaxLength = ChatSendRequestPacket.MaxBodyLength,
            PlaceholderText = "Say something",
            CustomMinimumSize = new Vector2(0f, InputMinHeight),
        };
        _input.AddThemeFontSizeOverride("font_size", InputFontSize);
        ApplyInputStyle(_input);
        // Pressing Enter in the field raises TextSubmitted, which sends the line and closes the
        // field.
        _input.TextSubmitted += OnTextSubmitted;
        stack.AddChild(_input);
    }

    private void OpenInput()
    {
        // Opening twice is a no-op, so the text and the recall position are not reset while the
        // player is typing.
        if (IsTyping)
        {
            return;
        }

        IsTyping = true;
        _input.Visible = true;
        _input.Text = string.Empty;
        _input.CaretColumn = 0;
        // Resetting to -1 makes the first Up start from the newest sent line.
        _historyIndex = -1;
        _input.GrabFocus();
        // Forces the cursor visible for typing; CloseInput does not change the mouse mode.
        Input.MouseMode = Input.MouseModeEnum.Visible;
        SetHistoryInteractive(true);
        FlashBackdrop();
    }

    private void CloseInput()
    {
        if (!IsTyping)
        {
            return;
        }

        IsTyping = false;
        // Releasing focus before hiding the field gives keys back to the game, so the next
        // chat_open reaches _Input again.
        _input.ReleaseFocus();
        _input.Visible = false;
        _historyIndex = -1;
        SetHistoryInteractive(false);
    }

    private void OnTextSubmitted(string text)
    {
        // A null becomes empty. A whitespace-only line is neither remembered nor sent, but it
        // still closes the field.
        string trimmed = (text ?? string.Empty).Trim();
        if (trimmed.Length > 0)
        {
            RememberSent(trimmed);
            _sendCallback?.Invoke(trimmed);
        }

        CloseInput();
    }

    private void RememberSent(string text)
    {
        // Consecutive duplicates are stored once: sending "hi" twice keeps one entry, while "hi",
        // "yo", "hi" keeps three.
        if (_sentHistory.Count > 0 && _sentHistory[^1] == text)
        {
            return;
        }

        // Removes index 0 before adding, so the list never exceeds MaxSentHistory (50) entries.
        if (_sentHistory.Count >= MaxSentHistory)
        {
            _sentHistory.RemoveAt(0);
        }

        _sentHistory.Add(text);
    }

    private void RecallHistory(int direction)
    {
        if (_sentHistory.Count == 0)
        {
            return;
        }

        // Example with three sent lines: the index starts at -1 and becomes 3. Up gives 2, the
        // newest line, and two more Ups give 0. Another Up clamps at 0, while Down from 2 reaches
        // 3 and clears the field.
        if (_historyIndex < 0)
        {
            _historyIndex = _sentHistory.Count;
        }

        _historyIndex = Mathf.Clamp(_historyIndex + direction, 0, _sentHistory.Count);
        _input.Text = _historyIndex == _sentHistory.Count ? string.Empty : _sentHistory[_historyIndex];
        // The caret moves to the end so the recalled line can be extended straight away.
        _input.CaretColumn = _input.Text.Length;
    }

    private void SetHistoryInteractive(bool interactive)
    {
        // STOP while typing lets a click on the history select text so the player can copy
        // previous chat. IGNORE when closed so clicks propagate normally.
        _history.MouseFilter = interactive ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
    }

    private static string FormatLine(ChatMessage message)
    {
        // A 24-hour hours:minutes stamp, drawn in a dimmed secondary color.
        string timestamp = message.Timestamp.ToString("HH:mm");
        string color = AlphaHex(Colors.TextSecondary, 0.6f);
        string body = EscapeBbcode(message.Body);

        // Announcements, system and match lines return before any sender is read, so they never
        // show a sender name.
        if (message.Kind == ChatMessageKind.Announcement)
        {
            // The fixed red [SYSTEM] tag is shown in bold before the body.
            return $"[color=#{color}][{timestamp}][/color] [b][color=#e25a5a][SYSTEM][/color][/b] {body}";
        }

        if (message.Kind is ChatMessageKind.Match or ChatMessageKind.System)
        {
            // ToHtml(false) drops the alpha byte, so the accent is opaque.
            string accent = Colors.AccentPrimary.ToHtml(false);
            return $"[color=#{color}][{timestamp}][/color] [color=#{accent}]{body}[/color]";
        }

        string sender = EscapeBbcode(message.SenderName);
        if (message.Channel == ChatChannel.Dead)
        {
            // A [Dead] tag plus muted colors marks the dead channel at a glance.
            string line = AlphaHex(Colors.TextSecondary, 0.78f);
            string nameColor = AlphaHex(Colors.TextSecondary, 0.55f);
            return $"[color=#{color}][{timestamp}][/color] [color=#{nameColor}][Dead][/color] [color=#{line}]{sender}: {body}[/color]";
        }

        // Normal chat colors only the sender name; the body keeps the label's default color.
        string senderColor = SenderColorFor(message.SenderPeerId).ToHtml(false);
        return $"[color=#{color}][{timestamp}][/color] [color=#{senderColor}]{sender}:[/color] {body}";
    }

    private static Color SenderColorFor(int peerId)
    {
        // The peer id picks a palette slot so players are tellable apart at a glance.
        int index = (int)((uint)peerId % (uint)SenderPalette.Length);
        return SenderPalette[index];
    }

    private static string AlphaHex(Color color, float alpha)
    {
        return UiColorScheme.WithAlpha(color, alpha).ToHtml(true); // true keeps alpha byte in the hex
    }

    private static string EscapeBbcode(string text)
    {
        // Null or empty text yields an empty string, so a missing sender or body does not throw.
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // "[lb]" renders a literal "[" so chat text can't inject markup.
        return text.Replace("[", "[lb]");
    }

    private static void ApplyThinScrollbar(RichTextLabel label)
    {
        // If the label has no scrollbar, it keeps the default look.
        VScrollBar? scrollbar = label.GetVScrollBar();
        if (scrollbar is null)
        {
            return;
        }

        scrollbar.CustomMinimumSize = new Vector2(6f, 0f);
        var grabber = new StyleBoxFlat
        {
            BgColor = UiColorScheme.WithAlpha(Colors.BorderSubtle, 0.55f),
            CornerRadiusTopLeft = 2,
            CornerRadiusTopRight = 2,
            CornerRadiusBottomLeft = 2,
            CornerRadiusBottomRight = 2,
        };
        var grabberHighlight = new StyleBoxFlat
        {
            BgColor = UiColorScheme.WithAlpha(Colors.AccentPrimary, 0.75f),
            CornerRadiusTopLeft = 2,
            CornerRadiusTopRight = 2,
            CornerRadiusBottomLeft = 2,
            CornerRadiusBottomRight = 2,
        };
        // A fully transparent track leaves only the thin grabber visible, both with and without
        // focus.
        var scrollBg = new StyleBoxFlat { BgColor = new Color(0f, 0f, 0f, 0f) };
        scrollbar.AddThemeStyleboxOverride("scroll", scrollBg);
        scrollbar.AddThemeStyleboxOverride("scroll_focus", scrollBg);
        scrollbar.AddThemeStyleboxOverride("grabber", grabber);
        scrollbar.AddThemeStyleboxOverride("grabber_highlight", grabberHighlight);
        scrollbar.AddThemeStyleboxOverride("grabber_pressed", grabberHighlight);
    }

    private static Key EventKey(InputEventKey key)
    {
        // Events created without a physical keycode fall back to the logical keycode.
        return key.PhysicalKeycode != Key.None ? key.PhysicalKeycode : key.Keycode;
    }

    private void FlashBackdrop()
    {
        if (_backdrop is null)
        {
            return;
        }

        // Killing the old tween stops two fades from fighting over alpha; each flash restarts from
        // the active level.
        _backdropTween?.Kill();
        SetBackdropAlpha(BackdropActiveAlpha);
        _backdropTween = CreateTween();
        // The "self_modulate:a" path tweens only the alpha channel. A cubic ease-out fades quickly
        // at first and then lingers near idle.
        _backdropTween
            .TweenProperty(_backdrop, "self_modulate:a", BackdropIdleAlpha, BackdropFadeSeconds)
            .SetTrans(Tween.TransitionType.Cubic)
            .SetEase(Tween.EaseType.Out);
    }

    private void SetBackdropAlpha(float alpha)
    {
        Color modulate = _backdrop.SelfModulate;
        // RGB is kept from the current modulate, so only the alpha changes.
        _backdrop.SelfModulate = new Color(modulate.R, modulate.G, modulate.B, alpha);
    }

    /// <summary>
    /// The base color is opaque; the visible translucency comes from SelfModulate, which scales it.
    /// Zero content margins leave all padding to the MarginContainer.
    /// </summary>
    private static StyleBoxFlat CreateBackdropStyle()
    {
        var box = new StyleBoxFlat
        {
            // SelfModulate controls alpha separately; this is the rest-state darkness.
            BgColor = new Color(Colors.SurfaceDeep.R, Colors.SurfaceDeep.G, Colors.SurfaceDeep.B, 1f),
            BorderColor = UiColorScheme.WithAlpha(Colors.BorderSubtle, 0.4f),
            BorderWidthLeft = 1,
            BorderWidthTop = 1,
            BorderWidthRight = 1,
            BorderWidthBottom = 1,
            CornerRadiusTopLeft = 3,
            CornerRadiusTopRight = 3,
            CornerRadiusBottomRight = 3,
            CornerRadiusBottomLeft = 3,
        };
        box.ContentMarginLeft = 0f;
        box.ContentMarginTop = 0f;
        box.ContentMarginRight = 0f;
        box.ContentMarginBottom = 0f;
        return box;
    }

    /// <summary>
    /// The focus style is darker and more opaque, with an accent border, so the open field stands
    /// out from its unfocused look.
    /// </summary>
    private static void ApplyInputStyle(LineEdit input)
    {
        input.AddThemeStyleboxOverride("normal", CreateInputStyle(new Color(0.04f, 0.045f, 0.05f, 0.85f), UiColorScheme.WithAlpha(Colors.BorderSubtle, 0.5f)));
        input.AddThemeStyleboxOverride("focus", CreateInputStyle(new Color(0.05f, 0.055f, 0.06f, 0.95f), Colors.AccentPrimary));
        input.AddThemeColorOverride("font_color", Colors.TextPrimary);
        input.AddThemeColorOverride("font_placeholder_color", UiColorScheme.WithAlpha(Colors.TextSecondary, 0.55f));
        input.AddThemeColorOverride("caret_color", Colors.AccentPrimary);
    }

    private static StyleBoxFlat CreateInputStyle(Color background, Color border)
    {
        var style = new StyleBoxFlat
        {
            BgColor = background,
            BorderColor = border,
            BorderWidthLeft = 1,
            BorderWidthTop = 1,
            BorderWidthRight = 1,
            BorderWidthBottom = 1,
            CornerRadiusTopLeft = 2,
            CornerRadiusTopRight = 2,
            CornerRadiusBottomRight = 2,
            CornerRadiusBottomLeft = 2,
        };
        style.ContentMarginLeft = 5f;
        style.ContentMarginTop = 2f;
        style.ContentMarginRight = 5f;
        style.ContentMarginBottom = 2f;
        return style;
    }

    /// <summary>
    /// Eight entries, indexed by SenderColorFor using the peer id modulo the array length.
    /// </summary>
    private static readonly Color[] SenderPalette =
    {
        new(1.00f, 0.81f, 0.54f, 1f), // butter gold
        new(0.96f, 0.65f, 0.63f, 1f), // antique rose
        new(0.60f, 0.86f, 0.75f, 1f), // butter mint
        new(0.66f, 0.80f, 0.97f, 1f), // powder blue
        new(0.84f, 0.71f, 0.94f, 1f), // lilac
        new(0.97f, 0.82f, 0.54f, 1f), // champagne
        new(0.73f, 0.83f, 0.49f, 1f), // olive
        new(0.90f, 0.62f, 0.62f, 1f), // dusty pink
    };
}
