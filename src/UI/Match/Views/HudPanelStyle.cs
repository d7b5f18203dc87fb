using ButlersMansion.UI.Theme;
using Godot;

namespace ButlersMansion.UI.Match.Views;

/// <summary>
/// The shared look of the in-match side panels (the wardrobe drawer and the animation list).
/// </summary>
public static class HudPanelStyle
{
    private const int CornerRadius = 4;
    private const float ContentMargin = 4f;

    /// <summary>
    /// A dark translucent panel with a thin warm border. Every call builds a new StyleBox, so a
    /// caller may change its copy without touching other panels.
    /// </summary>
    public static StyleBoxFlat MakePanelStyleBox()
    {
        var colors = UiColorScheme.Current;
        var style = new StyleBoxFlat
        {
            BgColor = UiColorScheme.WithAlpha(colors.SurfaceDeep, 0.86f),
            BorderColor = UiColorScheme.WithAlpha(colors.BorderSubtle, 0.42f),
            BorderWidthLeft = 1,
            BorderWidthTop = 1,
            BorderWidthRight = 1,
            BorderWidthBottom = 1,
        };
        style.SetCornerRadiusAll(CornerRadius);
        style.SetContentMarginAll(ContentMargin);
        return style;
    }
}
