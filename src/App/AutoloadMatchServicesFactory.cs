/*
 * Builds the MatchServices bundle for a match from services handed in once at construction. Each
 * Create call passes the transport, router, tick, snapshot, Steam auth and runtime objects through
 * unchanged. It wraps the local peer id, the server settings read from the bootstrap and the
 * current lobby password in a new MatchRuntimeContext.
 */
using System;
using ButlersMansion.Match;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Snapshot;
using ButlersMansion.Network.Tick;
using ButlersMansion.Network.Transport;
using ButlersMansion.Platform.Steam;
using ButlersMansion.Sessions;

namespace ButlersMansion.App;

internal sealed class AutoloadMatchServicesFactory : IMatchServicesFactory
{
    private readonly AppBootstrap _bootstrap;
    /// <summary>
    /// Invoked on every Create rather than read once, so each new context carries whatever password
    /// the provider returns at that moment.
    /// </summary>
    private readonly Func<string> _lobbyPasswordProvider;
    private readonly INetTransport _transport;
    private readonly PacketRouter _packetRouter;
    private readonly NetworkTickService _networkTick;
    private readonly SnapshotService _snapshot;
    private readonly ISteamAuthService _steamAuth;
    private readonly IMatchClientRuntime _clientRuntime;
    private readonly IMatchUiRuntime _uiRuntime;

    public AutoloadMatchServicesFactory(
        AppBootstrap bootstrap,
        Func<string> lobbyPasswordProvider,
        INetTransport transport,
        PacketRouter packetRouter,
        NetworkTickService networkTick,
        SnapshotService snapshot,
        ISteamAuthService steamAuth,
        IMatchClientRuntime clientRuntime,
        IMatchUiRuntime uiRuntime)
    {
        _bootstrap = bootstrap;
        _lobbyPasswordProvider = lobbyPasswordProvider;
        _transport = transport;
        _packetRouter = packetRouter;
        _networkTick = networkTick;
        _snapshot = snapshot;
        _steamAuth = steamAuth;
        _clientRuntime = clientRuntime;
        _uiRuntime = uiRuntime;
    }

    /// <summary>
    /// Every MatchServices from this factory shares the same service instances, and only the
    /// MatchRuntimeContext is built fresh per call.
    /// </summary>
    public MatchServices Create(int localPeerId) =>
        new(
            _transport,
            _packetRouter,
            _networkTick,
            _snapshot,
            new MatchRuntimeContext(
                localPeerId,
                _bootstrap.MaxPlayers,
                _bootstrap.ServerName,
                _bootstrap.ServerDescription,
                _bootstrap.Bind,
                _bootstrap.Port,
                _lobbyPasswordProvider()),
            _steamAuth,
            _clientRuntime,
            _uiRuntime);
}
