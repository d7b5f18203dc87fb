/*
 * The base for packets that carry one world object's state, identified by its object id.
 */
namespace ButlersMansion.Network.Protocol.Packets;

public interface IWorldObjectStatePacket : IPacket
{
    string ObjectId { get; }
}
