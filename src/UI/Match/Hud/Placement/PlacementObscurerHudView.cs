/*
 * Blacks out the whole screen during placement when the HUD is visible and the tracked pawn
 * reports its placement view as obscured.
 */
using ButlersMansion.Game.Pawn;
using Godot;

namespace ButlersMansion.UI.Match.Hud.Placement;

public sealed partial class PlacementObscurerHudView : ColorRect
{
    public override void _Ready()
    {
        Name = "PlacementViewObscurer";
        Color = Colors.Black;
        MouseFilter = MouseFilterEnum.Ignore;
        Visible = false;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
    }

    public void Render(PlayerPawn? trackedPawn, bool hudVisible)
    {
        // The checks run left to right and stop early, so IsPlacementViewObscured is read only on
        // a non-null, still-valid pawn.
        Visible = hudVisible && trackedPawn is not null && GodotObject.IsInstanceValid(trackedPawn) && trackedPawn.IsPlacementViewObscured;
    }
}
