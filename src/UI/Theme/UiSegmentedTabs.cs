/*
 * Styles a Godot Button as one segment of a joined row of tabs by overriding its font size, font
 * colors, text outline and per-state style boxes. Apply builds a separate StyleBoxFlat for each of
 * the normal, hover, pressed, hover_pressed and disabled states through CreateStyle. CreateStyle
 * rounds only the outer corners, according to the segment's position, so adjacent buttons meet
 * with square edges. The focus state gets an empty style box, so no focus frame is drawn, and
 * calling Apply again replaces the earlier overrides.
 */
using Godot;

namespace ButlersMansion.UI.Theme;

public static class UiSegmentedTabs
{
    public static void Apply(Button button, UiSegmentedTabPosition position)
    {
        button.AddThemeFontSizeOverride("font_size", 15);
        button.AddThemeColorOverride("font_color", new Color(0.78f, 0.71f, 0.58f, 0.96f));
        button.AddThemeColorOverride("font_hover_color", new Color(1.0f, 0.90f, 0.64f, 1.0f));
        button.AddThemeColorOverride("font_pressed_color", new Color(1.0f, 0.86f, 0.56f, 1.0f));
        button.AddThemeColorOverride("font_hover_pressed_color", new Color(1.0f, 0.9f, 0.64f, 1.0f));
        button.AddThemeColorOverride("font_disabled_color", new Color(0.52f, 0.48f, 0.42f, 0.74f));
        button.AddThemeColorOverride("font_outline_color", new Color(0.04f, 0.025f, 0.015f, 0.88f));
        button.AddThemeConstantOverride("outline_size", 1);
        // Border alpha rises from normal through hover, pressed and hover_pressed (0.26, 0.48,
        // 0.68, 0.74), and disabled uses the faintest border (0.12) and background (0.32).
        button.AddThemeStyleboxOverride("normal", CreateStyle(new Color(0.025f, 0.021f, 0.018f, 0.50f), new Color(0.84f, 0.64f, 0.38f, 0.26f), position));
        button.AddThemeStyleboxOverride("hover", CreateStyle(new Color(0.095f, 0.062f, 0.034f, 0.70f), new Color(0.9f, 0.7f, 0.4f, 0.48f), position));
        button.AddThemeStyleboxOverride("pressed", CreateStyle(new Color(0.23f, 0.145f, 0.066f, 0.82f), new Color(0.96f, 0.72f, 0.34f, 0.68f), position));
        button.AddThemeStyleboxOverride("hover_pressed", CreateStyle(new Color(0.28f, 0.17f, 0.075f, 0.86f), new Color(1.0f, 0.78f, 0.4f, 0.74f), position));
        button.AddThemeStyleboxOverride("disabled", CreateStyle(new Color(0.025f, 0.021f, 0.018f, 0.32f), new Color(0.84f, 0.64f, 0.38f, 0.12f), position));
        button.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
    }

    private static StyleBoxFlat CreateStyle(Color background, Color border, UiSegmentedTabPosition position)
    {
        // Single sets both flags, so a lone tab is rounded on all four corners; any other position
        // besides First and Last gets square corners on every side.
        bool isFirst = position is UiSegmentedTabPosition.Single or UiSegmentedTabPosition.First;
        bool isLast = position is UiSegmentedTabPosition.Single or UiSegmentedTabPosition.Last;
        var style = new StyleBoxFlat
        {
            BgColor = background,
            BorderColor = border,
            BorderWidthLeft = 1,
            BorderWidthTop = 1,
            BorderWidthRight = 1,
            BorderWidthBottom = 1,
            CornerRadiusTopLeft = isFirst ? 4 : 0,
            CornerRadiusBottomLeft = isFirst ? 4 : 0,
            CornerRadiusTopRight = isLast ? 4 : 0,
            CornerRadiusBottomRight = isLast ? 4 : 0
        };
        // Every state shares these margins of 16 horizontally and 8 vertically inside the 1-pixel
        // border, so the padding around the label stays the same when the button changes state.
        style.SetContentMargin(Side.Left, 16.0f);
        style.SetContentMargin(Side.Top, 8.0f);
        style.SetContentMargin(Side.Right, 16.0f);
        style.SetContentMargin(Side.Bottom, 8.0f);
        return style;
    }
}
