/*
 * Hosts and joins sessions over Steam relay transports, using a Steam lobby to advertise and find
 * the host. Hosting creates a friends-only lobby whose metadata carries the relay transport tag,
 * the host's Steam id and a virtual port, then starts a relay server and connects the local client
 * to its own Steam id. Joining enters a lobby, rebuilds the relay target from that same metadata
 * and connects to it. The async entry points advance the flow version and check it after each
 * await, so a result that arrives after another flow has started is dropped and its lobby is left.
 */
using System.Globalization;
using ButlersMansion.Network.Transport;

namespace ButlersMansion.App;

internal sealed class SteamLobbyConnectionFlow
{
    /// <summary>
    /// Virtual port used by the hosting relay server, and by joining clients when the lobby
    /// metadata gives none.
    /// </summary>
    private const int SteamVirtualPort = 42069;

    private readonly AppConnectionConfig _config;
    private readonly AppConnectionFlowVersion _flowVersion;
    private readonly AppConnectionState _connection;
    private readonly AppConnectionProfile _profile;
    private readonly AppClientTransportController _clientTransport;
    private readonly IAppTransportFactory _transportFactory;
    private readonly AppSessionController _sessions;
    private readonly HostedServerController _hostedServer;
    private readonly ButlersMansion.Platform.Steam.ISteamRuntime _steamRuntime;
    private readonly ButlersMansion.Platform.Steam.ISteamLobbyService _steamLobbyService;

    public SteamLobbyConnectionFlow(
        AppConnectionConfig config,
        AppConnectionFlowVersion flowVersion,
        AppConnectionState connection,
        AppConnectionProfile profile,
        AppClientTransportController clientTransport,
        IAppTransportFactory transportFactory,
        AppSessionController sessions,
        HostedServerController hostedServer,
        ButlersMansion.Platform.Steam.ISteamRuntime steamRuntime,
        ButlersMansion.Platform.Steam.ISteamLobbyService steamLobbyService)
    {
        _config = config;
        _flowVersion = flowVersion;
        _connection = connection;
        _profile = profile;
        _clientTransport = clientTransport;
        _transportFactory = transportFactory;
        _sessions = sessions;
        _hostedServer = hostedServer;
        _steamRuntime = steamRuntime;
        _steamLobbyService = steamLobbyService;
    }

    private INetTransport Transport => _clientTransport.Current;

    public async Task<Godot.Error> BeginSteamPartyAsync(
        string lobbyName,
        string lobbyPassword)
    {
        // The returned version is checked after the await below to detect that another flow
        // started in the meantime.
        var startVersion = _flowVersion.Advance();
        var normalizedLobbyName = AppConnectionProfile.NormalizeMetadata(
            lobbyName,
            _config.ServerName);
        var normalizedPassword = AppConnectionProfile
            .NormalizeLobbyPassword(lobbyPassword);
        // This path returns Failed, while the join path returns Unavailable for the same check.
        if (!_steamLobbyService.IsAvailable)
        {
            _connection.Fail("Steam is unavailable");
            return Godot.Error.Failed;
        }

        _connection.ClearLastError();
        _connection.StartHosting("Creating Steam lobby...");
        var result = await _steamLobbyService.CreateLobbyAsync(
            new ButlersMansion.Platform.Steam.SteamLobbyCreateRequest(
                _config.MaxPlayers,
                CreateSteamLobbyMetadata(normalizedLobbyName),
                FriendsOnly: true,
                Password: normalizedPassword));
        // Superseded: the lobby just created is left and Ok is returned without touching the
        // connection state.
        if (!_flowVersion.IsCurrent(startVersion))
        {
            _steamLobbyService.LeaveLobby();
            return Godot.Error.Ok;
        }
        if (!result.Succeeded)
        {
            _profile.ClearLobbyPasswords();
            _connection.Fail(result.ErrorMessage);
            return Godot.Error.Failed;
        }

        // On this path the host's display name is always the local Steam persona name.
        var error = BeginSteamRelayLobby(
            _steamRuntime.LocalPersonaName,
            normalizedLobbyName,
            normalizedPassword);
        // Leaving the lobby on failure keeps it from advertising a host that has no relay server
        // running.
        if (error != Godot.Error.Ok)
        {
            _profile.ClearLobbyPasswords();
            _steamLobbyService.LeaveLobby();
        }
        return error;
    }

