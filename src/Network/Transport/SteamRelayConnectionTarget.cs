/*
 * Identifies a Steam relay peer by Steam ID, with the virtual port defaulting to the transport
 * default.
 */
namespace ButlersMansion.Network.Transport;

public sealed record SteamRelayConnectionTarget(
    ulong SteamId,
    int VirtualPort = NetworkTransportDefaults.SteamRelayVirtualPort
) : ConnectionTarget;
