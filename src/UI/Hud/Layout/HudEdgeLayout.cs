/*
 * Places a HUD control in one screen edge zone by anchoring it to a corner or the bottom centre,
 * then setting its four offsets so a box of the given size sits inset from the edges. The float
 * overload uses one margin for both axes and hands off to the Vector2 overload. That overload
 * clamps the margin per axis through HudSettings, sets the minimum size, and picks anchors and
 * offsets for the zone. Any zone not listed falls through to top-left.
 */
using Godot;

namespace ButlersMansion.UI.Hud.Layout;

public static class HudEdgeLayout
{
    public static void Place(Control control, HudEdgeZone zone, Vector2 size, float edgeMargin)
    {
        Place(control, zone, size, new Vector2(edgeMargin, edgeMargin));
    }

    public static void Place(Control control, HudEdgeZone zone, Vector2 size, Vector2 edgeMargin)
    {
        // Each axis is clamped on its own, so an out-of-range X margin does not affect Y.
        Vector2 margin = new(
            Core.Settings.HudSettings.ClampEdgeMarginX(edgeMargin.X),
            Core.Settings.HudSettings.ClampEdgeMarginY(edgeMargin.Y));
        control.CustomMinimumSize = size;

        switch (zone)
        {
            case HudEdgeZone.TopRight:
                control.SetAnchorsPreset(Control.LayoutPreset.TopRight);
                // Offsets are relative to the right-edge anchor, so horizontal offsets are
                // negative. For example, with size (200, 80) and margin (16, 12), left is -216,
                // right is -16, top is 12 and bottom is 92.
                control.OffsetLeft = -margin.X - size.X;
                control.OffsetTop = margin.Y;
                control.OffsetRight = -margin.X;
                control.OffsetBottom = margin.Y + size.Y;
                break;
            case HudEdgeZone.BottomLeft:
                control.SetAnchorsPreset(Control.LayoutPreset.BottomLeft);
                control.OffsetLeft = margin.X;
                control.OffsetTop = -margin.Y - size.Y;
                control.OffsetRight = margin.X + size.X;
                control.OffsetBottom = -margin.Y;
                break;
            case HudEdgeZone.BottomRight:
                control.SetAnchorsPreset(Control.LayoutPreset.BottomRight);
                control.OffsetLeft = -margin.X - size.X;
                control.OffsetTop = -margin.Y - size.Y;
                control.OffsetRight = -margin.X;
                control.OffsetBottom = -margin.Y;
                break;
            case HudEdgeZone.BottomCenter:
                // Horizontal offsets are half the width either side of the centre anchor. A width
                // of 300 gives -150 to 150, and no horizontal margin is applied.
                control.SetAnchorsPreset(Control.LayoutPreset.CenterBottom);
                control.OffsetLeft = -size.X * 0.5f;
                control.OffsetTop = -edgeMargin.Y - size.Y;
                control.OffsetRight = size.X * 0.5f;
                control.OffsetBottom = -edgeMargin.Y;
                break;
            // TopLeft and any unlisted zone use positive offsets from the top-left anchor.
            default:
                control.SetAnchorsPreset(Control.LayoutPreset.TopLeft);
                control.OffsetLeft = margin.X;
                control.OffsetTop = margin.Y;
                control.OffsetRight = margin.X + size.X;
                control.OffsetBottom = margin.Y + size.Y;
                break;
        }
    }

}