    /// <summary>
    /// Friend invites join under the local Steam persona name.
    /// </summary>
    public Task<Godot.Error> BeginSteamFriendLobbyJoinAsync(
        ulong lobbyId,
        string lobbyPassword)
    {
        return BeginSteamLobbyJoinAsync(
            lobbyId,
            _steamRuntime.LocalPersonaName,
            lobbyPassword);
    }

    public async Task<Godot.Error> BeginSteamLobbyJoinAsync(
        ulong lobbyId,
        string displayName,
        string lobbyPassword = "")
    {
        var startVersion = _flowVersion.Advance();
        var normalizedPassword = AppConnectionProfile
            .NormalizeLobbyPassword(lobbyPassword);
        _connection.ClearLastError();

        if (!_steamLobbyService.IsAvailable)
        {
            _connection.Fail("Steam is unavailable");
            return Godot.Error.Unavailable;
        }

        // The current session, the hosted server and any non-default transport are torn down
        // before the lobby join is awaited.
        PrepareForSteamLobbyJoin();
        _connection.StartConnecting("Joining Steam lobby...");
        var result = await _steamLobbyService.JoinLobbyAsync(lobbyId);
        if (!_flowVersion.IsCurrent(startVersion))
        {
            _steamLobbyService.LeaveLobby();
            return Godot.Error.Ok;
        }
        // A successful result that carries no lobby is treated as a failure as well.
        if (!result.Succeeded || result.Lobby is null)
        {
            _connection.Fail(result.ErrorMessage);
            return Godot.Error.Failed;
        }

        // If the lobby's metadata cannot give a usable relay host, the lobby is left because there
        // is nothing to connect to.
        if (!TryCreateSteamRelayConnectionTarget(
            result.Lobby,
            out var target,
            out var targetError))
        {
            _steamLobbyService.LeaveLobby();
            _connection.Fail(targetError);
            return Godot.Error.Failed;
        }
        return BeginSteamRelayJoin(displayName, target, normalizedPassword);
    }

    private Godot.Error BeginSteamRelayLobby(
        string displayName,
        string lobbyName,
        string lobbyPassword)
    {
        _hostedServer.Clear();
        // A zero Steam id means no identity is available; the hosted server has already been
        // cleared by this point.
        if (_steamRuntime.LocalSteamId == 0)
        {
            _connection.Fail("Steam identity is unavailable");
            return Godot.Error.Failed;
        }

        _connection.ClearLastError();
        var normalizedLobbyPassword = AppConnectionProfile
            .NormalizeLobbyPassword(lobbyPassword);
        // Both the advertised bind address and the client target use "steam:" plus the invariant
        // decimal id, e.g. "steam:12345", together with the virtual port.
        _hostedServer.SetMetadata(
            AppConnectionProfile.NormalizeMetadata(
                lobbyName,
                _config.ServerName),
            _config.ServerDescription,
            $"steam:{_steamRuntime.LocalSteamId.ToString(CultureInfo.InvariantCulture)}",
            SteamVirtualPort);
        _profile.SetHostedClientTarget(
            string.IsNullOrWhiteSpace(displayName)
                ? _steamRuntime.LocalPersonaName
                : displayName,
            $"steam:{_steamRuntime.LocalSteamId.ToString(CultureInfo.InvariantCulture)}",
            SteamVirtualPort,
            normalizedLobbyPassword);
        _connection.StartHosting("Starting Steam relay lobby...");

        var serverTransport = _transportFactory.CreateSteamServerTransport();
        // The server listens on the virtual port, and the local client then reaches it through its
        // own Steam id on that same port.
        var listenError = serverTransport.StartServer(
            new SteamRelayListenTarget(SteamVirtualPort),
            _config.MaxPlayers);
        if (listenError != Godot.Error.Ok)
        {
            _profile.ClearLobbyPasswords();
            _hostedServer.ClearMetadata();
            _profile.ClearClientTarget();
            _connection.Fail($"Steam relay server failed: {listenError}");
            return listenError;
        }

        _hostedServer.StartListenServerSession(serverTransport);

        var clientTransport = _transportFactory.CreateSteamClientTransport();
        // Attached before StartClient so the relay client is the current transport while it
        // connects.
        _clientTransport.Attach(clientTransport);
        var clientError = clientTransport.StartClient(new SteamRelayConnectionTarget(
            _steamRuntime.LocalSteamId,
            SteamVirtualPort));
        if (clientError != Godot.Error.Ok)
        {
            _profile.ClearLobbyPasswords();
            _hostedServer.Clear();
            _clientTransport.RestoreDefault();
            _profile.ClearClientTarget();
            _connection.Fail($"Steam relay connect failed: {clientError}");
            return clientError;
        }

        return Godot.Error.Ok;
    }

