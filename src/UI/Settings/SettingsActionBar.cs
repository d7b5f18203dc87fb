/*
 * Wraps the settings screen's action bar: it finds a status label and two buttons under the given
 * root, restyles the buttons, re-raises their presses as its own ApplyPressed and RevertPressed
 * events, and shows a status string. Callers call Bind first, because Subscribe, Unsubscribe and
 * Render quietly skip any node that Bind did not find. Button textures load lazily into static
 * fields that every instance shares. When a texture cannot be loaded, the button falls back to a
 * flat drawn box with the same per-state tints.
 */
using Godot;
using System;

namespace ButlersMansion.UI.Settings;

internal sealed class SettingsActionBar
{
    private const string ObsidianButtonTexturePath = "res://assets/textures/ui/V8/buttons/UI_v8__button_obsidian_glass__transparent_ui.png";
    private const string EmeraldButtonTexturePath = "res://assets/textures/ui/V8/buttons/UI_v8__button_emerald_leather__transparent_ui.png";
    private static readonly Vector2 ActionButtonSize = new(104f, 38f);
    /// <summary>
    /// Shared by all instances. The ??= in the loader assigns only a non-null result, so a failed
    /// load leaves this null and is tried again on the next call.
    /// </summary>
    private static Texture2D? s_obsidianButtonTexture;
    private static Texture2D? s_emeraldButtonTexture;

    private readonly Control _root;

    private Label? _statusLabel;
    private Button? _applyButton;
    private Button? _revertButton;

    public SettingsActionBar(Control root)
    {
        _root = root;
    }

    public event Action? ApplyPressed;

    public event Action? RevertPressed;

    public bool Bind()
    {
        _statusLabel = _root.GetNodeOrNull<Label>("ActionBar/StatusLabel");
        _applyButton = _root.GetNodeOrNull<Button>("ActionBar/ApplyButton");
        _revertButton = _root.GetNodeOrNull<Button>("ActionBar/RevertButton");
        // Returns true only when all three nodes exist; any nodes that were found stay assigned
        // even when the result is false.
        return _statusLabel != null && _applyButton != null && _revertButton != null;
    }

    public void Subscribe()
    {
        ConfigureButtons();
        if (_applyButton != null)
        {
            // The handlers are instance methods, so Unsubscribe removes exactly the delegates
            // added here.
            _applyButton.Pressed += OnApplyPressed;
        }

        if (_revertButton != null)
        {
            _revertButton.Pressed += OnRevertPressed;
        }
    }

    public void Unsubscribe()
    {
        if (_applyButton != null)
        {
            _applyButton.Pressed -= OnApplyPressed;
        }

        if (_revertButton != null)
        {
            _revertButton.Pressed -= OnRevertPressed;
        }
    }

    public void Render(bool hasUnsavedChanges, string statusText)
    {
        if (_statusLabel != null)
        {
            _statusLabel.Text = statusText;
        }

        if (_applyButton != null)
        {
            // Apply and Revert share one enabled state, so Render(false, text) greys out both
            // buttons.
            _applyButton.Disabled = !hasUnsavedChanges;
        }

        if (_revertButton != null)
        {
            _revertButton.Disabled = !hasUnsavedChanges;
        }
    }

    private void OnApplyPressed()
    {
        ApplyPressed?.Invoke();
    }

    private void OnRevertPressed()
    {
        RevertPressed?.Invoke();
    }

    private void ConfigureButtons()
    {
        ApplyTexturedActionButton(_revertButton, LoadObsidianButtonTexture, new Color(0.82f, 0.9f, 0.94f, 1f), new Color(0.9f, 0.98f, 1f, 1f));
        ApplyTexturedActionButton(_applyButton, LoadEmeraldButtonTexture, new Color(0.82f, 1f, 0.74f, 1f), new Color(0.92f, 1f, 0.82f, 1f));
    }

