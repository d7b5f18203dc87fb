/*
 * Collects the services one match session uses: transport, packet router, network tick, snapshot,
 * runtime context, Steam authentication, and the client and UI runtimes. Every member is a
 * getter-only property assigned once in the constructor. Match systems reach it through
 * Match.Services. MatchController checks Transport.IsServer to skip client setup and passes
 * ClientRuntime to each spectator it spawns.
 */
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Snapshot;
using ButlersMansion.Network.Tick;
using ButlersMansion.Network.Transport;
using ButlersMansion.Platform.Steam;

namespace ButlersMansion.Match;

/// <summary>Immutable bundle of services for one match session.</summary>
public sealed class MatchServices
{
    public MatchServices(
        INetTransport transport,
        PacketRouter packetRouter,
        NetworkTickService networkTick,
        SnapshotService snapshot,
        MatchRuntimeContext runtime,
        ISteamAuthService steamAuth,
        IMatchClientRuntime clientRuntime,
        IMatchUiRuntime uiRuntime)
    {
        Transport = transport;
        PacketRouter = packetRouter;
        NetworkTick = networkTick;
        Snapshot = snapshot;
        Runtime = runtime;
        SteamAuth = steamAuth;
        ClientRuntime = clientRuntime;
        UiRuntime = uiRuntime;
    }

    /// <summary>
    /// MatchController reads IsServer on this transport to decide whether to build client-side
    /// entities at all.
    /// </summary>
    public INetTransport Transport { get; }
    public PacketRouter PacketRouter { get; }
    public NetworkTickService NetworkTick { get; }
    public SnapshotService Snapshot { get; }
    public MatchRuntimeContext Runtime { get; }
    public ISteamAuthService SteamAuth { get; }
    public IMatchClientRuntime ClientRuntime { get; }
    public IMatchUiRuntime UiRuntime { get; }
}
