/*
 * The base packet contract: each packet reports its packet id and a delivery flag.
 */
namespace ButlersMansion.Network.Protocol;

public interface IPacket
{
    PacketId Id { get; }
    PacketFlag Flag { get; }
}
