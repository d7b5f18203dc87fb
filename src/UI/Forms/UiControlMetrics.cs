/*
 * Sets fixed minimum sizes, alignment flags and theme overrides on Godot controls so that menus
 * and forms share the same dimensions. The public sizing entry points walk a control subtree
 * depth-first and hand each node, by type, to slider, option, line-edit or button sizing. Button
 * sizes are chosen by matching substrings of the node name plus the button text. The label pass
 * finds MarginContainers named "...LabelInset", widens each one to the field in its row, and can
 * move a slider's value label next to its caption. The only shared state is a lazily built blank
 * arrow texture.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace ButlersMansion.UI.Forms;

public static class UiControlMetrics
{
    /// <summary>
    /// Only MainMenu changes button sizes and alignment, so General and SettingsPanel currently
    /// resolve to the same rules.
    /// </summary>
    private enum ControlSizingContext
    {
        General,
        MainMenu,
        SettingsPanel
    }

    /// <summary>
    /// Every preset fixes the height; the X values of the field sizes also set the widths of field
    /// containers and label insets.
    /// </summary>
    public static readonly Vector2 ShortFieldSize = new(108, 44);
    public static readonly Vector2 StandardFieldSize = new(292, 44);
    public static readonly Vector2 WideFieldSize = new(392, 44);
    public static readonly Vector2 NavigationButtonSize = new(220, 52);
    public static readonly Vector2 ModeButtonSize = new(280, 64);
    public static readonly Vector2 CommandButtonSize = new(220, 48);
    public static readonly Vector2 CompactCommandButtonSize = new(180, 46);
    public static readonly Vector2 ActionButtonSize = new(112, 42);
    public static readonly Vector2 CompactIconButtonSize = new(28, 26);
    public static readonly Vector2 CompactToggleButtonSize = new(36, 30);
    public static readonly Vector2 SliderSize = new(300, 36);
    public static readonly Vector2 OptionButtonSize = new(292, 44);
    /// <summary>
    /// Bottom margin in pixels that is applied to each label inset.
    /// </summary>
    private const int SettingsLabelGap = 2;
    /// <summary>
    /// Cached by EmptyOptionArrow so that every option button shares one texture.
    /// </summary>
    private static Texture2D? s_emptyOptionArrow;

    public static void ApplyMainMenuSizing(Control root)
    {
        ApplyStandardSizing(root, Control.SizeFlags.ShrinkCenter, ControlSizingContext.MainMenu);
    }

    /// <summary>
    /// Unlike the public ApplyFormLabelLayout, this variant also moves each row's slider value
    /// label into its label inset.
    /// </summary>
    public static void ApplySettingsPanelSizing(Control root)
    {
        ApplyStandardSizing(root, Control.SizeFlags.ShrinkBegin, ControlSizingContext.SettingsPanel);
        ApplyFormLabelLayout(root, moveSliderValuesIntoLabelRows: true);
    }

    public static void ApplyFormLabelLayout(Control root)
    {
        ApplyFormLabelLayout(root, moveSliderValuesIntoLabelRows: false);
    }

    public static void ApplyStandardSizing(Control root, Control.SizeFlags defaultAlignment)
    {
        ApplyStandardSizing(root, defaultAlignment, ControlSizingContext.General);
    }

    /// <summary>
    /// EnumerateControls yields the root first, so the root itself is resized if it is a matching
    /// control type.
    /// </summary>
    private static void ApplyStandardSizing(Control root, Control.SizeFlags defaultAlignment, ControlSizingContext context)
    {
        foreach (var control in EnumerateControls(root))
        {
            ApplyControlSizing(control, defaultAlignment, context);
        }
    }

    public static void ApplyLineEdit(LineEdit input, UiControlWidth width = UiControlWidth.Standard, Control.SizeFlags alignment = Control.SizeFlags.ShrinkBegin)
    {
        ApplyFixedControlSize(input, SizeFor(width), alignment);
    }

    /// <summary>
    /// Only the width is fixed; a minimum height of 0 lets the container grow to fit its children.
    /// A null value, such as a LineEdit whose parent is not a Control, is ignored.
    /// </summary>
    public static void ApplyFieldContainer(Control? fieldContainer, UiControlWidth width = UiControlWidth.Standard, Control.SizeFlags alignment = Control.SizeFlags.ShrinkBegin)
    {
        if (fieldContainer is null)
        {
            return;
        }

        fieldContainer.CustomMinimumSize = new Vector2(SizeFor(width).X, 0);
        fieldContainer.SizeFlagsHorizontal = alignment;
    }

    public static void ApplyButton(Button button, Vector2 size, Control.SizeFlags alignment = Control.SizeFlags.ShrinkBegin)
    {
        ApplyFixedControlSize(button, size, alignment);
    }

    /// <summary>
    /// The arrow icon is swapped for the blank texture and its margin is set to zero, so the
    /// dropdown arrow takes up no visible space.
    /// </summary>
    public static void ApplyOptionButton(OptionButton option, Control.SizeFlags alignment = Control.SizeFlags.ShrinkBegin)
    {
        ApplyFixedControlSize(option, OptionButtonSize, alignment);
        option.AddThemeIconOverride("arrow", EmptyOptionArrow);
        option.AddThemeConstantOverride("arrow_margin", 0);
        option.AddThemeConstantOverride("modulate_arrow", 0);
    }

    public static void ApplySlider(HSlider slider, Control.SizeFlags alignment = Control.SizeFlags.ShrinkBegin)
    {
        ApplyFixedControlSize(slider, SliderSize, alignment);
        ApplyStableSliderTheme(slider);
    }

    /// <summary>
    /// Case order matters. CheckBox and OptionButton both derive from Button, so OptionButton is
    /// matched before the Button case and CheckBox is excluded from it, which leaves check boxes at
    /// their own size. Other control types are left untouched.
    /// </summary>
    private static void ApplyControlSizing(Control control, Control.SizeFlags defaultAlignment, ControlSizingContext context)
    {
        switch (control)
        {
            case HSlider slider:
                ApplySlider(slider, defaultAlignment);
                break;
            case OptionButton option:
                ApplyOptionButton(option, defaultAlignment);
                break;
            case LineEdit input:
                ApplyLineEdit(input, WidthForLineEdit(input), defaultAlignment);
                // The parent receives the same width so that a wrapping container lines up with
                // its field.
                ApplyFieldContainer(input.GetParent() as Control, WidthForLineEdit(input), defaultAlignment);
                break;
            case Button { } button when button is not CheckBox:
                ApplyButton(button, SizeForButton(button, context), AlignmentForButton(button, context, defaultAlignment));
                break;
        }
    }

    /// <summary>
    /// The track gets a dark fill with a 1px border. The two grabber_area styles differ only in
    /// colour, the brighter one being used for the highlighted state.
    /// </summary>
    private static void ApplyStableSliderTheme(HSlider slider)
    {
        slider.AddThemeStyleboxOverride("slider", CreateSliderTrackStyle(
            new Color(0.095f, 0.074f, 0.052f),
            new Color(0.52f, 0.36f, 0.16f, 0.78f)));
        slider.AddThemeStyleboxOverride("grabber_area", CreateSliderFillStyle(new Color(0.52f, 0.085f, 0.065f)));
        slider.AddThemeStyleboxOverride("grabber_area_highlight", CreateSliderFillStyle(new Color(0.67f, 0.12f, 0.075f)));
    }

    /// <summary>
    /// Built from the rounded fill style so that the track and the fill share corner radii and 6px
    /// vertical content margins.
    /// </summary>
    private static StyleBoxFlat CreateSliderTrackStyle(Color background, Color border)
    {
        var style = CreateSliderFillStyle(background);
        style.BorderWidthLeft = 1;
        style.BorderWidthTop = 1;
        style.BorderWidthRight = 1;
        style.BorderWidthBottom = 1;
        style.BorderColor = border;
        return style;
    }

    /// <summary>
    /// Insets are collected before any change, so reparenting does not happen while
    /// EnumerateControls is still walking the tree. The name match is ordinal and case-sensitive.
    /// </summary>
    private static void ApplyFormLabelLayout(Control root, bool moveSliderValuesIntoLabelRows)
    {
        var labelInsets = new List<MarginContainer>();
        foreach (var control in EnumerateControls(root))
        {
            if (control is MarginContainer inset && control.Name.ToString().EndsWith("LabelInset", StringComparison.Ordinal))
            {
                labelInsets.Add(inset);
            }
        }

        foreach (var labelInset in labelInsets)
        {
            // An inset whose parent is missing or is not a Control is skipped entirely, including
            // the value-label move.
            if (labelInset.GetParent() is not Control row)
            {
                continue;
            }

            var width = SettingsLabelWidthFor(row);
            ApplyLabelInset(labelInset, width);

            if (moveSliderValuesIntoLabelRows && TryFindSliderValueLabel(row, out var valueLabel))
            {
                MoveSliderValueIntoLabelInset(labelInset, valueLabel!);
            }
        }
    }

    /// <summary>
    /// All margins are zeroed except SettingsLabelGap at the bottom. ShrinkBegin keeps the inset at
    /// exactly the field width instead of letting it stretch across the row.
    /// </summary>
    private static void ApplyLabelInset(MarginContainer labelInset, float targetWidth)
    {
        labelInset.CustomMinimumSize = new Vector2(targetWidth, 0);
        labelInset.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        labelInset.AddThemeConstantOverride("margin_left", 0);
        labelInset.AddThemeConstantOverride("margin_top", 0);
        labelInset.AddThemeConstantOverride("margin_right", 0);
        labelInset.AddThemeConstantOverride("margin_bottom", SettingsLabelGap);
    }

    /// <summary>
    /// A slider anywhere in the row takes precedence, which is why it gets a separate first pass.
    /// Otherwise the first OptionButton or LineEdit found depth-first decides. For example, a row
    /// holding a LineEdit named "PortInput" gives 108, and a row with no field gives 292.
    /// </summary>
    private static float SettingsLabelWidthFor(Control row)
    {
        foreach (var control in EnumerateControls(row))
        {
            if (control is HSlider)
            {
                return SliderSize.X;
            }
        }

        foreach (var control in EnumerateControls(row))
        {
            if (control is OptionButton)
            {
                return OptionButtonSize.X;
            }

            if (control is LineEdit input)
            {
                return SizeFor(WidthForLineEdit(input)).X;
            }
        }

        return StandardFieldSize.X;
    }

    /// <summary>
    /// Searches the whole row depth-first, the row itself included, and returns the first Label
    /// whose name ends in "ValueLabel".
    /// </summary>
    private static bool TryFindSliderValueLabel(Control row, out Label? valueLabel)
    {
        foreach (var control in EnumerateControls(row))
        {
            if (control is Label label && label.Name.ToString().EndsWith("ValueLabel", StringComparison.Ordinal))
            {
                valueLabel = label;
                return true;
            }
        }

        valueLabel = null;
        return false;
    }

    /// <summary>
    /// An existing LabelRow is reused, so repeated passes do not nest rows. The row is as wide as
    /// the slider, so a right-aligned value sits over the slider's end.
    /// </summary>
    private static void MoveSliderValueIntoLabelInset(MarginContainer labelInset, Label valueLabel)
    {
        var labelRow = labelInset.GetNodeOrNull<HBoxContainer>("LabelRow");
        if (labelRow is null)
        {
            labelRow = new HBoxContainer { Name = "LabelRow" };
            labelInset.AddChild(labelRow);
        }

        labelRow.CustomMinimumSize = new Vector2(SliderSize.X, 0);
        labelRow.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        labelRow.AddThemeConstantOverride("separation", 8);

        // Every other direct Label child of the inset moves into LabelRow; children that are not
        // labels stay in the inset.
        foreach (var child in labelInset.GetChildren())
        {
            if (child != labelRow && child != valueLabel && child is Label labelChild)
            {
                MoveChild(labelChild, labelRow);
            }
        }

        // Caption labels expand to fill, which pushes the value label to the right end of the row.
        foreach (var child in labelRow.GetChildren())
        {
            if (child is Label labelChild && labelChild != valueLabel)
            {
                labelChild.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                labelChild.HorizontalAlignment = HorizontalAlignment.Left;
                labelChild.VerticalAlignment = VerticalAlignment.Center;
            }
        }

        // The value label may start anywhere in the row, for example beside the slider; it is
        // moved only if it is not already in LabelRow, as it would be on a repeated call.
        if (valueLabel.GetParent() != labelRow)
        {
            MoveChild(valueLabel, labelRow);
        }

        // Keeps any larger existing minimum width but never less than 58, so 40 becomes 58 and 70
        // stays 70; the height is forced to 20.
        valueLabel.CustomMinimumSize = new Vector2(Mathf.Max(58, valueLabel.CustomMinimumSize.X), 20);
        valueLabel.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
        valueLabel.HorizontalAlignment = HorizontalAlignment.Right;
        valueLabel.VerticalAlignment = VerticalAlignment.Center;
    }

    /// <summary>
    /// Detaches the node first because Godot's AddChild refuses a node that already has a parent.
    /// </summary>
    private static void MoveChild(Node child, Node newParent)
    {
        child.GetParent()?.RemoveChild(child);
        newParent.AddChild(child);
    }

    /// <summary>
    /// Rounded 4px corners with 6px top and bottom content margins; the track style reuses this as
    /// its base.
    /// </summary>
    private static StyleBoxFlat CreateSliderFillStyle(Color background)
    {
        var style = new StyleBoxFlat
        {
            BgColor = background,
            CornerRadiusTopLeft = 4,
            CornerRadiusTopRight = 4,
            CornerRadiusBottomRight = 4,
            CornerRadiusBottomLeft = 4,
        };
        style.SetContentMargin(Side.Top, 6);
        style.SetContentMargin(Side.Bottom, 6);
        return style;
    }

    /// <summary>
    /// The vertical flag is always ShrinkCenter, so a fixed-height control stays centred in a
    /// taller row.
    /// </summary>
    private static void ApplyFixedControlSize(Control control, Vector2 size, Control.SizeFlags alignment)
    {
        control.CustomMinimumSize = size;
        control.SizeFlagsHorizontal = alignment;
        control.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
    }

    /// <summary>
    /// Any key containing "Port" in any case, for example "ServerPortInput", gets Short (108 wide);
    /// every other key ends up Standard (292).
    /// </summary>
    private static UiControlWidth WidthForLineEdit(LineEdit input)
    {
        var key = ControlKey(input);
        if (key.Contains("Port", StringComparison.OrdinalIgnoreCase)) return UiControlWidth.Short;
        if (key.Contains("Address", StringComparison.OrdinalIgnoreCase) || key.Contains("Ip", StringComparison.OrdinalIgnoreCase)) return UiControlWidth.Standard;
        return UiControlWidth.Standard;
    }

    /// <summary>
    /// Rules are tried top to bottom and the first substring match wins. A button named
    /// "JoinLobbyButton" with the text "Join" gets 280×64 on the main menu; elsewhere it falls
    /// through to the "Join" rule and gets 180×46.
    /// </summary>
    private static Vector2 SizeForButton(Button button, ControlSizingContext context)
    {
        var key = ControlKey(button);
        if (context == ControlSizingContext.MainMenu && IsMainNavigationButton(key)) return NavigationButtonSize;
        if (context == ControlSizingContext.MainMenu && IsMultiplayerModeButton(key)) return ModeButtonSize;
        if (key.Contains("Apply", StringComparison.OrdinalIgnoreCase) || key.Contains("Revert", StringComparison.OrdinalIgnoreCase) || key.Contains("Cancel", StringComparison.OrdinalIgnoreCase)) return ActionButtonSize;
        if (key.Contains("BindingPrimary", StringComparison.OrdinalIgnoreCase) || key.Contains("BindingSecondary", StringComparison.OrdinalIgnoreCase)) return new Vector2(128, 36);
        if (key.Contains("ResetBinding", StringComparison.OrdinalIgnoreCase)) return new Vector2(112, 36);
        if (key.Contains("ResetAllBindings", StringComparison.OrdinalIgnoreCase)) return new Vector2(150, 36);
        if (key.Contains("RefreshDevices", StringComparison.OrdinalIgnoreCase)) return CompactIconButtonSize;
        if (key.Contains("Monitor", StringComparison.OrdinalIgnoreCase) || key.Contains("HeadphoneTest", StringComparison.OrdinalIgnoreCase)) return CompactToggleButtonSize;
        if (key.Contains("Join", StringComparison.OrdinalIgnoreCase)) return CompactCommandButtonSize;
        return CommandButtonSize;
    }

    /// <summary>
    /// Only main-menu navigation and mode buttons are centred; every other button keeps the
    /// alignment passed in by the caller.
    /// </summary>
    private static Control.SizeFlags AlignmentForButton(Button button, ControlSizingContext context, Control.SizeFlags defaultAlignment)
    {
        var key = ControlKey(button);
        return context == ControlSizingContext.MainMenu && (IsMainNavigationButton(key) || IsMultiplayerModeButton(key))
            ? Control.SizeFlags.ShrinkCenter
            : defaultAlignment;
    }

    /// <summary>
    /// This is a substring test over the name plus the text, so any main-menu button mentioning
    /// Multiplayer, Settings or Quit counts as navigation.
    /// </summary>
    private static bool IsMainNavigationButton(string key)
    {
        return key.Contains("Multiplayer", StringComparison.OrdinalIgnoreCase)
            || key.Contains("Settings", StringComparison.OrdinalIgnoreCase)
            || key.Contains("Quit", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Spaced and unspaced forms let the match succeed on either the node name or the visible
    /// button text.
    /// </summary>
    private static bool IsMultiplayerModeButton(string key)
    {
        return key.Contains("HostSteamLobby", StringComparison.OrdinalIgnoreCase)
            || key.Contains("Host Steam Lobby", StringComparison.OrdinalIgnoreCase)
            || key.Contains("JoinLobby", StringComparison.OrdinalIgnoreCase)
            || key.Contains("Join Lobby", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Buttons are keyed by their name and text joined with a space; other controls are keyed by
    /// name only.
    /// </summary>
    private static string ControlKey(Control control)
        => control is Button button ? $"{control.Name} {button.Text}" : control.Name.ToString();

    /// <summary>
    /// Any width value not listed falls back to the standard field size.
    /// </summary>
    private static Vector2 SizeFor(UiControlWidth width) => width switch
    {
        UiControlWidth.Short => ShortFieldSize,
        UiControlWidth.Wide => WideFieldSize,
        UiControlWidth.Navigation => NavigationButtonSize,
        UiControlWidth.Action => ActionButtonSize,
        UiControlWidth.Slider => SliderSize,
        _ => StandardFieldSize
    };

    /// <summary>
    /// Built once as a 1×1 Rgba8 image whose four bytes are all zero, so the arrow draws nothing
    /// but is still a valid texture.
    /// </summary>
    private static Texture2D EmptyOptionArrow
    {
        get
        {
            if (s_emptyOptionArrow is not null)
            {
                return s_emptyOptionArrow;
            }

            var data = new byte[] { 0, 0, 0, 0 };
            s_emptyOptionArrow = ImageTexture.CreateFromImage(Image.CreateFromData(1, 1, false, Image.Format.Rgba8, data));
            return s_emptyOptionArrow;
        }
    }

    /// <summary>
    /// Recursive, pre-order and depth-first. A child that is not a Control is skipped together with
    /// its whole subtree.
    /// </summary>
    private static IEnumerable<Control> EnumerateControls(Control root)
    {
        yield return root;
        foreach (var child in root.GetChildren())
        {
            if (child is not Control control)
            {
                continue;
            }

            foreach (var nested in EnumerateControls(control))
            {
                yield return nested;
            }
        }
    }
}
