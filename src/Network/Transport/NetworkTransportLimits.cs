/*
 * The upper bound on the size of a single raw packet, in bytes.
 */
namespace ButlersMansion.Network.Transport;

public static class NetworkTransportLimits
{
    public const int MaxPacketBytes = 65536;
}
