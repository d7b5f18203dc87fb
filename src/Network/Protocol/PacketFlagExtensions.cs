/*
 * Maps each PacketFlag to the transport delivery mode of the same name, and falls back to Reliable
 * for any other value.
 */
using ButlersMansion.Network.Transport;

namespace ButlersMansion.Network.Protocol;

internal static class PacketFlagExtensions
{
    public static TransportDeliveryMode ToTransportDeliveryMode(this PacketFlag flag)
    {
        return flag switch
        {
            PacketFlag.Reliable => TransportDeliveryMode.Reliable,
            PacketFlag.Unsequenced => TransportDeliveryMode.Unsequenced,
            PacketFlag.Unreliable => TransportDeliveryMode.Unreliable,
            _ => TransportDeliveryMode.Reliable
        };
    }
}
