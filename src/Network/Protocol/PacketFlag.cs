/*
 * How a packet is delivered: reliable, unreliable, or unsequenced.
 */
namespace ButlersMansion.Network.Protocol;

public enum PacketFlag
{
    Reliable,
    Unreliable,
    Unsequenced
}