    private Godot.Error BeginSteamRelayJoin(
        string displayName,
        SteamRelayConnectionTarget target,
        string lobbyPassword)
    {
        // Sessions and the hosted server are cleared again right before connecting, after the
        // awaited join.
        _sessions.ClearCurrent();
        _hostedServer.Clear();
        _connection.ClearLastError();
        _profile.SetClientTarget(
            string.IsNullOrWhiteSpace(displayName)
                ? _steamRuntime.LocalPersonaName
                : displayName,
            $"steam:{target.SteamId.ToString(CultureInfo.InvariantCulture)}",
            target.VirtualPort,
            lobbyPassword);
        _connection.StartConnecting("Connecting to Steam host...");

        var transport = _transportFactory.CreateSteamClientTransport();
        _clientTransport.Attach(transport);
        var error = transport.StartClient(target);
        if (error != Godot.Error.Ok)
        {
            // A failed connection also leaves the lobby and restores the default transport, so no
            // half-joined state remains.
            _profile.ClearLobbyPasswords();
            _steamLobbyService.LeaveLobby();
            _clientTransport.RestoreDefault();
            _profile.ClearClientTarget();
            _connection.Fail($"Steam relay connect failed: {error}");
        }
        return error;
    }

    private void PrepareForSteamLobbyJoin()
    {
        // When a transport is active, the voluntary-disconnect mark is set before Disconnect and
        // consumed only after sessions and the hosted server are cleared, bracketing the whole
        // teardown.
        if (Transport.IsActive)
        {
            _connection.MarkVoluntaryDisconnect();
            _connection.StartDisconnecting("Leaving current session...");
            Transport.Disconnect();
            _sessions.ClearCurrent();
            _hostedServer.Clear();
            _connection.ConsumeVoluntaryDisconnect();
        }
        else
        {
            _sessions.ClearCurrent();
            _hostedServer.Clear();
        }

        // Runs in both cases, so every join starts from the default client transport.
        if (!_clientTransport.IsDefaultTransport)
        {
            _clientTransport.RestoreDefault();
        }
    }

    private IReadOnlyDictionary<string, string> CreateSteamLobbyMetadata(
        string lobbyName)
    {
        // These keys and values are what TryCreateSteamRelayConnectionTarget reads back; numbers
        // use the invariant culture so they parse there with NumberStyles.None.
        return new Dictionary<string, string>
        {
            ["transport"] = "steam_relay",
            ["host_steam_id"] = _steamRuntime.LocalSteamId
                .ToString(CultureInfo.InvariantCulture),
            ["virtual_port"] = SteamVirtualPort
                .ToString(CultureInfo.InvariantCulture),
            ["server_name"] = lobbyName,
            ["server_description"] = _config.ServerDescription
        };
    }

    private static bool TryCreateSteamRelayConnectionTarget(
        ButlersMansion.Platform.Steam.SteamLobbySession lobby,
        out SteamRelayConnectionTarget target,
        out string error)
    {
        // On any failure the caller gets this placeholder, with host id 0 and the default virtual
        // port, plus an error message.
        target = new SteamRelayConnectionTarget(
            0,
            SteamVirtualPort);
        error = string.Empty;
        if (!lobby.Metadata.TryGetValue("transport", out var transport) ||
            transport != "steam_relay")
        {
            error = "Lobby does not advertise Steam relay transport";
            return false;
        }

        // NumberStyles.None allows digits only, so "+5", " 5" or "-1" fail, and a parsed id of 0
        // is rejected as well.
        if (!lobby.Metadata.TryGetValue("host_steam_id", out var rawHostSteamId) ||
            !ulong.TryParse(
                rawHostSteamId,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var hostSteamId) ||
            hostSteamId == 0)
        {
            error = "Lobby is missing a valid Steam host";
            return false;
        }

        // The virtual port is optional: when absent it stays SteamVirtualPort, and when present it
        // must parse as digits to a value above zero, so "0" or "abc" fails.
        var virtualPort = SteamVirtualPort;
        if (lobby.Metadata.TryGetValue("virtual_port", out var rawVirtualPort) &&
            (!int.TryParse(
                rawVirtualPort,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out virtualPort) ||
             virtualPort <= 0))
        {
            error = "Lobby has an invalid Steam virtual port";
            return false;
        }

        target = new SteamRelayConnectionTarget(hostSteamId, virtualPort);
        return true;
    }
}
