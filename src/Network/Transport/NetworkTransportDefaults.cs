/*
 * The virtual port used for connections over the Steam relay.
 */
namespace ButlersMansion.Network.Transport;

public static class NetworkTransportDefaults
{
    public const int SteamRelayVirtualPort = 42069;
}
