/*
 * Records naming where a server listens: an IP bind address and port, or a Steam relay virtual
 * port with a default.
 */
using Steamworks;

namespace ButlersMansion.Network.Transport;

public abstract record TransportListenTarget;

public sealed record IpListenTarget(string BindAddress, int Port) : TransportListenTarget;

public sealed record SteamRelayListenTarget(int VirtualPort = NetworkTransportDefaults.SteamRelayVirtualPort) : TransportListenTarget;
