/*
 * Adds, once ready, a small click-through label showing BuildInfo.DisplayVersion, pinned to the
 * screen's bottom-left corner on its own canvas layer.
 */
using Godot;
using ButlersMansion.App;

namespace ButlersMansion.UI.Hud;

/// <summary>
/// Tiny corner overlay that shows the running build's version so
/// playtesters can confirm which binary they launched even on a
/// gameplay/HUD screen.
/// </summary>
public partial class BuildVersionOverlay : CanvasLayer
{
    private const float LabelWidth = 160f;
    private const float LabelHeight = 16f;
    private const int FontSize = 10;

    public override void _Ready()
    {
        // Higher layer numbers draw on top, so 140 keeps the text above lower-numbered layers.
        Layer = 140;

        var label = new Label
        {
            Text = BuildInfo.DisplayVersion,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        // With keepOffsets false, the offsets below alone size the box: 160 by 16 pixels, with its
        // bottom edge on the screen's bottom because the top offset is negative.
        label.SetAnchorsPreset(Control.LayoutPreset.BottomLeft, keepOffsets: false);
        label.OffsetLeft = 0f;
        label.OffsetTop = -LabelHeight;
        label.OffsetRight = LabelWidth;
        label.OffsetBottom = 0f;
        label.AddThemeFontSizeOverride("font_size", FontSize);
        label.AddThemeColorOverride("font_color", new Color(0.82f, 0.86f, 0.88f, 0.74f));
        // A near-opaque dark outline keeps the partly transparent text readable over bright
        // scenes.
        label.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.88f));
        label.AddThemeConstantOverride("outline_size", 1);
        AddChild(label);
    }
}
