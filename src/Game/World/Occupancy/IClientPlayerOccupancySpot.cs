/*
 * On the client, an occupancy spot has an object id and applies its placement to a player pawn.
 */
using ButlersMansion.Game.Pawn;

namespace ButlersMansion.Game.World.Occupancy;

public interface IClientPlayerOccupancySpot
{
    string EffectiveObjectId { get; }
    void ApplyPlacementToPawn(PlayerPawn pawn);
}
