/*
 * Screen corner and bottom-centre zones for placing HUD elements.
 */
namespace ButlersMansion.UI.Hud.Layout;

public enum HudEdgeZone
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
    BottomCenter,
}
