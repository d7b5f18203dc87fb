/*
 * Represents one keyboard key or mouse button bound to an action, and converts it between Godot
 * input events, a "kind:value" config string and a readable label. TryFromEvent turns a fresh
 * press into a binding, ToConfigString writes it, and TryParse reads it back while also accepting
 * looser spellings and aliases. FromKey and FromMouseButton collapse Key.None or MouseButton.None
 * into the None binding, so an unbound value never carries a stray code.
 */
using System;
using System.Globalization;
using Godot;

namespace ButlersMansion.Core.Input;

/// <summary>
/// Portable input binding persisted by the client's keybind settings store.
/// This type intentionally has no dependency on Steam or the server.
/// </summary>
public readonly record struct InputBinding(
    InputBindingKind Kind,
    Key Key,
    MouseButton MouseButton)
{
    public static InputBinding None => default;
    public bool IsNone => Kind == InputBindingKind.None;

    public static InputBinding FromKey(Key key)
        => key == Key.None ? None : new InputBinding(InputBindingKind.Key, key, MouseButton.None);

    public static InputBinding FromMouseButton(MouseButton button)
        => button == MouseButton.None ? None : new InputBinding(InputBindingKind.MouseButton, Key.None, button);

    /// <summary>Converts a Godot event into a portable binding.</summary>
    public static bool TryFromEvent(InputEvent inputEvent, out InputBinding binding)
    {
        // Starts as None so that every false return leaves the out value unbound.
        binding = None;
        // Only fresh presses count, so key releases and auto-repeat echoes from a held key are
        // rejected.
        if (inputEvent is InputEventKey { Pressed: true, Echo: false } key)
        {
            var keycode = KeyFromEvent(key);
            if (keycode == Key.None)
                return false;

            binding = FromKey(keycode);
            return !binding.IsNone;
        }

        // Mouse events carry no echo flag, so only the press check applies and button releases are
        // ignored.
        if (inputEvent is InputEventMouseButton { Pressed: true } mouse)
        {
            binding = FromMouseButton(mouse.ButtonIndex);
            return !binding.IsNone;
        }

        return false;
    }

    /// <summary>Creates a synthetic Godot event for built-in action resync.</summary>
    public InputEvent? ToInputEvent() => Kind switch
    {
        InputBindingKind.Key => new InputEventKey { Keycode = Key },
        InputBindingKind.MouseButton => new InputEventMouseButton { ButtonIndex = MouseButton },
        _ => null,
    };

    /// <summary>
    /// Writes enum names, for example "key:A" or "mouse:WheelUp", which TryParse reads back through
    /// its enum-name paths; None writes "none", which parses back as a successful unbind.
    /// </summary>
    public string ToConfigString() => Kind switch
    {
        InputBindingKind.Key => $"key:{Key}",
        InputBindingKind.MouseButton => $"mouse:{MouseButton}",
        _ => "none",
    };

    public string ToDisplayString() => Kind switch
    {
        InputBindingKind.Key => FormatKey(Key),
        InputBindingKind.MouseButton => FormatMouseButton(MouseButton),
        _ => "Unbound",
    };

    public static bool TryParse(string? raw, out InputBinding binding)
    {
        binding = None;
        if (string.IsNullOrWhiteSpace(raw))
            return false;

        var trimmed = raw.Trim();
        // These spellings mean a deliberate unbind and return true with None. Blank input returns
        // false, so a caller can tell a cleared binding from a missing or invalid one.
        if (trimmed.Equals("none", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("unbound", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("-", StringComparison.Ordinal))
        {
            return true;
        }

        var separator = trimmed.IndexOf(':', StringComparison.Ordinal);
        // Both sides of the colon must be non-empty, so ":A" and "key:" fail.
        if (separator <= 0 || separator >= trimmed.Length - 1)
            return false;

        // The prefix is matched case-insensitively, while the value is passed on unchanged for the
        // kind-specific parsers.
        var type = trimmed[..separator].Trim().ToLowerInvariant();
        var value = trimmed[(separator + 1)..].Trim();
        return type switch
        {
            "key" or "keyboard" => TryParseKey(value, out binding),
            "mouse" or "mouse_button" => TryParseMouseButton(value, out binding),
            _ => false,
        };
    }

    private static Key KeyFromEvent(InputEventKey key)
    {
        // Keys carrying the Key.Special flag use the physical code. Other keys prefer the
        // layout-mapped Keycode, then KeyLabel, and fall back to the physical code, which may
        // still be None and is then rejected by TryFromEvent.
        if (IsSpecialKey(key.PhysicalKeycode))
            return key.PhysicalKeycode;
        if (key.Keycode != Key.None)
            return key.Keycode;
        if (key.KeyLabel != Key.None)
            return key.KeyLabel;
        return key.PhysicalKeycode;
    }

    private static bool IsSpecialKey(Key key)
        => key != Key.None && (key & Key.Special) == Key.Special;

    private static bool TryParseKey(string raw, out InputBinding binding)
    {
        binding = None;
        // Single characters are left to the checks below, since Enum.TryParse would read "1" as
        // the number (Key)1 rather than Key1.
        if (raw.Length > 1 && Enum.TryParse(raw, true, out Key key) && key != Key.None)
        {
            binding = FromKey(key);
            return true;
        }

        if (raw.Length == 1)
        {
            var ch = char.ToUpperInvariant(raw[0]);
            // Lower case is uppercased, so "a" parses as Key.A. A digit such as "7" is rebuilt as
            // "Key7" to reach Key.Key7.
            if (ch is >= 'A' and <= 'Z' && Enum.TryParse(ch.ToString(), out key))
            {
                binding = FromKey(key);
                return true;
            }
            if (ch is >= '0' and <= '9' && Enum.TryParse($"Key{ch}", out key))
            {
                binding = FromKey(key);
                return true;
            }
        }
        return false;
    }

    private static bool TryParseMouseButton(string raw, out InputBinding binding)
    {
        binding = None;
        // Spaces become underscores, so "Wheel Up" matches "wheel_up". Names missing from the
        // alias list fall back to a case-insensitive enum parse of the raw text.
        var normalized = raw.Trim().Replace(" ", "_", StringComparison.Ordinal).ToLowerInvariant();
        var parsed = normalized switch
        {
            "left" or "mouse_left" or "button_left" => MouseButton.Left,
            "right" or "mouse_right" or "button_right" => MouseButton.Right,
            "middle" or "mouse_middle" or "button_middle" => MouseButton.Middle,
            "wheelup" or "wheel_up" => MouseButton.WheelUp,
            "wheeldown" or "wheel_down" => MouseButton.WheelDown,
            "wheelleft" or "wheel_left" => MouseButton.WheelLeft,
            "wheelright" or "wheel_right" => MouseButton.WheelRight,
            "side_1" or "xbutton1" or "x_button_1" => MouseButton.Xbutton1,
            "side_2" or "xbutton2" or "x_button_2" => MouseButton.Xbutton2,
            _ => Enum.TryParse(raw, true, out MouseButton button) ? button : MouseButton.None,
        };

        // An unrecognised name parses to MouseButton.None and is reported as a failure.
        if (parsed == MouseButton.None)
            return false;
        binding = FromMouseButton(parsed);
        return !binding.IsNone;
    }

    private static string FormatKey(Key key)
    {
        // Digit keys show as bare numbers: Key.Key5 minus Key.Key0 is 5, giving "5".
        if (key is >= Key.Key0 and <= Key.Key9)
            return ((int)(key - Key.Key0)).ToString(CultureInfo.InvariantCulture);
        // Punctuation shows as its symbol and modifiers get short names. Any other key falls back
        // to its enum name, for example "F1".
        return key switch
        {
            Key.Space => "Space",
            Key.Tab => "Tab",
            Key.Enter => "Enter",
            Key.Escape => "Esc",
            Key.Backspace => "Backspace",
            Key.Delete => "Delete",
            Key.Quoteleft => "`",
            Key.Minus => "-",
            Key.Equal => "=",
            Key.Bracketleft => "[",
            Key.Bracketright => "]",
            Key.Backslash => "\\",
            Key.Semicolon => ";",
            Key.Apostrophe => "'",
            Key.Comma => ",",
            Key.Period => ".",
            Key.Slash => "/",
            Key.Ctrl => "Ctrl",
            Key.Shift => "Shift",
            Key.Alt => "Alt",
            Key.Meta => "Meta",
            _ => key.ToString(),
        };
    }

    /// <summary>
    /// The two side buttons show as "Mouse 4" and "Mouse 5". Unlisted buttons show "Mouse "
    /// followed by the enum name.
    /// </summary>
    private static string FormatMouseButton(MouseButton button) => button switch
    {
        MouseButton.Left => "Mouse Left",
        MouseButton.Right => "Mouse Right",
        MouseButton.Middle => "Mouse Middle",
        MouseButton.WheelUp => "Wheel Up",
        MouseButton.WheelDown => "Wheel Down",
        MouseButton.WheelLeft => "Wheel Left",
        MouseButton.WheelRight => "Wheel Right",
        MouseButton.Xbutton1 => "Mouse 4",
        MouseButton.Xbutton2 => "Mouse 5",
        _ => $"Mouse {button}",
    };
}
