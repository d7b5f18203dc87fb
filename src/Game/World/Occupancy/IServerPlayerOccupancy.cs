/*
 * Server-side occupancy. It reports the occupant's peer id and that peer's pose, and can remove
 * the occupant, optionally teleporting them to the exit.
 */
using ButlersMansion.Match.World;

namespace ButlersMansion.Game.World.Occupancy;

public interface IServerPlayerOccupancy
{
    int OccupantPeerId { get; }

    bool TryGetOccupantPose(int peerId, out PlayerWorldPose pose);

    void ServerExitOccupant(int peerId, WorldObjects hub, bool teleportToExit);
}
