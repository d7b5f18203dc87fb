/*
 * Allows loose interaction only when a positive peer id matches the occupant.
 */
namespace ButlersMansion.Game.World.Occupancy;

public static class OccupancyLooseInteractionPolicy
{
    public static bool CanUseLooseInteraction(int peerId, int occupantPeerId)
    {
        return peerId > 0 && occupantPeerId == peerId;
    }
}
