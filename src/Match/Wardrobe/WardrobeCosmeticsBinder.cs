/*
 * Subscribes to the match wardrobe's GarmentChanged event and, for each change, looks up the
 * garment in the catalog, loads its mesh and skin, and gives them to the first pawn in the
 * player_pawns group owned by that peer.
 */
using ButlersMansion.Game.Pawn;
using Godot;

namespace ButlersMansion.Match.Wardrobe;

/// <summary>
/// Applies wardrobe garment changes to live player pawns.
/// </summary>
public partial class WardrobeCosmeticsBinder : Node
{
    private Match _match = null!;

    public void Configure(Match match) => _match = match;

    public override void _Ready()
    {
        // Configure must be called before the node enters the tree, or no subscription is made.
        if (_match == null)
            return;
        _match.Wardrobe.GarmentChanged += OnGarmentChanged;
    }

    public override void _ExitTree()
    {
        if (_match != null && GodotObject.IsInstanceValid(_match.Wardrobe))
            _match.Wardrobe.GarmentChanged -= OnGarmentChanged;
    }

    private void OnGarmentChanged(int peerId, string slot, string garmentId)
    {
        if (!WardrobeGarmentCatalog.TryGet(slot, garmentId, out var garment))
            return;
        var (mesh, skin) = WardrobeGarmentLoader.Load(garment);

        foreach (Node node in GetTree().GetNodesInGroup("player_pawns"))
        {
            if (node is PlayerPawn pawn && pawn.OwnerPeerId == peerId)
            {
                pawn.SetSlotGarment(slot, mesh, skin);
                return;
            }
        }
    }
}