    /// <summary>
    /// A null button is skipped. The provider runs once for each of the four states, but after the
    /// first successful load it returns the cached texture, so the style boxes share one texture
    /// with different tints.
    /// </summary>
    private static void ApplyTexturedActionButton(Button? button, Func<Texture2D?> textureProvider, Color fontColor, Color hoverFontColor)
    {
        if (button == null)
        {
            return;
        }

        button.CustomMinimumSize = ActionButtonSize;
        button.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
        button.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        button.AddThemeFontSizeOverride("font_size", 13);
        button.AddThemeColorOverride("font_color", fontColor);
        button.AddThemeColorOverride("font_hover_color", hoverFontColor);
        button.AddThemeColorOverride("font_pressed_color", hoverFontColor);
        // Disabled text keeps the normal font colour's RGB and lowers its alpha to 0.52.
        button.AddThemeColorOverride("font_disabled_color", new Color(fontColor.R, fontColor.G, fontColor.B, 0.52f));
        button.AddThemeColorOverride("font_outline_color", new Color(0.025f, 0.018f, 0.014f, 0.95f));
        button.AddThemeConstantOverride("outline_size", 1);
        button.AddThemeStyleboxOverride("normal", CreateTexturedActionButtonStyle(textureProvider(), new Color(1f, 1f, 1f, 1f)));
        button.AddThemeStyleboxOverride("hover", CreateTexturedActionButtonStyle(textureProvider(), new Color(1.12f, 1.1f, 1.04f, 1f)));
        button.AddThemeStyleboxOverride("pressed", CreateTexturedActionButtonStyle(textureProvider(), new Color(0.82f, 0.78f, 0.72f, 1f)));
        button.AddThemeStyleboxOverride("disabled", CreateTexturedActionButtonStyle(textureProvider(), new Color(0.52f, 0.52f, 0.52f, 0.72f)));
        // An empty focus box stops keyboard focus from drawing a frame over the texture.
        button.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
    }

    /// <summary>
    /// With a texture, the modulate colour tints it; without one, it scales a dark fill, so the
    /// states still look different. For example, the disabled modulate (0.52, 0.52, 0.52, 0.72)
    /// gives a fill alpha of 0.78 × 0.72 ≈ 0.56 and a border alpha of 0.34 × 0.72 ≈ 0.24, while the
    /// border RGB stays fixed.
    /// </summary>
    private static StyleBox CreateTexturedActionButtonStyle(Texture2D? texture, Color modulate)
    {
        if (texture != null)
        {
            StyleBoxTexture textureStyle = new()
            {
                Texture = texture,
                DrawCenter = true,
                ModulateColor = modulate
            };
            ApplyActionButtonContentMargins(textureStyle);
            return textureStyle;
        }

        StyleBoxFlat fallbackStyle = new()
        {
            BgColor = new Color(0.045f * modulate.R, 0.04f * modulate.G, 0.034f * modulate.B, 0.78f * modulate.A),
            BorderColor = new Color(0.84f, 0.64f, 0.38f, 0.34f * modulate.A),
            BorderWidthLeft = 1,
            BorderWidthTop = 1,
            BorderWidthRight = 1,
            BorderWidthBottom = 1,
            CornerRadiusTopLeft = 4,
            CornerRadiusTopRight = 4,
            CornerRadiusBottomRight = 4,
            CornerRadiusBottomLeft = 4
        };
        ApplyActionButtonContentMargins(fallbackStyle);
        return fallbackStyle;
    }

    /// <summary>
    /// Textured and flat styles use the same padding, so the text sits in the same place either
    /// way.
    /// </summary>
    private static void ApplyActionButtonContentMargins(StyleBox style)
    {
        style.SetContentMargin(Side.Left, 22f);
        style.SetContentMargin(Side.Top, 8f);
        style.SetContentMargin(Side.Right, 22f);
        style.SetContentMargin(Side.Bottom, 8f);
    }

    private static Texture2D? LoadObsidianButtonTexture()
    {
        // CacheMode.Reuse also lets Godot's resource cache hand back a texture that is already
        // loaded.
        return s_obsidianButtonTexture ??= ResourceLoader.Load<Texture2D>(ObsidianButtonTexturePath, null, ResourceLoader.CacheMode.Reuse);
    }

    private static Texture2D? LoadEmeraldButtonTexture()
    {
        return s_emeraldButtonTexture ??= ResourceLoader.Load<Texture2D>(EmeraldButtonTexturePath, null, ResourceLoader.CacheMode.Reuse);
    }
}
