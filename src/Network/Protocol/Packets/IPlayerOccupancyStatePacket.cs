/*
 * An occupancy state packet for a world object, giving the occupant's peer id.
 */
namespace ButlersMansion.Network.Protocol.Packets;

public interface IPlayerOccupancyStatePacket : IWorldObjectStatePacket
{
    int OccupantPeerId { get; }
}
